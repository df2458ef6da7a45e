/*
 * Position change command type for moving buildings, adding nothing to its base.
 */
using PC.Positions;

namespace PC.Buildings
{
    public class PCMovingBuildingPositionChangeCommand : PCAbstractPositionChangeCommand
    {
    }
}
