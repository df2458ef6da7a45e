namespace PC
{
	/// <summary>
	/// What a path search checks tiles for. The A* nodes pick their availability rules by it:
	/// buildability of a road, pipe or cluster wall, or which structures a walk may cross.
	/// Searches that do not say default to None.
	/// </summary>
	public enum EPathCheckType
	{
		None,
		MovingAgent,
		Thin,
		RoadBuildability,
		PipeBuildability,
		ClusterWallBuildability,
		CitizenToBuilding,
		BuildingToCitizen,
		AnyExceptOwnBuilding
	}
}
