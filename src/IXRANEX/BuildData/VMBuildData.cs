using UnityEngine;

namespace IXRANEX.BuildData
{
    /// <summary>
    /// The revision of the build the game runs from; saves and map data record it.
    /// </summary>
    public class VMBuildData : VMScriptableObject
    {
        [SerializeField]
        private string _RevisionNumber = "0";

        /// <summary>
        /// The build data loaded last.
        /// </summary>
        public static VMBuildData Instance { get; private set; }

        public string RevisionNumber
        {
            get => _RevisionNumber;
            set => _RevisionNumber = value;
        }

        /// <summary>
        /// The revision as a number, or 0 when it is not one.
        /// </summary>
        public int RevisionNumberInteger => int.TryParse(_RevisionNumber, out int revision) ? revision : 0;

        private void OnEnable()
        {
            Instance = this;
        }
    }
}
