namespace PC
{
	public enum EDayPhase
	{
		/// <summary>
		/// Phases of the day cycle.
		/// </summary>
		Night,
		Sunrise,
		Day,
		Sunset,
		/// <summary>
		/// The phase that opens the cycle, where the day wraps around.
		/// </summary>
		First = Night
	}
}
