namespace PC.Citizens
{
	/// <summary>
	/// When a work phase of the citizens' day starts.
	/// </summary>
	public struct DayPhaseStartInfo
	{
	}
}
