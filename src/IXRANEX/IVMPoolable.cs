namespace IXRANEX
{
    /// <summary>
    /// An object that the pooling manager keeps for reuse once it is returned.
    /// </summary>
    public interface IVMPoolable
    {
        /// <summary>
        /// Called when the object goes back to the pool; it clears its state there.
        /// </summary>
        void OnReturnToPool();
    }
}
