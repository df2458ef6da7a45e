namespace PC.Conditions
{
    /// <summary>
    /// The full context of a quest, event or choice: tribes, leaders, actors and clusters by key.
    /// </summary>
    public interface IConditionDefaultContext : IConditionTribeContext, IConditionLeaderContext, IConditionActorContext, IConditionClusterContext
    {
    }
}
