
/*
 * Derives day progress, day id, day end and rain time from time and phase.
 */
namespace PC
{
	public interface IRainParameters
	{
		void GetParameters(double time, double dayDuration, EDayPhase phase, CurrentRainStatus currentRainStatus, out double dayProgress, out int dayId, out bool dayEnded, out double rainTime);
	}
}
