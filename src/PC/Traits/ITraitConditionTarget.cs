namespace PC.Traits
{
    /// <summary>
    /// A cluster or tribe in which a trait's conditions are checked and its effect applied one
    /// target at a time.
    /// </summary>
    public interface ITraitConditionTarget
    {
        bool IsAffectedByTrait(PCTraitInstance traitInstance);
    }
}
