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
		Sunset
	}
}
