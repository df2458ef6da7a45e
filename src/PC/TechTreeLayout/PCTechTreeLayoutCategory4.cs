/*
 * Instance type for the fourth layout category, defined only by its generic base.
 */
using UnityEngine;
using IXRANEX;

namespace PC.TechTreeLayout
{
    public class PCTechTreeLayoutCategory4 : VMAssetInstance<PCTechTreeLayoutCategory4Asset,PCDataTechTreeLayout_Category4Tuple,PCTechTreeLayoutCategory4>
    {
    }
}
