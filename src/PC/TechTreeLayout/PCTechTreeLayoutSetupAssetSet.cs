/*
 * Asset set tying layout setup assets to their sheet and tuple types through the generic base,
 * adding nothing.
 */
using UnityEngine;
using Sirenix.OdinInspector;
using IXRANEX;

namespace PC.TechTreeLayout
{
    [CreateAssetMenu(fileName = "PCTechTreeLayoutSetupAssetSet", menuName = "PC/TechTreeLayout/PCTechTreeLayoutSetupAssetSet")]
    public class PCTechTreeLayoutSetupAssetSet : VMAssetSet<PCTechTreeLayoutSetupAsset, PCDataTechTreeLayout_SetupSheet, PCDataTechTreeLayout_SetupTuple>{
    }

}
