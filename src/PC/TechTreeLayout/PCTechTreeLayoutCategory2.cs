/*
 * Instance type for the second layout category, defined only by its generic base.
 */
using UnityEngine;
using IXRANEX;

namespace PC.TechTreeLayout
{
    public class PCTechTreeLayoutCategory2 : VMAssetInstance<PCTechTreeLayoutCategory2Asset,PCDataTechTreeLayout_Category2Tuple,PCTechTreeLayoutCategory2>
    {
    }
}
