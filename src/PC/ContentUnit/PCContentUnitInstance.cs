/*
 * Wraps one content unit for runtime state; Initialize must set ContentUnit before ID, which reads
 * through its asset data, is used.
 */
using UnityEngine;
using IXRANEX;

namespace PC.ContentUnit
{
    public class PCContentUnitInstance : VMSerializableScriptableObject
    {
        [field: SerializeField]
        public PCContentUnit ContentUnit { get; private set; }

        public string ID => ContentUnit.Asset.Data.ID;
        
        public void Initialize(PCContentUnit contentUnit)
        {
            ContentUnit = contentUnit;
        }
        
    }
}
