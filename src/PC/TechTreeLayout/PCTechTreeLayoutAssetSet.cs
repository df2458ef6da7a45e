/*
 * Asset set tying tech tree layout assets to their sheet and tuple types through the generic base;
 * empty.
 */
using UnityEngine;
using Sirenix.OdinInspector;
using IXRANEX;

namespace PC.TechTreeLayout
{
    [CreateAssetMenu(fileName = "PCTechTreeLayoutAssetSet", menuName = "PC/TechTreeLayout/PCTechTreeLayoutAssetSet")]
    public class PCTechTreeLayoutAssetSet : VMAssetSet<PCTechTreeLayoutAsset, PCDataTechTreeLayoutSheet, PCDataTechTreeLayoutTuple>{
    }

}
