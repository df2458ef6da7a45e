using UnityEngine;

namespace IXRANEX
{
    /// <summary>
    /// An asset made from one row of a worksheet; the row is its Data.
    /// </summary>
    public class VMAsset<TTuple> : VMScriptableObject where TTuple : class
    {
        [SerializeField]
        private TTuple _Data;

        public TTuple Data
        {
            get => _Data;
            set => _Data = value;
        }
    }
}
