/*
 * Resource production function that also acts as a range client. Its range is always fully active
 * and is the production module's collecting range.
 */
using UnityEngine;

namespace PC
{
    public class PCBuildingFunctionRangeResourceProduction : PCBuildingFunctionResourceProduction, IRangeClient
    {
        public float GetActiveRangePercent() => 1;
        public PCBuildingRange GetBuildingRange() => GetResourceProductionModule().CollectingRange;
    }
}
