namespace PC.Notifications
{
    /// <summary>
    /// Placeholder names in notification texts; a value's name is the placeholder it fills.
    /// </summary>
    public enum EDescriptionStringKey
    {
        Healed,
        Infected,
        District
    }
}
