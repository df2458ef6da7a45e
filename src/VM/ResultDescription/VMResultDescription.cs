using UnityEngine;

namespace VM.ResultDescription
{
    /// <summary>
    /// One named reason for the result of a check, e.g. why a tribe cannot be made.
    /// </summary>
    public class VMResultDescription : ScriptableObject
    {
        [SerializeField]
        private string _Key;

        /// <summary>
        /// The localization key of the reason.
        /// </summary>
        public string DescripitonKey => _Key;

        public VMResultDescription Initialize(string key)
        {
            _Key = key;
            name = key;
            return this;
        }
    }
}
