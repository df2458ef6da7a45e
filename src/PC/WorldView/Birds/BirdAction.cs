namespace PC.WorldView.Birds
{
    /// <summary>
    /// The step of its loop that a bird is in; each one drives the animator flag of the same name.
    /// </summary>
    public enum BirdAction
    {
        Circling,
        Descending,
        Standing,
        Ascending
    }
}
