namespace PC.TerrainGrid
{
	/// <summary>
	/// Terrain service handed to terrain flatten data providers when they initialize; nothing in the game's code calls into it yet.
	/// </summary>
	public class PCTerrainManager
	{
	}
}
