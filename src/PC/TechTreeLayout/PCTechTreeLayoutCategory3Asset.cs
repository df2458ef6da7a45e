/*
 * Asset over the third layout category tuple, creatable from Unity's Assets menu, with no members.
 */
using UnityEngine;
using IXRANEX;

namespace PC.TechTreeLayout
{
    [CreateAssetMenu(fileName = "PCTechTreeLayoutCategory3", menuName = "PC/TechTreeLayout/PCTechTreeLayoutCategory3Asset")]
    public class PCTechTreeLayoutCategory3Asset : VMAsset<PCDataTechTreeLayout_Category3Tuple>  {
    }
}
