/*
 * Asset over the fourth layout category tuple, creatable from Unity's Assets menu, with no
 * members.
 */
using UnityEngine;
using IXRANEX;

namespace PC.TechTreeLayout
{
    [CreateAssetMenu(fileName = "PCTechTreeLayoutCategory4", menuName = "PC/TechTreeLayout/PCTechTreeLayoutCategory4Asset")]
    public class PCTechTreeLayoutCategory4Asset : VMAsset<PCDataTechTreeLayout_Category4Tuple>  {
    }
}
