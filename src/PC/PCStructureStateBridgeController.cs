/*
 * Decides whether a bridge structure counts as connected and shows or clears the
 * not-connected-bridge state to match. A bridge is connected when at least two of its four side
 * neighbours can be stepped onto: any tile that is not deep water, or deep water holding a road or
 * a road to be built. The controller subscribes to the logistic manager's road events in
 * Initialize and rechecks only when a non-wall road changes next to the bridge. UnbindEvents must
 * be called to detach those handlers.
 */
using PC.Logistics;
using PC.TerrainGrid;
using UnityEngine;
using Zenject;
using IXRANEX;
using static PC.PCStructureStateData;

namespace PC
{
    [CreateAssetMenu(fileName = "FILENAME", menuName = "MENUNAME", order = 0)]
    public class PCStructureStateBridgeController : VMSerializableScriptableObject
    {
        /*-------------------------------------Data-------------------------------------*/
        [SerializeField] private PCTerrainGridTile Tile;
        [SerializeField] private PCStructureStatesManager StatesManager;
        [SerializeField] private bool Connected;
        /*-----------------------------------Injects-----------------------------------*/
        [Inject] PCLogisticManager LogisticManager;
        [Inject] private LazyInject<PCTerrainGridController> TerrainGridController;


        public void Initialize(PCLogisticRoadInstance bridgeInstance)
        {
            // Uses the structure instance behind the road, so both overloads share one setup.
            Initialize(bridgeInstance.GetStructureInstance());
        }


        /// <summary>
        /// Needs the structure's states manager and centre tile before subscribing. The check runs
        /// at once so the state is correct without waiting for an event.
        /// </summary>
        public void Initialize(PCStructureInstance structureInstance)
        {
            StatesManager = structureInstance.StatesManager;
            Tile = structureInstance.CenterTile;
            PCLogisticManagerState logisticManagerState = LogisticManager.GetState();
            logisticManagerState.EventLogisticRoadCreated += OnRoadCreated;
            logisticManagerState.EventLogisticRoadConstructing += OnRoadConstructing;
            logisticManagerState.EventLogisticRoadConstructionCanceled += OnRoadConstructionCanceled;
            logisticManagerState.EventLogisticRoadDeconstructed += OnRoadDeconstructed;
            CheckConnection();
        }
        
        
        public void UnbindEvents()
        {
            PCLogisticManagerState logisticManagerState = LogisticManager.GetState();
            logisticManagerState.EventLogisticRoadCreated -= OnRoadCreated;
            logisticManagerState.EventLogisticRoadConstructing -= OnRoadConstructing;
            logisticManagerState.EventLogisticRoadConstructionCanceled -= OnRoadConstructionCanceled;
            logisticManagerState.EventLogisticRoadDeconstructed -= OnRoadDeconstructed;
        }


        /// <summary>
        /// Counts the west, east, south and north neighbours that pass CheckTile. Land on the west
        /// and east gives 2, so the bridge is connected and the state is removed. Land on the west
        /// alone gives 1, so the state is added.
        /// </summary>
        private void CheckConnection()
        {
            int roadCount = 0;
            if (CheckTile(Tile.GlobalIndex_X - 1, Tile.GlobalIndex_Y))
            {
                roadCount++;
            }

            if (CheckTile(Tile.GlobalIndex_X + 1, Tile.GlobalIndex_Y))
            {
                roadCount++;
            }

            if (CheckTile(Tile.GlobalIndex_X, Tile.GlobalIndex_Y - 1))
            {
                roadCount++;
            }

            if (CheckTile(Tile.GlobalIndex_X, Tile.GlobalIndex_Y + 1))
            {
                roadCount++;
            }

            Connected = roadCount > 1;
            if (Connected)
            {
                StatesManager.RemoveState(StructureState.NotConnectedBridge);
            }
            else
            {
                StatesManager.AddState(StructureState.NotConnectedBridge);
            }
        }

        /// <summary>
        /// Any tile that is not deep water counts. A deep-water tile counts only when it holds a
        /// structure that is or will be a road.
        /// </summary>
        private bool CheckTile(int tileGlobalIndexX, int tileGlobalIndexY)
        {
            PCTerrainGridTile tile = TerrainGridController.Value.GetTile(tileGlobalIndexX, tileGlobalIndexY);
            if (!tile.IsDeepWater())
            {
                return true;
            }

            if (!tile.TryGetStructure(out PCStructureInstance structureInstance))
            {
                return false;
            }

            if (!structureInstance.IsOrWillBeRoad())
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// A new road can only add neighbours, so the check is skipped while already connected.
        /// Walls and roads away from the bridge are ignored.
        /// </summary>
        private void OnRoadCreated(PCLogisticRoadInstance road)
        {
            if (Connected) return;
            if (road.IsWall()) return;
            if (!IsAdjacent(road.GetStructureInstance().CenterTile)) return;
            CheckConnection();
        }


        private void OnRoadConstructing(PCLogisticRoad road, PCConstructionCommand command)
        {
            if(Connected) return;
            if(road.IsWall()) return;
            if (!IsAdjacent(command.GetStructureInstance().CenterTile)) return;
            CheckConnection();
        }
        
        
        /// <summary>
        /// Cancelled or removed roads can only take neighbours away, so these two handlers check
        /// only while connected.
        /// </summary>
        private void OnRoadConstructionCanceled(PCLogisticRoad road, PCConstructionCommand command)
        {
            if(!Connected) return;
            if(road.IsWall()) return;
            if (!IsAdjacent(command.GetStructureInstance().CenterTile)) return;
            CheckConnection();
        }


        private void OnRoadDeconstructed(PCLogisticRoadInstance road)
        {
            if(!Connected) return;
            if(road.IsWall()) return;
            if (!IsAdjacent(road.GetStructureInstance().CenterTile)) return;
            CheckConnection();
        }


        /// <summary>
        /// True for tiles in the same row within one column, or the same column within one row,
        /// including the bridge's own tile. A bridge at (4,3) is adjacent to (5,3) but not to the
        /// diagonal (5,4).
        /// </summary>
        private bool IsAdjacent(PCTerrainGridTile tile)
        {
            if(tile.GlobalIndex_X >= Tile.GlobalIndex_X - 1 && tile.GlobalIndex_X <= Tile.GlobalIndex_X + 1 && tile.GlobalIndex_Y == Tile.GlobalIndex_Y)
                return true;
            if(tile.GlobalIndex_Y >= Tile.GlobalIndex_Y - 1 && tile.GlobalIndex_Y <= Tile.GlobalIndex_Y + 1 && tile.GlobalIndex_X == Tile.GlobalIndex_X)
                return true;
            return false;
        }
    }
}
