/*
 * Instance type for the third layout category, defined only by its generic base.
 */
using UnityEngine;
using IXRANEX;

namespace PC.TechTreeLayout
{
    public class PCTechTreeLayoutCategory3 : VMAssetInstance<PCTechTreeLayoutCategory3Asset,PCDataTechTreeLayout_Category3Tuple,PCTechTreeLayoutCategory3>
    {
    }
}
