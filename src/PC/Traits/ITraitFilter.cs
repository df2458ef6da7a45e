namespace PC.Traits
{
    /// <summary>
    /// One step of a Pipeline: takes the input and the target id and returns what passes.
    /// </summary>
    public interface ITraitFilter<T>
    {
        T Execute(T input, string targetID);
    }
}
