namespace PC.PooledActions
{
    /// <summary>
    /// A pooled command whose result is of type T.
    /// </summary>
    public interface ICommand<T>
    {
    }
}
