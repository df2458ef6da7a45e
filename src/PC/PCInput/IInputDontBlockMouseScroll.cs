namespace PC.PCInput
{
    /// <summary>
    /// Marks a UI object that lets the mouse scroll through to the camera while hovered.
    /// </summary>
    public interface IInputDontBlockMouseScroll
    {
    }
}
