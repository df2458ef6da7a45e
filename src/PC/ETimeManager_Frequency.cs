namespace PC
{
	/// <summary>
	/// Named tick frequencies for ITimeManager.RegisterClient, cast to int. A client registered
	/// with Multicycle gets OnTick every 10 ticks, with 10 as the tick frequency.
	/// </summary>
	public enum ETimeManager_Frequency
	{
		Multicycle = 10
	}
}
