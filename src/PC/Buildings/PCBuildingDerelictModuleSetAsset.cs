/*
 * Asset wrapping one row of module set data, with no fields beyond the base asset.
 */
using IXRANEX;

namespace PC.Buildings
{
    public class PCBuildingDerelictModuleSetAsset: VMAsset<PCDataModuleSetsTuple>
    {
		// ================================
        #region //DATA
        // ================================
        #endregion
        // ================================
        // ================================
    }
}
