
/*
 * Rain parameter source that also returns RainParameters and receives time ticks with their
 * interval.
 */
namespace PC {
    public interface ITimepiece : IRainParameters
    {
        RainParameters GetRainParameters();
        void OnTickTime(float tickInterval);
    }
}
