namespace IXRANEX
{
    /// <summary>
    /// Shared state of saving: Saving stays true from the start of a save until its file is
    /// written.
    /// </summary>
    public class VMSerializationManager : VMScriptableObject
    {
        private volatile bool _Saving;

        public bool Saving
        {
            get => _Saving;
            set => _Saving = value;
        }
    }
}
