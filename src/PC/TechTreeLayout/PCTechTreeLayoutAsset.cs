/*
 * Tech tree layout asset over its tuple type, with no members of its own.
 */
using UnityEngine;
using IXRANEX;

namespace PC.TechTreeLayout
{
    [CreateAssetMenu(fileName = "PCTechTreeLayout", menuName = "PC/TechTreeLayout/PCTechTreeLayoutAsset")]
    public class PCTechTreeLayoutAsset : VMAsset<PCDataTechTreeLayoutTuple> { }
}
