namespace PC.WorkingZones
{
	/// <summary>
	/// The working zones manager's handler of citizens moving through the city; only its type is named so far.
	/// </summary>
	public class PCWorkingZonesCityFlowHandler
	{
	}
}
