namespace PC
{
	/// <summary>
	/// Names of the day phases of the game flow, as Defaults.Data.Phases lists them.
	/// </summary>
	public static class PCGameFlowsSubterrain
	{
		public const string Phase_Work = "Phase_Work";
	}
}
