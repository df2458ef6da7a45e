/*
 * Receives tick callbacks carrying a frequency value. Clients are registered through
 * ITimeManager.RegisterClient.
 */
namespace PC
{
    public interface ITimeClient
    {
        void OnTick(int tickFrequency);
    }
}
