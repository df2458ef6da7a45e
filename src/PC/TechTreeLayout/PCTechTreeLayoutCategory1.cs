/*
 * Instance type for the first layout category, defined only by its generic base.
 */
using UnityEngine;
using IXRANEX;

namespace PC.TechTreeLayout
{
    public class PCTechTreeLayoutCategory1 : VMAssetInstance<PCTechTreeLayoutCategory1Asset,PCDataTechTreeLayout_Category1Tuple,PCTechTreeLayoutCategory1>
    {
    }
}
