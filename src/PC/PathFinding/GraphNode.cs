namespace PC.PathFinding
{
	/// <summary>
	/// A node of the walking graph; working zones hand out their entry node and the node closest to a position. No code reads its members.
	/// </summary>
	public class GraphNode
	{
	}
}
