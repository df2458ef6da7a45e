using System;

namespace PC
{
	/// <summary>
	/// Disposal lifecycle; listeners are notified as soon as disposal happens.
	/// </summary>
	public interface IDisposableInstance : IDisposable
	{
		bool IsVisibleStructure();
		void OnDisposed();

		/// <summary>
		/// Listener trigger IMMIDIATELY when (this) disposable is disposed!
		/// </summary>
		void AddOnDisposedListener(Action<IDisposableInstance> listener);

		void OnDestroy();

		bool WasDisposed();
	}
}
