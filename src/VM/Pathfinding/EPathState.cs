namespace VM.Pathfinding
{
    /// <summary>
    /// Where a path request stands. NotValid: the search ran and the goal can't be reached.
    /// </summary>
    public enum EPathState
    {
        NotSimulated,
        Created,
        CALCULATING,
        Ready,
        ReadyButFull,
        NotValid,
        OutOfDate,
        Destroyed,
    }
}
