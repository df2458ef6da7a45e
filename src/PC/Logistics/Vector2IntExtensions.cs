using UnityEngine;

namespace PC.Logistics
{
	/// <summary>
	/// Grid distances between tile positions.
	/// </summary>
	public static class Vector2IntExtensions
	{
		/// <summary>
		/// Squared straight-line distance between two tile positions, e.g. (0,0) to (3,4) gives 25.
		/// </summary>
		public static float DistanceSquared(this Vector2Int from, Vector2Int to)
		{
			float dx = to.x - from.x;
			float dy = to.y - from.y;
			return dx * dx + dy * dy;
		}
	}
}
