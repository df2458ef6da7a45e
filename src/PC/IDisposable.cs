namespace PC
{
	/// <summary>
	/// The object that provides the disposable.
	/// </summary>
	public interface IDisposable<T>
	{
		/// <summary>
		/// Disposes an instance handed out by this provider.
		/// </summary>
		void DisposeInstance(T disposableObject);

		/// <summary>
		/// Disposer may or may not override this method to provide additional behavior.
		/// </summary>
		void OnInstanceDisposed(T disposableObject);
	}
}
