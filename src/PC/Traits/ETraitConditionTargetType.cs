namespace PC.Traits
{
    /// <summary>
    /// Where a trait's conditions are checked, parsed by name from the target of its first
    /// condition. A name with no match leaves None, the default.
    /// </summary>
    public enum ETraitConditionTargetType
    {
        None,
        City,
        Cluster,
        Tribe
    }
}
