/*
 * Position change order type for moving buildings, with no members beyond its base.
 */
using PC.Positions;

namespace PC.Buildings
{
    public class PCMovingBuildingPositionChangeOrder : PCAbstractPositionChangeOrder
    {
    }
}
