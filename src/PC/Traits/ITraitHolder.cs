namespace PC.Traits
{
    /// <summary>
    /// A source that owns trait instances in PCTraitsHolder; its id becomes the activator id of
    /// the traits it gets.
    /// </summary>
    public interface ITraitHolder
    {
        string GetId();
    }
}
