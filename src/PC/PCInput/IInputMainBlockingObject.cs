namespace PC.PCInput
{
    /// <summary>
    /// Marks a UI object that, when it is the first one under the mouse in the graphic settings
    /// view, keeps the mouse scroll away from the camera.
    /// </summary>
    public interface IInputMainBlockingObject
    {
    }
}
