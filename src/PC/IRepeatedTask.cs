namespace PC
{

	public interface IRepeatedTask
	{
		/// <summary>
		/// Starts or restarts the given task. May be canceled by returning false when the task cannot start.
		/// </summary>
		bool StartTask();

		/// <summary>
		/// Reports whether a paused task can go on.
		/// </summary>
		bool CanResumeTask();

		/// <summary>
		/// Pauses the task, maybe should take some minimum amount of materials from inventory if task is paused already. 
		/// </summary>
		void PauseTask();

		void CancelTask();

		/// <summary>
		/// Return true if task has something to do.
		/// </summary>
		bool HasTaskToPerform();

		void OnPerformedCycle();
	}
}
