/*
 * Asset set tying fourth layout category assets to their sheet and tuple types through the generic
 * base, adding nothing.
 */
using UnityEngine;
using Sirenix.OdinInspector;
using IXRANEX;

namespace PC.TechTreeLayout
{
    [CreateAssetMenu(fileName = "PCTechTreeLayoutCategory4AssetSet", menuName = "PC/TechTreeLayout/PCTechTreeLayoutCategory4AssetSet")]
    public class PCTechTreeLayoutCategory4AssetSet : VMAssetSet<PCTechTreeLayoutCategory4Asset, PCDataTechTreeLayout_Category4Sheet, PCDataTechTreeLayout_Category4Tuple>{
    }

}
