/*
 * Tracks one pending build on a structure slot. It holds the materials the build must receive and
 * the products it hands back, and it gates the start of the build on three checks: cleared
 * deposits, region availability and neighbour tiles. Initialize must run first: it creates the
 * logistic priority and both resource sets, offsets the cost by what any replaced instance yields,
 * and creates deposit groups for deposit buildings under the footprint. Run records the request
 * and may return false; the deposit-cleared and region-unlocked callbacks call Run again once
 * their condition holds. Completion goes through OnConstructionFinished and
 * FinishConstructionCommand, and cancellation goes through RequestCancel and
 * FinishCanceledConstructionCommand, which dispose the command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zenject;
using PC.Buildings;
using PC.Citizens;
using PC.Logistics;
using PC.TerrainGrid;
using IXRANEX;

namespace PC
{
    public abstract class PCConstructionCommand : PCStructureContent, IConstructingCommand, IPCBuildingServiceGridRangeInfoProvider, IPCLogisticPriorityProvider, IDeconstructableInstance
    {
        [Inject]
        protected PCResourceManager ResourceManager = null;
        [Inject]
        PCResourceSet.Factory ResourceSetFactory = null;
        /// <summary>
        /// Raised in OnConstructionFinished only when the finished archetype is a PCBuilding whose
        /// asset has NotifyAboutConstructionFinished set.
        /// </summary>
        [Inject(Id = "CoreEventConstructionFinished")]
        VMEventVoid CoreEventConstructionFinished = null;

        [SerializeField]
        protected IBuildableArchetype ArchetypeToConstruct = null;
        [SerializeField]
        PCLogisticPriority _LogisticPriority = null;
        public PCLogisticPriority LogisticPriority => _LogisticPriority;

        [SerializeField]
        protected IBuildableInstance ConstructedInstance = null;
        [field: SerializeField]
        public IBuildableInstance ExistitngInstance { get; protected set; } = null;

        /// <summary>
        /// Holds the construction cost, reduced by what the replaced instance yields. Cancel
        /// returns it, and GetDeconstructionProducts exposes it when this command is itself
        /// deconstructed.
        /// </summary>
        [SerializeField]
        protected PCResourceSet Materials = null;
        /// <summary>
        /// Receives Materials' negative amounts in Initialize and is added to the structure heaps
        /// in FinishConstructionCommand.
        /// </summary>
        [SerializeField]
        protected PCResourceSet Products = null;

        public PCResourceSet GetMaterials()
        {
            return this.Materials;
        }

        public PCResourceSet GetProducts()
        {
            return this.Products;
        }

        [SerializeField]
        protected bool ResourcesUsed = false;

        [field: SerializeField]
        public bool NeedDeconstructionAfterCancel { get; protected set; } = false;

        public Action ConstructionRunnedListeners;
        public Action<PCConstructionCommand> ConstructionCanceledListeners;
        public Action<PCConstructionCommand> ConstructionFinishedListeners;
        public Action<float> ConstructionProgressUpdatedListeners;
        /// <summary>
        /// Invoked near the end of OnDisposed, after the base disposal, so handlers see an already
        /// disposed command.
        /// </summary>
        [field: SerializeField]
        public event Action<PCConstructionCommand> EventConstructionDisposed;

        [Inject]
        PCBuildingManager BuildingManager = null;
        [Inject]
        PCTerrainGridManager TerrainGridManager = null;

        [SerializeField]
        protected PCDeconstructionCommand DeconstructionCommand = null;

        /// <summary>
        /// Per-service lists of full-range tiles, created lazily. Because the field is not
        /// serialized, it starts empty again after a load and is rebuilt on demand.
        /// </summary>
        [NonSerialized]
        Dictionary<PCBuildingService, List<PCTerrainGridTile>> gridRangesCache = null;

        /// <summary>
        /// Deposit groups that must be cleared before the build can start. OnDepositCleared removes
        /// each group as it is disposed.
        /// </summary>
        [SerializeField]
        List<PCDepositGroup> _DepositsToClear = null;
        public IReadOnlyList<PCDepositGroup> DepositsToClear => _DepositsToClear;

        [SerializeField]
        bool CheckRegionAvailability = false;

        [field: SerializeField]
        public bool IsPackingProcess { get; private set; } = false;

        [field: SerializeField]
        public bool BaseRunSuccess { get; private set; } = false;

        [field: SerializeField]
        public bool IsConstructionFinished { get; private set; } = false;

        /// <summary>
        /// Lets OnDepositCleared retry Run only after Run was asked for at least once, so clearing
        /// the last deposit before any Run does not start the build.
        /// </summary>
        [SerializeField]
        bool RunRequested = false;

        /// <summary>
        /// Order matters here: the priority must exist before the deposit groups copy it, and
        /// Materials must be filled before Products takes its negative part. The method ends by
        /// registering the command with the building manager state, which OnDisposed later balances
        /// with NotifyConstructionCommandDisposed.
        /// </summary>
        public virtual void Initialize(PCStructureInstance structure, IBuildableArchetype buildingToConstruct, IBuildableInstance existingBuildingInstance = null, bool useMaterials = true, bool checkRegionAvailability = true, PCMovingBuildingInstance relatedMovingBuilding = null)
        {
            this.StructureInstance = structure;

            _LogisticPriority = GenericFactory.Create<PCLogisticPriority>(this)
                .Initialize(this, StructureInstance.LogisticPoint);
            // Forwards later priority changes to every deposit group, through OnPriorityChanged.
            _LogisticPriority.EventPriorityChanged += OnPriorityChanged;

            this.Materials = this.ResourceSetFactory.Create(this);
            this.Products = this.ResourceSetFactory.Create(this);

            _DepositsToClear = new List<PCDepositGroup>();

            this.CheckRegionAvailability = checkRegionAvailability;
            // A related moving building marks this as packing; its primary workforce is then
            // handed to each new deposit group.
            IsPackingProcess = relatedMovingBuilding != null;
            name = $"{((VMScriptableObject)StructureInstance).name} {StructureInstance.LogisticPoint}";
            // With useMaterials false, Materials stays empty, so there is nothing to deliver or
            // take for the build itself.
            if (useMaterials)
            {
                Materials.AddFromAnother(buildingToConstruct.GetConstructionMaterials(), 1);
            }

            if (existingBuildingInstance != null)
            {
                ExistitngInstance = existingBuildingInstance;
                bool isNextLevelBuilding = false;
                PCResourceSet productsFromDeconstructingToSet = ExistitngInstance.GetBuildableArchetype().GetDefaultDeconstructionProducts();

                // Only a live PCBuildingInstance, as tested by its implicit bool check, supplies
                // instance-specific deconstruction products and the next-level test; any other
                // replaced instance uses its archetype's default deconstruction products.
                if (ExistitngInstance is PCBuildingInstance buildingInstance && buildingInstance)
                {
                    isNextLevelBuilding = buildingInstance.Building.IsNextLevelBuilding((PCBuilding)buildingToConstruct);
                    productsFromDeconstructingToSet = buildingInstance.GetDeconstructionProducts();
                }

                // For a direct next-level upgrade, the old archetype's upgrade products are
                // subtracted; otherwise its deconstruction products are.
                this.Materials.SubFromAnother(isNextLevelBuilding ? ExistitngInstance.GetBuildableArchetype().GetUpgradeProducts() : productsFromDeconstructingToSet, 1);

                this.Products.AddNegativeFromAnother(this.Materials, 1);
                // Drops the entries that are empty after the offset, so only amounts still to be
                // delivered remain.
                Materials.RemoveAllEmpty(true);
            }

            ArchetypeToConstruct = buildingToConstruct;

            // Scans the footprint for deposit-producing buildings that must be removed right after
            // their deposit runs out.
            foreach (PCTerrainGridTile tile in structure.OccupiedTiles)
            {
                if (tile.TryGetStructure(out PCStructureInstance otherStructure))
                {
                    PCStructureContent content = otherStructure.GetStructureContent();
                    // The Any check stops a building that covers several tiles from getting a
                    // second group.
                    if (content is PCBuildingInstance buildingInstance 
                        && buildingInstance.Building.Asset.Data.UseGroupForDepositProduction
                        && buildingInstance.Building.Asset.Data.DeconstructImmediatelyAfterDepositDepletion
                        && !_DepositsToClear.Any(g => g.SelectedBuildings.Contains(buildingInstance)))
                    {
                        PCDepositGroup group = GenericFactory.Create<PCDepositGroup>();
                        group.Initialize(tile, tile, 0, false, false, IsPackingProcess ? relatedMovingBuilding.GetPrimaryWorkforce() : null, true);
                        group.LogisticPriority.SetPriority(LogisticPriority);
                        // OnDepositCleared removes the group from the list and retries Run when
                        // the list becomes empty.
                        group.EventGroupDisposed += OnDepositCleared;
                        _DepositsToClear.Add(group);

                        group.RemoveAllEmptyDeposits();
                    }
                }
            }

            this.BuildingManager.GetState().NotifyConstructionCommandCreated(this);
        }

        void OnPriorityChanged(PCLogisticPriority priority)
        {
            foreach (PCDepositGroup deposit in _DepositsToClear)
            {
                deposit.LogisticPriority.SetPriority(priority);
            }
        }

        /// <summary>
        /// Returns true only when no groups remain. Otherwise it refreshes the grid area and
        /// returns false, and OnDepositCleared drives the retry.
        /// </summary>
        bool CheckForClearedDeposits()
        {
            if (_DepositsToClear.Count == 0) { return true; }

            StructureInstance.RefreshGridArea();
            
            return false;
        }

        /// <summary>
        /// Unsubscribes before calling Run, so one unlock triggers one retry. Run subscribes again
        /// if the region check still fails.
        /// </summary>
        void OnRegionUnlocked(int regionID)
        {
            if (StructureInstance.CenterTile.IsOnAvailableRegion(false, true))
            {
                PCTerrainGridController.Instance.TerrainRegionAvailabilityController.EventAvailableRegionAdded -= OnRegionUnlocked;
                Run();
            }
        }

        /// <summary>
        /// A scavenger camp replacement always passes. Otherwise the check fails only when the flag
        /// is set, the centre tile is off the available regions and the archetype is not a
        /// region-connecting road. In that case it subscribes OnRegionUnlocked to retry later.
        /// </summary>
        public bool CheckForRegionAvailability()
        {
            if (ExistitngInstance is PCBuildingInstance buildingInstance && buildingInstance.ActiveFunction is PCBuildingFunctionScavengerCamp)
            {
                return true;
            }

            if (CheckRegionAvailability && 
                !StructureInstance.CenterTile.IsOnAvailableRegion(false, true) && 
                (ArchetypeToConstruct is not PCLogisticRoad road || road.IsRegionsConnector() == false))
            {
                StructureInstance.RefreshGridArea();
                PCTerrainGridController.Instance.TerrainRegionAvailabilityController.EventAvailableRegionAdded += OnRegionUnlocked;
                return false;
            }

            return true;
        }

        public virtual bool CheckForNeighborTiles()
        {
            return true;
        }

        public virtual bool Run()
        {
            RunRequested = true;

            // The && chain short-circuits, so the region check, with its subscription, runs only
            // once the deposits are clear, and neighbour tiles are checked last. Subclasses go on
            // only when this returns true.
            BaseRunSuccess = CheckForClearedDeposits() && CheckForRegionAvailability() && CheckForNeighborTiles();

            return BaseRunSuccess;
        }

        void OnDepositCleared(PCDepositGroup depositGroup)
        {
            // Unsubscribes before Remove, so this group cannot call back again after it leaves the
            // list.
            depositGroup.EventGroupDisposed -= OnDepositCleared;
            _DepositsToClear.Remove(depositGroup);
            if (RunRequested && _DepositsToClear.Count == 0)
            {
                Run();
            }
        }

        public virtual float GetProductionProgress()
        {
            return 0;
        }

        public virtual bool IsRunning()
        {
            return false;
        }

        public bool IsUpgrade()
        {
            return ExistitngInstance != null;
        }

        public override IBuildableArchetype GetBuildableArchetype()
        {
            return ArchetypeToConstruct;
        }

        public IBuildableInstance GetBuildingInstance()
        {
            return ConstructedInstance;
        }
        
        /// <summary>
        /// Public entry point; subclasses may override it to refuse or wrap the cancel.
        /// </summary>
        public virtual bool RequestCancel()
        {
            return Cancel();
        }

        /// <summary>
        /// Runs all heap transfers under the Builder request constraint and restores the saved
        /// constraint afterwards. The steps are: return resources, tell listeners, restore or clear
        /// the content, then either defer or finish the archetype's cancel hook. The return value
        /// tells the caller whether the command was already disposed during all this.
        /// </summary>
        protected virtual bool Cancel()
        {
            ERequestConstrain savedConstrain = this.StructureInstance.GetStructureResourceManager().HeapManager.GetProvider().RequestsConstrains;
            this.StructureInstance.GetStructureResourceManager().HeapManager.GetProvider().SetRequestsConstrains(ERequestConstrain.Builder);

            PCBuildingInstance buildingInstance = null;
            if (ExistitngInstance != null)
            {
                buildingInstance = this.ExistitngInstance as PCBuildingInstance; 
            }

            if (NeedDeconstructionAfterCancel == false)
            {
                // For example, for an upgrade of a building with global storage access, the full
                // Materials go back to the ResourceManager tagged with the asset ID; without that
                // access they are put onto the local heaps.
                if (ResourcesUsed)
                {
                    if (buildingInstance != null && buildingInstance.HasAccessToGlobalStorage)
                    {
                        ResourceManager.AddResources(GetMaterials(), 1, new Tuple<string, string>(EResourceChangeSourceType.Consumption.ToString(), "Construction cancelled: " + buildingInstance.GetAssetID()));
                    }
                    else
                    {
                        StructureInstance.GetStructureResourceManager().HeapManager.AddResourcesToHeaps(GetMaterials());
                    }

                    // move everything back to supply 
                    if (buildingInstance != null && buildingInstance.ActiveFunction is IPCBuildingFunctionModuleStockProvider)
                    {
                        // Stock-provider buildings then pull those materials from the heaps back
                        // into their supply.
                        StructureInstance.GetStructureResourceManager().TryToTransferFromHeapsToSupply(GetMaterials().ValueByResource, false, 1, true);
                    }
                    
                }
                else
                {
                    // When the resources were never used, only what was already delivered as
                    // supply is moved back to heaps.
                    StructureInstance.GetStructureResourceManager().TransferSuppliesToHeaps(Materials, true);
                }
            }

            this.ConstructionCanceledListeners?.Invoke(this);

            // An upgrade always gets its old instance back as content; a new build empties the
            // slot only when no deconstruction follows.
            if (ExistitngInstance != null)
            {
                this.StructureInstance.SetStructureContent(ExistitngInstance.GetBuildableArchetype().GetStructureType(), (PCStructureContent)ExistitngInstance);
                StructureInstance.RefreshGridArea();
            }
            else if (NeedDeconstructionAfterCancel == false)
            {
                StructureInstance.SetStructureContent(EStructureType.Empty, null);
                StructureInstance.RefreshGridArea();
            }

            if (NeedDeconstructionAfterCancel)
            {
                // Created here, but it is initialized and run only after the request constraint
                // has been restored below.
                DeconstructionCommand = GetDeconstructionCommand();
            }

            // For a cancelled new build whose heaps still hold goods, the archetype's cancel hook
            // waits until the heap empties, through OnCanceledConstructionEmptyHeap.
            if (ExistitngInstance == null && GetStructureInstance().GetHeapManager().IsEmpty() == false && 
                NeedDeconstructionAfterCancel == false)
            {
                GetStructureInstance().GetHeapManager().EventHeapEmpty += OnCanceledConstructionEmptyHeap;
            }
            else
            {

                ArchetypeToConstruct.OnConstructionCommandCanceled(this);
            }

            this.StructureInstance.GetStructureResourceManager().HeapManager.GetProvider().SetRequestsConstrains(savedConstrain);

            if (NeedDeconstructionAfterCancel)
            {
                DeconstructionCommand.Initialize(this, this.ArchetypeToConstruct.GetStructureType() == EStructureType.Building);
                OnDeconstructionCommandInitialized();
                DeconstructionCommand.InitializeContent( EStructureType.DeconstructionCommand, this.GetStructureInstance());
                DeconstructionCommand.Run();
            }


            if (buildingInstance != null && buildingInstance.ActiveFunction is IPCBuildingFunctionModuleStockProvider && !buildingInstance.HasAccessToGlobalStorage)
            {
                StructureInstance.GetStructureResourceManager().TryToTransferFromHeapsToSupply(GetMaterials(), false, 1);
            }

            return WasDisposed();
        }

        void OnCanceledConstructionEmptyHeap()
        {
            ArchetypeToConstruct.OnConstructionCommandCanceled(this);
        }

        /// <summary>
        /// Disposes the structure itself only for a new build, since an upgrade's structure holds
        /// the restored instance again. Then it disposes and destroys this command.
        /// </summary>
        public void FinishCanceledConstructionCommand()
        {
            if (NeedDeconstructionAfterCancel == false)
            {
                if (ExistitngInstance == null)
                {
                    StructureInstance.Dispose();
                }

                this.Dispose();
                VMScriptableObject.DestroyImmediate(this);
            }
        }

        public bool CanDemountOrCancelConstructingNow()
        {
            return StructureInstance.CanDemountOrCancelConstructingNow();
        }

        /// <summary>
        /// Workers are cached and locked before the old instance is paused and disposed, and the
        /// refill runs after the archetype's finish hook. The refill reads ConstructedInstance, so
        /// it reassigns workers only if that has been set by then.
        /// </summary>
        protected void OnConstructionFinished()
        {
            this.IsConstructionFinished = true;

            CachePreviousWorkersForUpgradedBuilding(out Dictionary<PCCitizen, PCCitizenSkill> previousWorkers, out List<PCCitizen> lockedWorkers);

            PCBuildingFunctionScavengerCamp.UpgradeData scavengerCampUpgradeData = null;
            bool removeBuildingInstance = true;
            // A replaced building instance keeps removeBuildingInstance false and is paused before
            // disposal; its scavenger camp data is read first, while the function is still
            // reachable.
            if (ExistitngInstance is PCBuildingInstance buildingInstance)
            {
                removeBuildingInstance = false;

                if (buildingInstance.ActiveFunction is PCBuildingFunctionScavengerCamp scavengerCampFunction)
                {
                    scavengerCampUpgradeData = scavengerCampFunction.GetUpgradeData();
                }

                buildingInstance.Pause();
            }


            this.ExistitngInstance?.Dispose();

            ArchetypeToConstruct.OnConstructionCommandFinished(this, removeBuildingInstance);

            RefillUpgradedBuildingWithWorkers(previousWorkers, lockedWorkers);

            if (ArchetypeToConstruct is PCBuilding building && building.Asset.NotifyAboutConstructionFinished)
            {
                CoreEventConstructionFinished.Invoke();
            }

            // Roads get their own completion effect; all other archetypes share the building
            // effect.
            if (ArchetypeToConstruct is PCLogisticRoad)
            {
                Instantiate(TerrainGridManager.BuildingRoadConstructionFinishedEffectObject, this.StructureInstance.VisualPosition, Quaternion.identity);
            }
            else
            {
                Instantiate(TerrainGridManager.BuildingConstructionFinishedEffectObject, this.StructureInstance.VisualPosition, Quaternion.identity);
            }

            // Citizens travelling with or working at the old scavenger camp move into the new
            // building's cluster, with Distinct preventing duplicates, and any linked expedition
            // slot is told about the upgrade.
            if (scavengerCampUpgradeData != null && StructureInstance.GetStructureContent() is PCBuildingInstance buildingInstanceFinished)
            {
                buildingInstanceFinished.ClusterInfo.Cluster.ClusterCitizenManager.AddCitizens(scavengerCampUpgradeData.AllTravelers.Union(scavengerCampUpgradeData.Workers).Distinct(), "Move");

                if (scavengerCampUpgradeData.RelatedExpeditionSlot)
                {
                    scavengerCampUpgradeData.RelatedExpeditionSlot.HandleUpgradeToWarehouse(StructureInstance, scavengerCampUpgradeData);
                }
            }
        }

        /// <summary>
        /// Works only for the direct upgrade named by GetUpgradeBuilding when a primary workforce
        /// exists; otherwise both outputs stay null. Every worker is recorded with its slot skill,
        /// but only workers whose current command was not already locked get locked and listed, so
        /// the refill unlocks just those.
        /// </summary>
        void CachePreviousWorkersForUpgradedBuilding(out Dictionary<PCCitizen, PCCitizenSkill> previousWorkers, out List<PCCitizen> lockedWorkers)
        {
            previousWorkers = null;
            lockedWorkers = null;
            if (ExistitngInstance is PCBuildingInstance cachedBuildingInstance &&
                ArchetypeToConstruct is PCBuilding newBuilding &&
                cachedBuildingInstance.GetUpgradeBuilding() == newBuilding &&
                cachedBuildingInstance.GetPrimaryWorkforce() != null)
            {
                lockedWorkers = new List<PCCitizen>();
                previousWorkers = new Dictionary<PCCitizen, PCCitizenSkill>();
                foreach (PCCitizenWorkforceSkillSlots slots in cachedBuildingInstance.GetPrimaryWorkforce().WorkforceSkillsSlots)
                {
                    foreach (PCCitizen worker in slots.AssignedCitizens)
                    {
                        if (worker.NeedManager.CurrentExecutionCommand == null || !worker.NeedManager.CurrentExecutionCommand.IsLocked)
                        {
                            worker.NeedManager.LockCurrentActivity();
                            lockedWorkers.Add(worker);
                        }

                        previousWorkers.Add(worker, slots.Skill);
                    }
                }
            }
        }

        /// <summary>
        /// Workers who already have a workplace are skipped. Each other worker goes to the first
        /// slot of the same skill in the new workforce. All listed workers are unlocked even when
        /// no new building instance exists.
        /// </summary>
        void RefillUpgradedBuildingWithWorkers(Dictionary<PCCitizen, PCCitizenSkill> workers, List<PCCitizen> lockedWorkers)
        {
            if (workers != null)
            {
                if (ConstructedInstance is PCBuildingInstance newBuildingInstance)
                {
                    PCCitizenWorkforce newBuildingWorkforce = newBuildingInstance.GetPrimaryWorkforce();
                    foreach (KeyValuePair<PCCitizen, PCCitizenSkill> worker in workers)
                    {
                        // worker is not new worker returns to old building, don't assign again
                        if (worker.Key.Workplace != null)
                        {
                            continue;
                        }

                        PCCitizenWorkforceSkillSlots slot = newBuildingWorkforce.WorkforceSkillsSlots.FirstOrDefault(s => s.Skill == worker.Value);
                        newBuildingWorkforce.TryToAddWorker(worker.Key, slot);
                    }
                }
            }

            if (lockedWorkers != null)
            {
                foreach (PCCitizen worker in lockedWorkers)
                {
                    worker.NeedManager.UnlockCurrentActivity();
                }
            }
        }

        /// <summary>
        /// Stores the built instance, adds Products to the heaps under the Builder constraint,
        /// notifies the listeners, then disposes this command.
        /// </summary>
        public void FinishConstructionCommand(IBuildableInstance buildingInstance)
        {
            ConstructedInstance = buildingInstance;

            ERequestConstrain savedConstrain = this.StructureInstance.GetStructureResourceManager().HeapManager.GetProvider().RequestsConstrains;
            this.StructureInstance.GetStructureResourceManager().HeapManager.GetProvider().SetRequestsConstrains(ERequestConstrain.Builder);
            StructureInstance.GetStructureResourceManager().HeapManager.AddResourcesToHeaps(Products, false, true, true);
            this.StructureInstance.GetStructureResourceManager().HeapManager.GetProvider().SetRequestsConstrains(savedConstrain);

            this.ConstructionFinishedListeners?.Invoke(this);

            this.Dispose();
        }

        /// <summary>
        /// Needs ConstructedInstance to be set; it does nothing when the archetype is not a
        /// PCBuilding.
        /// </summary>
        void Inspector_RetryFinishConstruction()
        {
            (ConstructedInstance.GetBuildableArchetype() as PCBuilding)?.Inspector_RetryFinishConstruction(this, ConstructedInstance as PCBuildingInstance);
        }

        /// <summary>
        /// Guards against a second dispose; OnDisposed repeats the guard because it can also be
        /// called directly.
        /// </summary>
        public override void Dispose()
        {
            if (this.WasDisposed() == true)
            {
                VMDebug.ErrorInstanceMultipleDispose(this.GetType());
                return;
            }

            this.OnDisposed();
        }


        public override void OnDisposed()
        {
            if (this.WasDisposed() == true)
            {
                VMDebug.ErrorInstanceMultipleDispose(this.GetType());
                return;
            }

            if(_DepositsToClear != null)
            {
                // Each group is unsubscribed before its Dispose, so its disposal event cannot
                // reach OnDepositCleared and change the list during this loop.
                foreach(PCDepositGroup deposit in _DepositsToClear)
                {
                    deposit.EventGroupDisposed -= OnDepositCleared;
                    deposit.Dispose();
                }
            }

            PCTerrainGridController.Instance.TerrainRegionAvailabilityController.EventAvailableRegionAdded -= OnRegionUnlocked;
            this.BuildingManager.GetState().NotifyConstructionCommandDisposed(this);
            this.ArchetypeToConstruct.OnBuildingConstructionCommandDisposed(this);
            base.OnDisposed();

            EventConstructionDisposed?.Invoke(this);
            // The priority is disposed last, after the listeners have run.
            _LogisticPriority?.Dispose();
        }

        /// <summary>
        /// A command under construction reports no active service range, only the full range.
        /// </summary>
        public List<PCTerrainGridTile> GetServiceActiveRangeTiles(PCBuildingService service)
        {
            return null;
        }

        /// <summary>
        /// A FullRange of 0, from a function without a service range, gives null and adds no cache
        /// entry. A positive range is computed once per service around the grid coordinates and
        /// then reused.
        /// </summary>
        public List<PCTerrainGridTile> GetServiceFullRangeTiles(PCBuildingService service)
        {
            PCBuildingRange.RangeData rangeData = GetServiceRangeData(service);

            if (rangeData.FullRange > 0)
            {
                if (this.gridRangesCache == null)
                {
                    gridRangesCache = new Dictionary<PCBuildingService, List<PCTerrainGridTile>>();
                }

                if (gridRangesCache.TryGetValue(service, out var rangeTiles) == false)
                {
                    rangeTiles = PCTerrainGridController.Instance.GetNewListOfTilesInRange(rangeData.FullRange, GetStructureInstance().GridCoords);
                    gridRangesCache[service] = rangeTiles;
                }

                return rangeTiles;
            }

            return null;
        }

        /// <summary>
        /// Uses the built instance's live service radius when one exists, and otherwise the
        /// archetype's range for that function.
        /// </summary>
        public PCBuildingRange.RangeData GetServiceRangeData(PCBuildingService service)
        {
            PCBuildingRange.RangeData rangeData = new PCBuildingRange.RangeData();

            var building = GetBuildableArchetype() as PCBuilding;
            var buildingInstance = GetBuildingInstance() as PCBuildingInstance;

            PCBuildingFunction function = building.GetFunctionByService(service);
            if (function && function.HaveServiceRange())
            {
                rangeData.FullRange = buildingInstance
                    ? buildingInstance.GetServiceRange(function.GetService()).GetFullRadius()
                    : building.GetRangeByFunction(function);
            }

            return rangeData;
        }

        public bool CanShowNoWarehouseWarning()
        {
            return true;
        }

        /// <summary>
        /// Subclasses may supply another deconstruction command for Cancel to use.
        /// </summary>
        protected virtual PCDeconstructionCommand GetDeconstructionCommand()
        {
            return GenericFactory.Create<PCDeconstructionCommand>(StructureInstance);
        }

        /// <summary>
        /// Deconstructing an unfinished build yields its Materials set.
        /// </summary>
        public PCResourceSet GetDeconstructionProducts()
        {
            return Materials;
        }

        public virtual void OnDeconstructionCommandCanceled(PCDeconstructionCommand command)
        {
            DeconstructionCommand = null;
        }

        /// <summary>
        /// Re-parents this command under the deconstruction command, then asks that command to
        /// finish.
        /// </summary>
        public void OnDeconstructionCommandFinished(PCDeconstructionCommand command)
        {
            this.SetParent( command );
            DeconstructionCommand.TryToFinishDeconstructionCommand();
        }

        public virtual void OnDeconstructionCommandDisposed(PCDeconstructionCommand command)
        {
            DeconstructionCommand = null;
        }

        protected virtual void OnDeconstructionCommandInitialized()
        {
        }
    }
}
