namespace PC.PathFinding
{
	/// <summary>
	/// Walking-graph pathfinding service handed to the working zones manager when it initializes; nothing in the game's code calls into it yet.
	/// </summary>
	public class PCPathFindingManager
	{
	}
}
