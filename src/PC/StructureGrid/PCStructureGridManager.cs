namespace PC.StructureGrid
{
	/// <summary>
	/// Structure grid service handed to terrain flatten data providers when they initialize; nothing in the game's code calls into it yet.
	/// </summary>
	public class PCStructureGridManager
	{
	}
}
