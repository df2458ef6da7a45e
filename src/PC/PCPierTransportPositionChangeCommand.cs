/*
 * Position change command type for pier transports, adding nothing to its base.
 */
using Sirenix.OdinInspector;
using Zenject;
using PC.Positions;

namespace PC
{
    public class PCPierTransportPositionChangeCommand : PCAbstractPositionChangeCommand
    {
    }
}
