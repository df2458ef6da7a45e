/*
 * Keeps citizens marked as travelers for a building, grouped by tribe in a dictionary and mirrored
 * in a flat set for fast lookup and counting. Travelers join when they are created for a tribe or
 * taken as idle citizens from the building's cluster. They leave by transfer back to the cluster,
 * by death through an EventDeath handler, or by being killed. When a traveler is added, one unit
 * of its tribe's human resource can be added to the building's stock. While unpaused, the holder
 * listens to its primary workforce and stock module and moves travelers between cluster and holder
 * to follow them.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.Logistics;
using UnityEngine;
using IXRANEX;

namespace PC
{
    public class PCBuildingFunctionModuleTravelersHolder : PCBuildingFunctionModuleAbstract
    {
        // Dependencies
        [Zenject.Inject] private PCCitizenManager CitizenManager;
        [Zenject.Inject] private PCBuildingManager BuildingManager;
        [Zenject.Inject] private PCResourceManager ResourceManager;

        // Data
        [SerializeField] private Dictionary<PCCitizenTribe, List<PCCitizen>> _Travelers = new Dictionary<PCCitizenTribe, List<PCCitizen>>();
        [SerializeField] private HashSet<PCCitizen> _AllTravelersSet = new HashSet<PCCitizen>();
        
        // Public

        public IReadOnlyDictionary<PCCitizenTribe, List<PCCitizen>> Travelers => _Travelers;

        public ICollection<PCCitizen> AllTravelersSet => _AllTravelersSet;

        public bool CanTransferTravelersFromClusterToHolder(PCCitizenTribe tribe, int count, out List<PCCitizen> citizensAvailableToTransfer)
        {
            // Takes the first count idle citizens of the tribe. For example, with 3 idle and 5
            // requested, it returns those 3 and true; with 0 idle, it returns an empty list and
            // false.
            citizensAvailableToTransfer = RootFunction.BuildingInstance.ClusterInfo.Cluster.ClusterCitizenManager.GetIdleCitizenOfTribe(tribe);
            count = Mathf.Min(count, citizensAvailableToTransfer.Count);
            citizensAvailableToTransfer = citizensAvailableToTransfer.GetRange(0, count);
            return count > 0;
        }

        public void TransferTravelersFromClusterToHolder(PCCitizenTribe tribe, int count, bool addResources = true)
        {
            if(!CanTransferTravelersFromClusterToHolder(tribe, count, out var citizensToTransfer)) return;

            // Citizens are handed to TransferCitizens with no target before the holder records
            // them.
            RootFunction.BuildingInstance.ClusterInfo.Cluster.ClusterCitizenManager.TransferCitizens(null, citizensToTransfer, true, false);
            AddTravelers(citizensToTransfer, addResources);
        }

        public bool CanTransferTravelersFromHolder(PCCitizenTribe tribe, int count, out List<PCCitizen> travelersToTransfer)
        {
            // An unknown tribe gives a null list and false.
            if (_Travelers.TryGetValue(tribe, out List<PCCitizen> travelers))
            {
                count = Mathf.Min(count, travelers.Count);
                travelersToTransfer = travelers.GetRange(0, count);
            }
            else
            {
                travelersToTransfer = null;
                count = 0;
            }
            return count > 0;
        }

        public void TransferTravelersToClusterFromHolder(PCCitizenTribe tribe, int count, bool consumeResource)
        {
            if(tribe == null) return;
            // With consumeResource set and a stock provider present, only the stock is decreased
            // here. Any citizen movement then has to come through OnDecresedHumanResourceInStock,
            // which calls back with consumeResource false.
            if (consumeResource && RootFunction.BuildingInstance.ActiveFunction is IPCBuildingFunctionModuleStockProvider stockProvider && ResourceManager.TryGetHumanResource(tribe, out PCResource resource))
            {
                stockProvider.StockModule.DecreaseResource(resource, count, true);
                return;
            }
            if(!CanTransferTravelersFromHolder(tribe, count, out var citizensToTransfer)) return;
            
            var travelerList = _Travelers[tribe];
            // Removes from the front, matching the GetRange(0, count) slice chosen above.
            travelerList.RemoveRange(0, citizensToTransfer.Count);
            if (travelerList.Count == 0)
            {
                _Travelers.Remove(tribe);
            }

            foreach (var citizen in citizensToTransfer)
            {
                // Detaches the death handler so citizens returned to the cluster no longer touch
                // this holder.
                citizen.EventDeath -= RemoveTraveler;
                _AllTravelersSet.Remove(citizen);
            }
            
            RootFunction.BuildingInstance.ClusterInfo.Cluster.ClusterCitizenManager.AddCitizens(citizensToTransfer);
        }

        public List<PCCitizen> CreateAndAddTravelers(PCCitizenTribe tribe, int count, bool addResource = true, PCLogisticPoint spawnPosition = null)
        {
            // A missing tribe yields an empty list rather than null.
            if(!tribe) return new List<PCCitizen>();
            var citizens = new List<PCCitizen>(tribe.TribeCitizensManager.AddCitizens(count, spawnPosition));
            AddTravelers(citizens, addResource);
            
            return citizens;
        }
        
        public void AddTravelers(IEnumerable<PCCitizen> travelers, bool addResource = true)
        {
            // The building itself is passed as the only neighbour when looking for a shack.
            List<PCBuildingInstance> buildingAsTorusNeighbour = new List<PCBuildingInstance>{RootFunction.BuildingInstance};
            
            foreach (var traveler in travelers)
            {
                traveler.IsTraveler = true;
                if (!_Travelers.TryGetValue(traveler.Tribe, out List<PCCitizen> travelersInTribe))
                {
                    travelersInTribe = new List<PCCitizen>();
                    _Travelers.Add(traveler.Tribe, travelersInTribe);
                }
                
                // Remove-then-add prevents a double death subscription when a citizen is added
                // again.
                traveler.EventDeath -= RemoveTraveler;
                traveler.EventDeath += RemoveTraveler;
                travelersInTribe.Add(traveler);
                _AllTravelersSet.Add(traveler);
                
                // A building without a cluster leaves the traveler with no cluster citizen
                // manager.
                var cluster = RootFunction.BuildingInstance.ClusterInfo.Cluster ? RootFunction.BuildingInstance.ClusterInfo.Cluster.ClusterCitizenManager : null;
                traveler.SetClusterCitizenManager(cluster);

                // The building's own citizens holder is preferred when it has a free slot;
                // otherwise a shack in the cluster is tried, and with no cluster neither happens.
                if (RootFunction is IPCBuildingFunctionModuleCitizensHolderProvider { CitizensHolderModule: { } holderModule } && holderModule.HasFreeSlot())
                {
                    holderModule.AddCitizen(traveler);
                }
                else if (cluster != null)
                {
                    cluster.AccommodationDistributor.TryToAccommodateCitizenInShack(traveler, buildingAsTorusNeighbour);                    
                }
                
                if (addResource && RootFunction.BuildingInstance.ActiveFunction is IPCBuildingFunctionModuleStockProvider stockProvider 
                                && ResourceManager.TryGetHumanResource(traveler.Tribe, out PCResource resource))
                {
                    // Adds one unit per traveler; for example, adding 4 travelers adds 4 units of
                    // the tribe's human resource.
                    stockProvider.StockModule.TransferResourcesToSupplies(resource, 1, true);
                }
            }
        }

        private void RemoveTraveler(PCCitizen citizen)
        {
            // A tribe that is not tracked is logged as an error and nothing is changed.
            if (!_Travelers.TryGetValue(citizen.Tribe, out List<PCCitizen> travelersInTribe) || travelersInTribe == null)
            {
                Debug.LogError($"{nameof(PCBuildingFunctionModuleTravelersHolder)} does not contain citizen list for tribe {citizen.Tribe.GetId()}");
                return;
            }
            travelersInTribe.Remove(citizen);
            _AllTravelersSet.Remove(citizen);
            
            if (travelersInTribe.Count == 0)
            {
                _Travelers.Remove(citizen.Tribe);
            }
            citizen.EventDeath -= RemoveTraveler;
        }

        public void UnsettleAllTravelers()
        {
            foreach (var pair in Travelers)
            {
                foreach (PCCitizen citizen in pair.Value)
                {
                    // Clears each traveler's cluster manager but keeps them recorded as travelers.
                    citizen.SetClusterCitizenManager(null);
                }
            }
        }
        
        private void OnCitizenRemovedFromWorkforce(PCCitizenWorkforce workforce, PCCitizen citizen)
        {
            if(!RootFunction) return;

            // The moving building is matched by sharing this building's tile index.
            var movingBuilding = BuildingManager.GetState().CreatedStructures.MovingBuildings.FirstOrDefault(b => b.PositionManager.TilePosIndex == RootFunction.BuildingInstance.LogisticPoint.TilePosIndex);
            // A worker leaving pulls one idle citizen of that tribe into the holder. This does not
            // happen while a matching moving building is travelling, when there is no cluster, or
            // when the cluster has any warehouse.
            if(movingBuilding != null && !movingBuilding.IsDuringStop) return;
            if(!RootFunction.BuildingInstance.ClusterInfo.Cluster) return;
            if(RootFunction.BuildingInstance.ClusterInfo.Cluster.ClusterCitizenManager.AccommodationDistributor.ContainsAnyWarehouse) return;
            TransferTravelersFromClusterToHolder(citizen.Tribe, 1);
        }
        
        private void OnDecresedHumanResourceInStock(PCCitizenTribe tribe, int count)
        {
            // Passes false so the stock, which already changed, is not decreased a second time.
            TransferTravelersToClusterFromHolder(tribe, count, false);
        }
        
        private void OnTransferredHumanResourcesFromOtherStock(PCCitizenTribe tribe, int count)
        {
            // Passes false so the already transferred resources are not added to the stock again.
            TransferTravelersFromClusterToHolder(tribe, count, false);
        }

        public bool ContainsTraveler(PCCitizen traveler)
        {
            return _AllTravelersSet.Contains(traveler);
        }

        public int TravelersCount => _AllTravelersSet.Count;
     
        // Pausable
        protected override void OnPaused()
        {
            base.OnPaused();
            var workforce = RootFunction.BuildingInstance.GetPrimaryWorkforce();
            if (workforce)
            {
                // While paused, the holder stops reacting to workforce and stock changes.
                workforce.EventCitizenRemoved -= OnCitizenRemovedFromWorkforce;
            }
            
            if(RootFunction.BuildingInstance.ActiveFunction is IPCBuildingFunctionModuleStockProvider stockProvider)
            {
                stockProvider.StockModule.EventDecreasedHumanResource -= OnDecresedHumanResourceInStock;
                stockProvider.StockModule.EventTransferredHumanResourcesFromOtherStock -= OnTransferredHumanResourcesFromOtherStock;
            }
        }

        protected override void OnUnpaused()
        {
            base.OnUnpaused();
            var workforce = RootFunction.BuildingInstance.GetPrimaryWorkforce();
            if (workforce)
            {
                // Every handler uses remove-then-add, so repeated unpausing leaves exactly one
                // subscription each.
                workforce.EventCitizenRemoved -= OnCitizenRemovedFromWorkforce;
                workforce.EventCitizenRemoved += OnCitizenRemovedFromWorkforce;
            }
            
            if(RootFunction.BuildingInstance.ActiveFunction is IPCBuildingFunctionModuleStockProvider stockProvider)
            {
                stockProvider.StockModule.EventDecreasedHumanResource -= OnDecresedHumanResourceInStock;
                stockProvider.StockModule.EventDecreasedHumanResource += OnDecresedHumanResourceInStock;
                stockProvider.StockModule.EventTransferredHumanResourcesFromOtherStock -= OnTransferredHumanResourcesFromOtherStock;
                stockProvider.StockModule.EventTransferredHumanResourcesFromOtherStock += OnTransferredHumanResourcesFromOtherStock;
            }
        }

        protected override void OnDestroying()
        {
            foreach (var traveler in AllTravelersSet)
            {
                // Detaches death handlers so citizens dying later do not call into a destroyed
                // holder.
                traveler.EventDeath -= RemoveTraveler;
            }
            base.OnDestroying();
        }

        public void KillAllTravelers()
        {
            // Iterates over a copy because Kill can trigger RemoveTraveler, which removes from the
            // set during the loop.
            foreach (PCCitizen c in _AllTravelersSet.ToList())
            {
                c.Kill();
            }
        }
        
        // Debug
        private void DEBUG_AddTravelers()
        {
            // Adds 10 travelers of the default tribe, with their stock units.
            CreateAndAddTravelers(CitizenManager.GetDefaultTribe(), 10);
        }
        
        private void DEBUG_TransferTravelersToDistrict()
        {
            TransferTravelersToClusterFromHolder(CitizenManager.GetDefaultTribe(), 10, true);
        }
    }
}
