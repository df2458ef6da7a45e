/*
 * Asset over the layout setup tuple, creatable from Unity's Assets menu, with no members.
 */
using UnityEngine;
using IXRANEX;

namespace PC.TechTreeLayout
{
    [CreateAssetMenu(fileName = "PCTechTreeLayoutSetup", menuName = "PC/TechTreeLayout/PCTechTreeLayoutSetupAsset")]
    public class PCTechTreeLayoutSetupAsset : VMAsset<PCDataTechTreeLayout_SetupTuple>  {
    }
}
