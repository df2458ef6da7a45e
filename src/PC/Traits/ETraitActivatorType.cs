namespace PC.Traits
{
    /// <summary>
    /// The kind of source that gave a trait instance; ActivatorID names the source itself.
    /// </summary>
    public enum ETraitActivatorType
    {
        /// <summary>
        /// No source kind; default(ETraitActivatorType).
        /// </summary>
        None,
        Event,
        Crisis,
        Law,
        Status,
        BuildingMode,
        TechTree,
        Leader,
        Tribe
    }
}
