/*
 * Asset over the second layout category tuple, creatable from Unity's Assets menu, with no
 * members.
 */
using UnityEngine;
using IXRANEX;

namespace PC.TechTreeLayout
{
    [CreateAssetMenu(fileName = "PCTechTreeLayoutCategory2", menuName = "PC/TechTreeLayout/PCTechTreeLayoutCategory2Asset")]
    public class PCTechTreeLayoutCategory2Asset : VMAsset<PCDataTechTreeLayout_Category2Tuple>  {
    }
}
