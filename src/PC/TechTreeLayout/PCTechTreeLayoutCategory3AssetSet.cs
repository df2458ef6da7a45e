/*
 * Asset set tying third layout category assets to their sheet and tuple types through the generic
 * base, adding nothing.
 */
using UnityEngine;
using Sirenix.OdinInspector;
using IXRANEX;

namespace PC.TechTreeLayout
{
    [CreateAssetMenu(fileName = "PCTechTreeLayoutCategory3AssetSet", menuName = "PC/TechTreeLayout/PCTechTreeLayoutCategory3AssetSet")]
    public class PCTechTreeLayoutCategory3AssetSet : VMAssetSet<PCTechTreeLayoutCategory3Asset, PCDataTechTreeLayout_Category3Sheet, PCDataTechTreeLayout_Category3Tuple>{
    }

}
