/*
 * Fallback building function that reports zero production points and zero workforce slots.
 */
using UnityEngine;

namespace PC
{
    public class PCBuildingFunctionDefault : PCBuildingFunctionAbstract
    {
        public override int GetProductionPoints() => 0;
        public override int GetWorkforceSlots() => 0;
    }
}
