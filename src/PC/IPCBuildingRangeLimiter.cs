/*
 * Answers whether a structure instance is available for a given building range type.
 */
namespace PC
{
    public interface IPCBuildingRangeLimiter
    {
        bool IsAvailableForRange(PCStructureInstance structureInstance, PCBuildingRange.RangeType rangeType);
    }
}
