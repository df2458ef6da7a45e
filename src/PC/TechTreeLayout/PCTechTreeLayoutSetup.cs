/*
 * Instance type for the layout setup, defined only by its generic base.
 */
using UnityEngine;
using IXRANEX;

namespace PC.TechTreeLayout
{
    public class PCTechTreeLayoutSetup : VMAssetInstance<PCTechTreeLayoutSetupAsset,PCDataTechTreeLayout_SetupTuple,PCTechTreeLayoutSetup>
    {
    }
}
