/*
 * Tech tree layout instance type, defined only by its generic base.
 */
using UnityEngine;
using IXRANEX;

namespace PC.TechTreeLayout
{
    public class PCTechTreeLayout : VMAssetInstance<PCTechTreeLayoutAsset,PCDataTechTreeLayoutTuple,PCTechTreeLayout>
    {
    }
}
