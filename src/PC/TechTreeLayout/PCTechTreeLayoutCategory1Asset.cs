/*
 * Asset over the first layout category tuple, creatable from Unity's Assets menu, with no members.
 */
using UnityEngine;
using IXRANEX;

namespace PC.TechTreeLayout
{
    [CreateAssetMenu(fileName = "PCTechTreeLayoutCategory1", menuName = "PC/TechTreeLayout/PCTechTreeLayoutCategory1Asset")]
    public class PCTechTreeLayoutCategory1Asset : VMAsset<PCDataTechTreeLayout_Category1Tuple>  {
    }
}
