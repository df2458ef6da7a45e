/*
 * Asset pairing one derelict module data row with an icon for warning tooltips; it holds no other
 * data of its own.
 */
using UnityEngine;
using IXRANEX;

namespace PC.Buildings
{
    public class PCBuildingDerelictModuleAsset: VMAsset<PCDataDerelictModulesTuple>
    {
		// ================================
        #region //DATA
        // ================================
        #endregion
        // ================================
        // ================================
        
        [field: SerializeField]
        public Sprite WarningTooltipIcon { get; private set; }
    }
}
