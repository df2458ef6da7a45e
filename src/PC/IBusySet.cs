using System;

namespace PC
{
	/// <summary>
	/// Items that are each free or busy. TryGetFree only looks: the caller marks the item it takes
	/// with SetBusy.
	/// </summary>
	public interface IBusySet<T>
	{
		void AddNewFree(T item);

		/// <summary>
		/// Sets item to a free item that passes predicate (any free item when predicate is null),
		/// or to default(T) when there is none, and tells whether one was found.
		/// </summary>
		bool TryGetFree(ref T item, Func<T, bool> predicate);

		void SetBusy(T item);
	}
}
