/*
 * Asset set tying second layout category assets to their sheet and tuple types through the generic
 * base, adding nothing.
 */
using UnityEngine;
using Sirenix.OdinInspector;
using IXRANEX;

namespace PC.TechTreeLayout
{
    [CreateAssetMenu(fileName = "PCTechTreeLayoutCategory2AssetSet", menuName = "PC/TechTreeLayout/PCTechTreeLayoutCategory2AssetSet")]
    public class PCTechTreeLayoutCategory2AssetSet : VMAssetSet<PCTechTreeLayoutCategory2Asset, PCDataTechTreeLayout_Category2Sheet, PCDataTechTreeLayout_Category2Tuple>{
    }

}
