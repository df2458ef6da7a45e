namespace PC.Traits
{
    /// <summary>
    /// Cluster values that traits multiply.
    /// </summary>
    public enum EClusterModifiers
    {
        TheftsRate,
        MurdersRate,
        DiseaseSpreadingChance
    }
}
