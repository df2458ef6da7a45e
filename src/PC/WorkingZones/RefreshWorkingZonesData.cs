namespace PC.WorkingZones
{
	/// <summary>
	/// What one refresh of the working zones carries, passed to IWorkingZonesManager.TryRefreshWorkingZones and IWorkingZone.RemoveWorkingZone. No code reads its members.
	/// </summary>
	public class RefreshWorkingZonesData
	{
	}
}
