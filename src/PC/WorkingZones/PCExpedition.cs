namespace PC.WorkingZones
{
	/// <summary>
	/// An expedition registered with IWorkingZonesManager. No code reads its members.
	/// </summary>
	public class PCExpedition
	{
	}
}
