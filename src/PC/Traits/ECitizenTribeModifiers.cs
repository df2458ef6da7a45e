namespace PC.Traits
{
    /// <summary>
    /// Citizen and tribe values that traits modify. DiseaseProgressRate is added as an int; the
    /// others are float multipliers.
    /// </summary>
    public enum ECitizenTribeModifiers
    {
        ScavengeSpeed,
        CarryingCapacity,
        DiseaseProgressRate,
        TribeExperienceGain,
        TribeInfluenceGain,
        TribeUnrestRise,
        TribeRelationChange,
        TribeRelationChangeByBrackets
    }
}
