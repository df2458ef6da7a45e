namespace PC.PCInput
{
    /// <summary>
    /// Group an input action is listed under in the key bindings menu.
    /// </summary>
    public enum InputUICategory
    {
        Time,
        Menu,
        Camera,
        Other,
    }
}
