namespace PC
{
	/// <summary>
	/// Flatten data for a point, an area or a tile, as terrain flatten data providers return it; nothing in the game's code reads it yet.
	/// </summary>
	public class FlattenTerrainData
	{
	}
}
