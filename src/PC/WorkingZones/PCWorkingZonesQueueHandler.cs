namespace PC.WorkingZones
{
	/// <summary>
	/// The working zones manager's handler of queued citizens; only its type is named so far.
	/// </summary>
	public class PCWorkingZonesQueueHandler
	{
	}
}
