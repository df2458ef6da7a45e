/*
 * Warehouse function with one workforce serving a request handler that accepts porter, builder,
 * scavenger, explorer and event requests. The request handler also acts as the resource limit
 * handler. A tribe filter removes workers of disallowed tribes. The warehouse registers with its
 * cluster's accommodation distributor while unpaused and unregisters when paused or when moved to
 * another cluster. Once the game has started, placing it marks its logistic tile's region and high
 * region as available.
 */
using PC.Citizens;
using PC.Logistics;
using PC.TerrainGrid;
using UnityEngine;
using UnityEngine.VFX;
using IXRANEX;

namespace PC
{
    public class PCBuildingFunctionResourceWarehouse : PCBuildingFunctionWithWorkforces, IPCBuildingFunctionModuleRequestHandlerProvider, IPCBuildingFunctionModuleResourceLimitHandlerProvider, IPCBuildingCitizenTribeFilterHandlerProvider
    {
        /// <summary>
        /// Distributor of the current cluster, or null before any cluster is set. Held so the
        /// warehouse can unregister from the same one it registered with.
        /// </summary>
        [SerializeField] private IBuildingAccommodationDistributor AccommodationDistributor;
        [SerializeField] private PCBuildingFunctionModuleRequestHandler _RequestHandler;
        [SerializeField] private PCBuildingCitizenTribeFilterHandler CitizenTribeFilterHandler;

        public PCBuildingFunctionModuleRequestHandler RequestHandler => _RequestHandler;
        public IPCBuildingFunctionModuleResourceLimitHandler ResourceLimitHandler => _RequestHandler;
        public PCBuildingCitizenTribeFilterHandler GetCitizenTribeFilterHandler()
        {
            return CitizenTribeFilterHandler;
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            // Region availability is only added for warehouses initialized after the game has
            // started.
            if (GameManager.IsGameStarted())
            {
                PCTerrainGridController.Instance.TerrainRegionAvailabilityController.AddAvailableRegion(BuildingInstance.LogisticPoint.Tile.RegionAvailabilityID);
                PCTerrainGridController.Instance.TerrainRegionAvailabilityController.AddAvailableHighRegion(BuildingInstance.LogisticPoint.Tile.HighRegionAvailabilityID);
            }
            
            InitializeWorkforces(1, true, true);
            _RequestHandler = GenericFactory.Create<PCBuildingFunctionModuleRequestHandler>(this);
            // Constraint flags are combined with bitwise OR, so a single handler accepts every
            // listed request kind.
            _RequestHandler.Initialize(this, Workforces[0], ERequestConstrain.Porter | ERequestConstrain.Builder | ERequestConstrain.Scavenger | ERequestConstrain.Explorer | ERequestConstrain.Event);
            
            CitizenTribeFilterHandler = GenericFactory.Create<PCBuildingCitizenTribeFilterHandler>(this);
            CitizenTribeFilterHandler.Initialize(this, ClearTribeWorkers);
            
            CallFillUpWorkforces();
        }

        private void ClearTribeWorkers(PCCitizenTribe tribe)
        {
            Workforces[0]?.RemoveNotAllowedWorkers(CitizenTribeFilterHandler.CitizenTribeFilter.GetAllowedTribes());
        }

        protected override void OnPaused()
        {
            base.OnPaused();
            // Guarded because pausing can occur before any cluster has been assigned.
            if (AccommodationDistributor != null)
            {
                AccommodationDistributor.UnregisterWarehouse(this);
            }
        }

        protected override void OnUnpaused()
        {
            base.OnUnpaused();
            if (AccommodationDistributor != null)
            {
                AccommodationDistributor.RegisterWarehouse(this);
            }
        }

        public override void SetCluster(PCCluster newCluster, PCCluster oldCluster)
        {
            // Unregisters from the old distributor first, so a warehouse is never left registered
            // with two clusters.
            if (AccommodationDistributor != null)
            {
                AccommodationDistributor.UnregisterWarehouse(this);
            }

            // A null new cluster leaves the field holding the previous distributor.
            if (newCluster)
            {
                AccommodationDistributor = newCluster.ClusterCitizenManager.AccommodationDistributor;
                // A paused warehouse only stores the distributor and registers later, on unpause.
                if (!IsPaused())
                {
                    AccommodationDistributor.RegisterWarehouse(this);
                }
            }
            base.SetCluster(newCluster, oldCluster);
        }

        public override void OnDestroy()
        {
            // Disposes the tribe filter only when the game controller allows this destroy logic to
            // run.
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                CitizenTribeFilterHandler.Dispose();    
            }

            base.OnDestroy();
        }
    }
}
