/*
 * Position manager for pier transports. It is limited to shallow and deep water tiles and uses the
 * default citizen perception value.
 */
using PC.Positions;
using Zenject;

namespace PC
{
    public class PCPierTransportPositionManager : PCAbstractPositionManager
    {
        [Inject] private PCDefaults Defaults;

        public void Initialize()
        {
            Initialize<PCPierTransportPositionChangeCommand>(PCDataTilesTuple.EType.ShallowWater | PCDataTilesTuple.EType.DeepWater,
                Defaults.Data.CitizenPerception);
        }
    }
}
