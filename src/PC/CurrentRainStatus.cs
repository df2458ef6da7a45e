/*
 * Rain state values; Undefined comes first and so is the default value.
 */
namespace PC
{
	public enum CurrentRainStatus
	{
		Undefined,
		DuringBreak,
		DuringRain
	}
}
