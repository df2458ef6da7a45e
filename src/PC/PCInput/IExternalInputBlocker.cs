/*
 * Lets outside code report whether it is currently blocking input.
 */
namespace PC.PCInput
{
    public interface IExternalInputBlocker
    {
        bool IsBlockingInput();
    }
}
