namespace PC
{
	/// <summary>
	/// Marks a structure content that takes a structure down (PCDeconstructionCommand). Nothing in
	/// the game calls members through it.
	/// </summary>
	public interface IDeconstructionCommand
	{
	}
}
