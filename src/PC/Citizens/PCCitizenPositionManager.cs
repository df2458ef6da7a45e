/*
 * A position manager owned by one citizen. Initialize must run first, because it stores the
 * Citizen that the other members use and registers PCCitizenPositionChangeCommand as the command
 * type, with the perception range taken from the defaults. RecalculatePath restarts the current
 * order from the last entered tile.
 */
using PC.Logistics;
using PC.Positions;
using UnityEngine;
using Zenject;

namespace PC.Citizens
{
    public class PCCitizenPositionManager : PCAbstractPositionManager
    {
        [field: SerializeField] public PCCitizen Citizen { get; private set; }

        [Inject] private PCDefaults Defaults;

        public void Initialize(PCCitizen citizen, PCDataTilesTuple.EType allowedTerrain)
        {
            Citizen = citizen;

            // Defaults is injected by Zenject, so injection must have happened before this call.
            Initialize<PCCitizenPositionChangeCommand>(allowedTerrain, Defaults.Data.CitizenPerception);
        }
        
        public override void NotifyCitizenStateChanged()
        {
            Citizen.NotifyCitizenStateChanged();
        }

        public void RecalculatePath()
        {
            // Unity-style object truth tests: without a current path and order there is nothing to
            // recalculate.
            if (!PositionChangeCommand.LogisticPath || !PositionChangeCommand.Order)
                return;

            // The running command is cancelled and the start point is reset to the last entered
            // tile, so re-executing the same order plans a fresh path from there.
            PositionChangeCommand.Cancel();

            var logisticPoint = GenericFactory.Create<PCLogisticPoint>(this);
            logisticPoint.Initialize(LastEnteredTile.GetLogisticPosition(), null);
            SetNewPosition(logisticPoint);

            PositionChangeCommand.Order.Execute();
        }
    }
}
