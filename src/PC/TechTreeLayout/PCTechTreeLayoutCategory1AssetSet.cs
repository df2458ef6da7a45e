/*
 * Asset set tying first layout category assets to their sheet and tuple types through the generic
 * base, adding nothing.
 */
using UnityEngine;
using Sirenix.OdinInspector;
using IXRANEX;

namespace PC.TechTreeLayout
{
    [CreateAssetMenu(fileName = "PCTechTreeLayoutCategory1AssetSet", menuName = "PC/TechTreeLayout/PCTechTreeLayoutCategory1AssetSet")]
    public class PCTechTreeLayoutCategory1AssetSet : VMAssetSet<PCTechTreeLayoutCategory1Asset, PCDataTechTreeLayout_Category1Sheet, PCDataTechTreeLayout_Category1Tuple>{
    }

}
