namespace PC.Traits
{
    /// <summary>
    /// Unlocks the content (buildings, traits or laws) named by an unlock-content trait; each
    /// unlocker decides what a deactivating trait means for its content.
    /// </summary>
    public interface IPCTraitContentUnlockerProvider
    {
        void Unlock(bool traitIsActivating);
    }
}
