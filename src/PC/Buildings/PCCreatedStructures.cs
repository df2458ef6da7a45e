/*
 * Keeps the registry of placed buildings and structures, and sorts each added or removed building
 * into category sets (scavenger camps, deposits, warehouses, derelicts) based on its active
 * function and building data, raising events as those sets change. Initialize must run first,
 * since it creates every set and subscribes to resource and trait changes. OnGameLoaded
 * resubscribes, registers this object for runtime updates and rebuilds the production module set
 * from non-paused buildings. A resource value change only raises a flag, and PCLateUpdate turns
 * that flag into one state refresh of every registered production module. A trait that generates
 * resources instead recomputes production points at once, and only for modules that can produce an
 * affected resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PC.Citizens;
using PC.Traits;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Buildings
{
    public class PCCreatedStructures : VMSerializableScriptableObject, IUpdatableWithLateUpdate
    {
        [Inject] private PCResourceManager ResourceManager;
        [Inject] private PCTraitsManager TraitsManager;
        [Inject] public PCUpdateController UpdateController;
        
        #region public variables

        /// <summary>
        /// Every building passed to AddBuilding; adding the same instance a second time is logged
        /// as an error rather than stored twice.
        /// </summary>
        [SerializeField] private HashSet<PCBuildingInstance> buildingInstances;
        public IReadOnlyCollection<PCBuildingInstance> BuildingInstances => buildingInstances;
        
        [SerializeField] private HashSet<PCStructureInstance> structures;
        public IReadOnlyCollection<PCStructureInstance> Structures => structures;
        
        /// <summary>
        /// Filled only through RegisterDerelictBuilding, and only with buildings whose data marks
        /// them derelict; RemoveBuilding takes them out again.
        /// </summary>
        [SerializeField] private HashSet<PCBuildingInstance> DerelictsInstances;
        public IReadOnlyCollection<PCBuildingInstance> Derelicts => DerelictsInstances;
        
        [SerializeField] private HashSet<PCBuildingInstance> ScavengersCampsInstances;
        public IReadOnlyCollection<PCBuildingInstance> ScavengersCamps => ScavengersCampsInstances;
        
        [SerializeField] private HashSet<PCMovingBuildingInstance> MovingBuildingsInstances;
        public IReadOnlyCollection<PCMovingBuildingInstance> MovingBuildings => MovingBuildingsInstances;

        /// <summary>
        /// Subset of DepositsBuildings: the structure instances of deposit buildings whose deposit
        /// data is flagged CollectedOnlyByBuilding.
        /// </summary>
        [SerializeField] private HashSet<PCStructureInstance> DepositsUsedByRangeBuildingsInstances;
        public IReadOnlyCollection<PCStructureInstance> DepositsUsedByRangeBuildings =>
            DepositsUsedByRangeBuildingsInstances;

        [SerializeField] private HashSet<PCStructureInstance> DepositsBuildingsInstances;
        public IReadOnlyCollection<PCStructureInstance> DepositsBuildings => DepositsBuildingsInstances;
        
        /// <summary>
        /// Single slot for the encampment building; the last encampment added wins, and removing
        /// any encampment clears it.
        /// </summary>
        [SerializeField] private PCBuildingInstance _EncampmentInstance;

        public PCBuildingInstance EncampmentInstance
        {
            get { return _EncampmentInstance; }
        }

        [SerializeField] private HashSet<PCBuildingInstance> _StorageBuildingInstances;
        public IReadOnlyCollection<PCBuildingInstance> StorageBuildingInstances => _StorageBuildingInstances;

        [SerializeField] private HashSet<PCBuildingFunctionModuleExpeditionHandler> _ExpeditionHandlersInstances;

        public IReadOnlyCollection<PCBuildingFunctionModuleExpeditionHandler>
            ExpeditionHandlersInstances => _ExpeditionHandlersInstances;
        
        [SerializeField] private HashSet<PCBuildingFunctionModulePierHandler> PiersInstances;
        public IReadOnlyCollection<PCBuildingFunctionModulePierHandler> Piers => PiersInstances;
        
        [SerializeField] private HashSet<PCBuildingFunctionModulePierHandlerTransfer> PiersTransfersInstances;
        public IReadOnlyCollection<PCBuildingFunctionModulePierHandlerTransfer> PiersTransfers => PiersTransfersInstances;

        #endregion

        #region events

        [field: SerializeField] public event Action<PCBuildingInstance> EventDerelictAdded;
        [field: SerializeField] public event Action<PCBuildingInstance> EventDerelictRemoved;
        [field: SerializeField] public event Action<PCMovingBuildingInstance> EventMovingBuildingSelected;
        [field: SerializeField] public event Action<PCMovingBuildingInstance> EventMovingBuildingDeselected;
        public event Action<int> EventNonSerializedStorageInstancesCountChanged;
        public event Action<PCBuildingFunctionModuleExpeditionHandler> EventNonSerializedExpeditionHandlerAdded;
        public event Action<PCBuildingFunctionModuleExpeditionHandler> EventNonSerializedExpeditionHandlerRemoved;

        public event Action<PCBuildingInstance> EventNonSerializedScavengerCampAdded;
        public event Action<PCBuildingInstance> EventNonSerializedScavengerCampRemoved;
        
        public event Action<PCMovingBuildingInstance> EventNonSerializedMovingBuildingAdded;
        public event Action<PCMovingBuildingInstance> EventNonSerializedMovingBuildingRemoved;
        #endregion

        #region private variables

        /// <summary>
        /// Not written to JSON; OnGameLoaded rebuilds it from the loaded buildings, and production
        /// modules can also join through RegisterProductionSubmodule.
        /// </summary>
        [JsonIgnore] private HashSet<PCBuildingFunctionModuleResourceProduction> ResourceProductionSubmodules
            = new HashSet<PCBuildingFunctionModuleResourceProduction>();

        /// <summary>
        /// Set by every resource value change and consumed by PCLateUpdate, so many changes within
        /// one frame cost a single refresh pass.
        /// </summary>
        [JsonIgnore] private bool ProductionModulesStatesRefreshRequested;
        #endregion
        
        /// <summary>
        /// Must run before any Add or Register call, because it creates the sets those calls write
        /// to.
        /// </summary>
        public void Initialize()
        {
            buildingInstances = new HashSet<PCBuildingInstance>();
            _StorageBuildingInstances = new HashSet<PCBuildingInstance>();
            structures = new HashSet<PCStructureInstance>();
            DerelictsInstances = new HashSet<PCBuildingInstance>();
            ScavengersCampsInstances = new HashSet<PCBuildingInstance>();
            MovingBuildingsInstances = new HashSet<PCMovingBuildingInstance>();
            DepositsUsedByRangeBuildingsInstances = new HashSet<PCStructureInstance>();
            DepositsBuildingsInstances = new HashSet<PCStructureInstance>();
            PiersInstances = new HashSet<PCBuildingFunctionModulePierHandler>();
            PiersTransfersInstances = new HashSet<PCBuildingFunctionModulePierHandlerTransfer>();
            _ExpeditionHandlersInstances = new HashSet<PCBuildingFunctionModuleExpeditionHandler>();
            ResourceManager.GetState().ResourceValueChanged += OnResourceValueChanged;
            TraitsManager.GetState().EventActiveTraitsChanged += OnActiveTraitsChangedEvent;
        }

        public void AddExpeditionHandler(PCBuildingFunctionModuleExpeditionHandler expeditionHandler)
        {
            _ExpeditionHandlersInstances.Add(expeditionHandler);
            // The event fires even when the handler was already in the set.
            EventNonSerializedExpeditionHandlerAdded?.Invoke(expeditionHandler);
        }
        
        public void RemoveExpeditionHandler(PCBuildingFunctionModuleExpeditionHandler expeditionHandler)
        {
            _ExpeditionHandlersInstances.Remove(expeditionHandler);
            EventNonSerializedExpeditionHandlerRemoved?.Invoke(expeditionHandler);
        }

        public void AddBuilding(PCBuildingInstance buildingInstance)
        {
            // A duplicate is only logged; the category checks below still run, so the scavenger
            // camp event can fire again for the same building.
            if (!buildingInstances.Add(buildingInstance))
            {
                Debug.LogError($"{buildingInstance} already exist in collection.");
            }
            if (buildingInstance.ActiveFunction is PCBuildingFunctionScavengerCamp)
            {
                // The event is raised while the lock on the set is held, so subscribers run inside
                // that lock.
                lock (ScavengersCampsInstances)
                {
                    ScavengersCampsInstances.Add(buildingInstance);
                    EventNonSerializedScavengerCampAdded?.Invoke(buildingInstance);
                }
            }
            if (buildingInstance.ActiveFunction is PCBuildingFunctionEncampment)
            {
                _EncampmentInstance = buildingInstance;
            }

            // Deposit buildings are tracked by their structure instance, not by the building
            // instance.
            if (buildingInstance.Building.ResourceDeposit != null)
            {
                DepositsBuildingsInstances.Add(buildingInstance.GetStructureInstance());
                if (buildingInstance.Building.ResourceDeposit.Asset.Data.CollectedOnlyByBuilding)
                {
                    DepositsUsedByRangeBuildingsInstances.Add(buildingInstance.GetStructureInstance());
                }
            }

            if (buildingInstance.ActiveFunction is PCBuildingFunctionResourceWarehouse)
            {
                _StorageBuildingInstances.Add(buildingInstance);
                // Subscribers receive the new count, e.g. 3 after a third warehouse is added.
                EventNonSerializedStorageInstancesCountChanged?.Invoke(_StorageBuildingInstances.Count);
            }
        }
        
        public void RegisterDerelictBuilding(PCBuildingInstance buildingInstance)
        {
            // Buildings not marked derelict are ignored and raise no event.
            if (buildingInstance.Building.IsDerelict)
            {
                DerelictsInstances.Add(buildingInstance);
                EventDerelictAdded?.Invoke(buildingInstance);
            }
        }

        public void RemoveBuilding(PCBuildingInstance buildingInstance)
        {
            // A missing building is only logged; the category removals below still run.
            if (!buildingInstances.Remove(buildingInstance))
            {
                Debug.LogError($"{buildingInstance} doesn't exist in collection.");
            }
            
            if (buildingInstance.ActiveFunction is PCBuildingFunctionScavengerCamp)
            {
                lock (ScavengersCampsInstances)
                {
                    ScavengersCampsInstances.Remove(buildingInstance);
                    EventNonSerializedScavengerCampRemoved?.Invoke(buildingInstance);
                }
            }
            
            if (buildingInstance.ActiveFunction is PCBuildingFunctionEncampment)
            {
                // Cleared whenever an encampment is removed, without checking that it is the
                // stored one.
                _EncampmentInstance = null;
            }

            // The removed event fires only when the building was actually in the derelict set.
            if (buildingInstance.Building.IsDerelict && DerelictsInstances.Remove(buildingInstance))
            {
                EventDerelictRemoved?.Invoke(buildingInstance);
            }
            if (buildingInstance.Building.ResourceDeposit != null)
            {
                DepositsBuildingsInstances.Remove(buildingInstance.GetStructureInstance());
                if (buildingInstance.Building.ResourceDeposit.Asset.Data.CollectedOnlyByBuilding)
                {
                    DepositsUsedByRangeBuildingsInstances.Remove(buildingInstance.GetStructureInstance());
                }
            }

            if (buildingInstance.ActiveFunction is PCBuildingFunctionResourceWarehouse)
            {
                _StorageBuildingInstances.Remove(buildingInstance);
                EventNonSerializedStorageInstancesCountChanged?.Invoke(_StorageBuildingInstances.Count);
            }
        }
        
        public void AddStructure(PCStructureInstance structure)
        {
            if (!structures.Add(structure))
            {
                Debug.LogError($"{structure} already exist in collection.");
            }
        }

        public void RemoveStructure(PCStructureInstance structure)
        {
            if (!structures.Remove(structure))
            {
                Debug.LogError($"{structure} doesn't exist in collection.");
            }
        }

        public void AddPier(PCBuildingFunctionModulePierHandler pier)
        {
            PiersInstances.Add(pier);
        }

        public void RemovePier(PCBuildingFunctionModulePierHandler pier)
        {
            PiersInstances.Remove(pier);
        }

        public void AddPierTransfer(PCBuildingFunctionModulePierHandlerTransfer pierTransfer)
        {
            PiersTransfersInstances.Add(pierTransfer);
        }

        public void RemovePierTransfer(PCBuildingFunctionModulePierHandlerTransfer pierTransfer)
        {
            PiersTransfersInstances.Remove(pierTransfer);
        }
        
        public PCBuildingFunctionModulePierHandler GetBestFittingPier(PCCluster targetCluster, 
            PC.TerrainGrid.PCTerrainGridTile referencePoint)
        {
            // First pass: piers whose building is neither under construction nor being
            // deconstructed, and that sit in the target cluster.
            var potentials = Piers.Where(p => !p.RootFunction.BuildingInstance.IsDuringConstruction && 
                                              !p.RootFunction.BuildingInstance.IsDuringDeconstruction() && 
                                              p.RootFunction.BuildingInstance.ClusterInfo.Cluster == targetCluster).ToList();
            // Fallback: any usable pier whose logistic tile lies on a region reachable from the
            // cluster's center tile.
            if (potentials.Count == 0)
            {
                potentials = Piers.Where(p => !p.RootFunction.BuildingInstance.IsDuringConstruction && 
                                                 !p.RootFunction.BuildingInstance.IsDuringDeconstruction() && 
                                                 p.RootFunction.BuildingInstance.LogisticPoint.Tile.IsOnAvailableRegion(targetCluster.CenterTile, false, false)).ToList();
            }
            // The nearest pier by straight-line tile distance wins; e.g. piers 3 and 5 tiles from
            // the reference logistic point yield the first. Returns null when neither pass finds a
            // pier.
            return potentials.OrderBy(p => Vector2Int.Distance(p.RootFunction.BuildingInstance.LogisticPoint.TilePosIndex, referencePoint.GetLogisticPosition())).FirstOrDefault();
        }

        public void AddMovingBuilding(PCMovingBuildingInstance movingBuildingInstance)
        {
            // As with scavenger camps, the added and removed events fire while the set's lock is
            // held.
            lock (MovingBuildingsInstances)
            {
                MovingBuildingsInstances.Add(movingBuildingInstance);
                EventNonSerializedMovingBuildingAdded?.Invoke(movingBuildingInstance);
            }
        }

        public void RemoveMovingBuilding(PCMovingBuildingInstance movingBuildingInstance)
        {
            lock (MovingBuildingsInstances)
            {
                MovingBuildingsInstances.Remove(movingBuildingInstance);
                EventNonSerializedMovingBuildingRemoved?.Invoke(movingBuildingInstance);
            }
        }

        public void RegisterProductionSubmodule(PCBuildingFunctionModuleResourceProduction productionSubmodule)
        {
            ResourceProductionSubmodules.Add(productionSubmodule);
        }

        public void UnregisterProductionSubmodule(PCBuildingFunctionModuleResourceProduction productionSubmodule)
        {
            ResourceProductionSubmodules.Remove(productionSubmodule);
        }

        /// <summary>
        /// Runs after loading; the -= before each += keeps a handler from being attached twice when
        /// Initialize has already subscribed it.
        /// </summary>
        public void OnGameLoaded()
        {
            ResourceManager.GetState().ResourceValueChanged -= OnResourceValueChanged;
            ResourceManager.GetState().ResourceValueChanged += OnResourceValueChanged;
            TraitsManager.GetState().EventActiveTraitsChanged -= OnActiveTraitsChangedEvent;
            TraitsManager.GetState().EventActiveTraitsChanged += OnActiveTraitsChangedEvent;
            UpdateController.RegisterRuntimeUpdatable(this);
            // Forces one state refresh of all production modules on the next late update.
            ProductionModulesStatesRefreshRequested = true;
            
            foreach (var building in BuildingInstances)
            {
                // Only buildings that are not paused and whose function provides a production
                // module have that module registered here.
                if (building.ActiveFunction is IPCBuildingFunctionModuleResourceProductionProvider moduleProvider &&
                    !building.ActiveFunction.IsPaused())
                {
                    PCBuildingFunctionModuleResourceProduction module = moduleProvider.GetResourceProductionModule();
                    // Detaches the module's own handler from resource value changes before the
                    // module is registered here.
                    ResourceManager.GetState().ResourceValueChanged -= module.OnResourceInGlobalStorageChanged;
                    RegisterProductionSubmodule(module);
                }
            }
            // Production points are computed once for every registered module, without raising
            // change events.
            RefreshProductionSubmodulesProductionPoints();
        }
        
        private void RefreshProductionSubmodulesProductionPoints()
        {
            foreach (var resourceProductionSubmodule in ResourceProductionSubmodules)
            {
                RefreshProductionSubmoduleProductionPoints(resourceProductionSubmodule);
            }
        }
        
        private void RefreshProductionSubmoduleProductionPoints(PCBuildingFunctionModuleResourceProduction
            resourceProductionSubmodule, bool notifyProductionChanged=false)
        {
            // Modules without a workforce are skipped.
            var workforce = resourceProductionSubmodule.GetWorkforce;
            if (!workforce)
            {
                return;
            }
            workforce.CalculateProductionPoints();
            // Only the trait path asks for notification, so listeners hear about daily production
            // changes that traits cause.
            if (notifyProductionChanged)
            {
                workforce.RaiseEventResourceDailyProductionChanged();
            }
        }
        
        /// <summary>
        /// Example: a trait affecting Wood refreshes a module producing Wood and Stone once, and
        /// leaves a module producing only Stone untouched.
        /// </summary>
        private void RefreshProductionSubmodulesProductionPointsForResource(List<PCResource> resources)
        {
            if (resources.IsNullOrEmpty())
            {
                return;
            }

            foreach (var resourceProductionSubmodule in ResourceProductionSubmodules)
            {
                PCResourceSet productionSet = resourceProductionSubmodule.GetPotentialProducts;
                if (!productionSet)
                {
                    return;
                }

                foreach (var productionResource in productionSet.ValueByResource.Keys)
                {
                    // A module is refreshed at most once, because of the break, as soon as one of
                    // its products is in the list.
                    if (resources.Contains(productionResource))
                    {
                        RefreshProductionSubmoduleProductionPoints(resourceProductionSubmodule, true);
                        break;
                    }
                }
            }
        }
        
        /// <summary>
        /// Only resource-generating traits matter here; the bool argument is ignored.
        /// </summary>
        private void OnActiveTraitsChangedEvent(PCTraitInstance traitInstance, bool _)
        {
            if (traitInstance is PCTraitInstanceGenerateResource resourceModifier)
            {
                RefreshProductionSubmodulesProductionPointsForResource(resourceModifier.GetAffectedResources());
            }
        }

        /// <summary>
        /// Deferred: the refresh happens in PCLateUpdate, not once per change.
        /// </summary>
        private void OnResourceValueChanged(PCResource resource)
        {
            ProductionModulesStatesRefreshRequested = true;
        }

        private void RefreshProductionModulesStates()
        {
            if (!ProductionModulesStatesRefreshRequested)
            {
                return;
            }
            // The flag is cleared before the loop, so a resource change raised during the refresh
            // schedules another pass on the next late update.
            ProductionModulesStatesRefreshRequested = false;
            foreach (var productionSubmodule in ResourceProductionSubmodules)
            {
                productionSubmodule.RefreshResourcesStates();
            }
        }

        /// <summary>
        /// Empty; this object does its per-frame work in the late update.
        /// </summary>
        public void PCUpdate()
        {
        }

        public void PCLateUpdate()
        {
            RefreshProductionModulesStates();
        }

        public override void OnDestroy()
        {
            // Pairs with the registration in OnGameLoaded.
            UpdateController.UnregisterRuntimeUpdatable(this);
            base.OnDestroy();
        }
    }
}
