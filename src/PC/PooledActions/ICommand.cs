using System;

namespace PC.PooledActions
{
    /// <summary>
    /// A pooled command that runs and ends in one of its events, each passing the result of type
    /// T.
    /// </summary>
    public interface ICommand<T>
    {
        event Action<T> Completed;
        event Action<T> Failed;
        event Action<T> Canceled;
        event Action<T> Disposed;

        void Run();

        void Cancel();
    }
}
