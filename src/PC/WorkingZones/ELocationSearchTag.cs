namespace PC.WorkingZones
{
	/// <summary>
	/// Kind of place a citizen's working position is looked for in IWorkingZonesManager. No code
	/// names a value.
	/// </summary>
	public enum ELocationSearchTag
	{
	}
}
