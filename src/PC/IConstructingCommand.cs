namespace PC
{
	public interface IConstructingCommand
	{
		/// <summary>
		/// Try to cancel the command and remove the construction site from the map. Always try to do it, even while the production is in process.
		/// If it's not possible at the moment, show the modal window with the confirmation of the cancellation.
		/// Return "false" (do nothing) if the player refuses to remove.
		/// </summary>
		bool RequestCancel();

		/// <summary>
		/// Can the player demount or cancel the structure? True if new, false if production is pending
		/// </summary>
		bool CanDemountOrCancelConstructingNow();

		/// <summary>
		/// Progress of the construction production.
		/// </summary>
		float GetProductionProgress();
	}
}
