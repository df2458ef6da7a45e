namespace PC
{
	/// <summary>
	/// Base of IResourceRequestHandlerProcessesInfo. Nothing in the game calls members through it.
	/// </summary>
	public interface IGeneratingProgress
	{
	}
}
