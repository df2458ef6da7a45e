namespace PC.Traits
{
    /// <summary>
    /// Building values that traits modify. UsageSlots and FunctionCapacity are added as ints;
    /// ProductionRange and DismantleFactor are floats.
    /// </summary>
    public enum EBuildingModifiers
    {
        UsageSlots,
        FunctionCapacity,
        ProductionRange,
        DismantleFactor
    }
}
