namespace PC
{
	public interface IResourceRequestHandlerProcessesInfo : IGeneratingProgress, IGeneratingWorkforceCountInfo
	{
		/// <summary>
		/// Returns the resouce price for each production of selected type,
		/// if disposable resource has enough materials to perform one selected production cycle.
		/// </summary>
		PCResourceSet CyclePrice(EActivePredefinedProcess type);

		/// <summary>
		/// Returns the resouce income for each production of selected type,
		/// if disposable resource has enough space for one cycle to be performed.
		/// </summary>
		PCResourceSet CycleResult(EActivePredefinedProcess type);

		/// <summary>
		/// Reports whether the handler is active.
		/// </summary>
		bool GetIsActive();

		bool IsSelectedPredefineProcess(EActivePredefinedProcess type);
	}
}
