namespace PC.WorkingZones
{
	/// <summary>
	/// The working zones manager's handler of citizens at leisure; only its type is named so far.
	/// </summary>
	public class PCWorkingZonesLeisureHandler
	{
	}
}
