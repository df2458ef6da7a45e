/*
 * Values start at 1, so default(GameEventsLagType) is 0 and matches no named member.
 */
namespace PC.GameEvents
{
    public enum GameEventsLagType
    {
        MinorQuestLag = 1,
        NeedPromiseQuestLag = 2,
        LawPromiseQuestLag = 3,
        StandardEventLag = 4,
        MinorEventLag = 5
    }
}
