namespace PC.Quests
{
    /// <summary>
    /// What a leader's promise quest asks for: a law to be passed, or a need to be met (a quest
    /// with no requested law).
    /// </summary>
    public enum PromiseQuestType
    {
        Law,
        Need
    }
}
