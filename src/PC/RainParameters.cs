namespace PC
{
	/// <summary>
	/// Rain parameters that a timepiece hands out; nothing in the game's code reads them yet.
	/// </summary>
	public class RainParameters
	{
	}
}
