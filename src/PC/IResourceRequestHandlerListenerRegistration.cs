/*
 * Add and remove pairs for listeners on resource changes and on the end of a change.
 */
using System;

namespace PC
{
	public interface IResourceRequestHandlerListenerRegistration
	{
		void AddOnResourceChangeListener(Action listener);
		void RemoveOnResourceChangeListener(Action listener);

		void AddOnResourceChangeEndListener(Action listener);

		void RemoveOnResourceChangeEndListener(Action listener);
	}
}
