namespace PC
{
	/// <summary>
	/// Data of the process a request handler is running, handed to it through SetActiveProcessData; nothing in the game's code reads it yet.
	/// </summary>
	public class ActiveProcessData
	{
	}
}
