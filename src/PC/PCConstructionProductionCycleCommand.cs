/*
 * Drives the building, upgrading or unpacking of one structure through a production cycle that
 * builders advance. Initialize creates the request provider, workforce, waiting-executor queue and
 * cycle. Each Run first checks the base command and the builders queued on site. It then either
 * charges the materials straight to the global resource store or requests them as supplies, and
 * listens for deliveries. TryStartProductionCycle starts the cycle once materials and any extra
 * condition allow it. Platform constructions that cannot run yet listen for neighbouring platforms
 * to finish and retry then. Cancelling either pauses for deconstruction or reverts progress, and
 * queued builders pass between this command and its deconstruction command.
 */
using PC.Buildings;
using PC.Citizens;
using PC.Logistics;
using PC.TerrainGrid;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    public class PCConstructionProductionCycleCommand : PCConstructionCommand, IConstructionProductionCycleProvider, IWorkforceProvider, IProductionClient, IPCConstructionRequestsProvider, IPCLogisticPriorityProvider, IPCLogisitcRequestWaitingExecutorsQueueProvider, IPCDedicatedCitizenWorkforceProvider
    {
        [Inject] private PCCitizenManager CitizenManager;
        [Inject] private PCConstructionsRequestsManager ConstructionsRequestsManager;
        [Inject] private PCPathFinding PathFinding;

        [SerializeField] private PCProductionCycle ProductionCycle;
        [SerializeField] private PCCitizenWorkforce Workforce;
        /// <summary>
        /// When true, the materials have already been subtracted from the global resource store, so
        /// TryStartProductionCycle neither checks nor consumes the structure's supplies.
        /// </summary>
        [SerializeField] private bool InstantResourceSupply;
        /// <summary>
        /// Invoked from Run after the material setup and just before the first start attempt, so
        /// listeners can still set AdditionalRunCondition in time.
        /// </summary>
        public Action<PCConstructionProductionCycleCommand> AfterProductionCycleCreatedEventListeners;
        /// <summary>
        /// Optional extra gate checked in TryStartProductionCycle; null counts as passed.
        /// </summary>
        public Func<bool> AdditionalRunCondition;   
        [SerializeField] private PCLogisticRequestProvider _ConstructionRequestProvider;
        [field: SerializeField] public event Action<IPCConstructionRequestsProvider> EventConstructionRunned;
        [field: SerializeField] public event Action<IPCConstructionRequestsProvider> EventConstructionFinished;
        [field: SerializeField] public event Action<IPCConstructionRequestsProvider> EventConstructionCanceled;
        [field: SerializeField] public event Action<IPCConstructionRequestsProvider> EventConstructionUncanceled;
        [field: SerializeField] public event Action<PCConstructionProductionCycleCommand> EventConstructionFinishedAndClearedWorkers;

        [field: SerializeField] public PCLogisitcRequestWaitingExecutorsQueue WaitingExecutorsQueue { get; private set; }
        [field: SerializeField] public bool IsProductionFinished { get; private set; }
        [SerializeField] private PCStructureStateBridgeController StateBridgeController;

        [field: SerializeField] public PCWarehouseStateController StateControllers { get; private set; }
        [field: SerializeField] public PCRequestAccessibilityStateController RequestAccessibilityStateController { get; private set; }
        [SerializeField] private PCSupplyStateController MaterialsStateController;

        /// <summary>
        /// SafeIsUnityNull also treats a destroyed Unity object as missing, so the controllers are
        /// recreated after destruction.
        /// </summary>
        private bool StateControllersCreated => !StateControllers.SafeIsUnityNull();

        public PCProductionCycle GetProductionCycle() { return ProductionCycle; }
        public PCCitizenWorkforce GetPrimaryWorkforce() { return Workforce; }
        public PCLogisticPoint LogisticPoint => StructureInstance.LogisticPoint;
        [field: SerializeField] public PCCitizenWorkforce DedicatedWorkforce { get; private set; }
        public PCLogisticRequestProvider ConstructionRequestProvider => _ConstructionRequestProvider;

        public override void Initialize(PCStructureInstance structure, IBuildableArchetype buildingToConstruct, IBuildableInstance existingBuildingInstance = null, bool useMaterials = true, bool checkRegionAvailability = true, PCMovingBuildingInstance relatedMovingBuilding = null)
        {
            // The base call runs first because StructureInstance, ExistitngInstance and
            // IsPackingProcess are read below.
            base.Initialize(structure, buildingToConstruct, existingBuildingInstance, useMaterials, checkRegionAvailability, relatedMovingBuilding);
            // The provider is created before the workforce uses it but is only initialized later,
            // at the logistic point with the Builder constraint.
            _ConstructionRequestProvider = GenericFactory.Create<PCLogisticRequestProvider>(this);

            Workforce = GenericFactory.Create<PCCitizenWorkforce>(this);
            Workforce.Initialize(this, ConstructionRequestProvider, GetBuildableArchetype().GetConstructionSlotsBySkills(), false);

            WaitingExecutorsQueue = GenericFactory.Create<PCLogisitcRequestWaitingExecutorsQueue>(this).Initialize(this);

            //initialize dedicated workforce
            var existingBuildingInst = ExistitngInstance as PCBuildingInstance;
            // A scavenger camp being rebuilt lends its own workforce as the dedicated one; a
            // packing process borrows the moving building's. This assumes relatedMovingBuilding is
            // given whenever IsPackingProcess holds.
            if (existingBuildingInst != null && existingBuildingInst.ActiveFunction is PCBuildingFunctionScavengerCamp)
            {
                DedicatedWorkforce = existingBuildingInst.GetPrimaryWorkforce();
            }
            else if (IsPackingProcess)
            {
                DedicatedWorkforce = relatedMovingBuilding.GetPrimaryWorkforce();
            }

            _ConstructionRequestProvider.Initialize(StructureInstance.LogisticPoint, ERequestConstrain.Builder, true);
            // The cycle is created last because it takes the finished workforce.
            ProductionCycle = GenericFactory.Create<PCProductionCycle>(this);
            ProductionCycle.Initialize(Workforce, this);
        }

        /// <summary>
        /// Kept separate from Initialize; OnDisposed unbinds it with a null check, so calling it is
        /// optional.
        /// </summary>
        public void InitializeStateBridgeController()
        {
            StateBridgeController = GenericFactory.Create<PCStructureStateBridgeController>(this);
            StateBridgeController.Initialize(StructureInstance);
        }

        /// <summary>
        /// Runs at the start of every Run. For a packing process nothing is created, so
        /// StateControllers stays null and the check simply repeats.
        /// </summary>
        private void CreateStatesControllers() //lazy initialization
        {
            if (!StateControllersCreated)
            {
                if (!IsPackingProcess)
                {
                    RequestAccessibilityStateController = GenericFactory.Create<PCRequestAccessibilityStateController>(this).Initialize(Workforce, this, ERequestConstrain.Builder, false);
                    StateControllers = GenericFactory.Create<PCWarehouseStateController>(this).Initialize(this, ERequestConstrain.Builder, false);
                    MaterialsStateController = GenericFactory.Create<PCSupplyStateController>(this).Initialize(StructureInstance, GetMaterials(), StructureInstance.GetSupplyManager(), true);
                }
            }
        }
        #region PCLogisitcRequestWaitingExecutorsQueue
        /// <summary>
        /// Returns false while any builder waiting on site is still busy with an in-progress
        /// request. It then subscribes so that this builder's finished request calls Run again. The
        /// handler is always removed first, so repeated calls keep at most one subscription.
        /// </summary>
        private bool CheckQueuedExecutorsAvailability()
        {
            WaitingExecutorsQueue.EventQueuedExecutorFinishedRequest -= OnQueuedExecutorFinishedRequest;

            bool hasExecutorThatCantStart = WaitingExecutorsQueue.ExecutorsReadyToWork.Any( e => e.IsExecutingRequest() && e.RequestExecuteCommand.GetRequest()?.State == ELogisticRequestState.InProgress);
            
            if (hasExecutorThatCantStart)
            {
                WaitingExecutorsQueue.EventQueuedExecutorFinishedRequest += OnQueuedExecutorFinishedRequest;   
                return false;   
            }

            return true;
        }
        
        private void OnQueuedExecutorFinishedRequest()
        {
            // This retries the whole Run, including the base run and the queue check.
            Run();
        }
        #endregion
        public override bool Run()
        {
            CreateStatesControllers();
            // The short circuit means the queue is only checked after the base run succeeds.
            if (!base.Run() || !CheckQueuedExecutorsAvailability())
            {
                return false;
            }


            // The existing instance is taken from whatever construction currently sits in the
            // structure, and only counts if it is a building.
            PCBuildingInstance existingBuildingInst = (StructureInstance.GetStructureContent() is PCConstructionProductionCycleCommand cycle && cycle.ExistitngInstance != null) ? (cycle.ExistitngInstance as PCBuildingInstance) : null;

            // For a warehouse or encampment, the materials are taken at once from the global store
            // instead of being delivered. For example, a material set of 20 wood records -20 wood,
            // tagged as consumption with the building's asset ID.
            if (existingBuildingInst != null && existingBuildingInst.ActiveFunction is PCBuildingFunctionResourceWarehouse or PCBuildingFunctionEncampment)
            {
                foreach (var materialResourceValueBundle in GetMaterials().ValueByResource)
                {
                    ResourceManager.AddResource(materialResourceValueBundle.Key.GetId(), -materialResourceValueBundle.Value, new System.Tuple<string, string>(EResourceChangeSourceType.Consumption.ToString(), "Construction: " + (existingBuildingInst ? existingBuildingInst.GetAssetID() : "")));
                }
                InstantResourceSupply = true;
            }
            else
            {
                if (!GetMaterials().IsEmpty())
                {
                    // A scavenger camp gets no supply requests here, so its start depends on the
                    // supplies it already holds.
                    if (existingBuildingInst == null || (existingBuildingInst.ActiveFunction is not PCBuildingFunctionScavengerCamp))
                    {
                        InstantResourceSupply = false;
                        // The request constraint is switched to Builder only while the supplies
                        // are set up and heaps are transferred, then restored, so the structure's
                        // other requests keep their own constraint.
                        var reqConstrain = StructureInstance.GetStructureResourceManager().RequestsConstrains;
                        StructureInstance.StructureResourceManager.SetRequestsConstrains(ERequestConstrain.Builder);
                        StructureInstance.GetSupplyManager().SetupNeededSupplies(GetMaterials(), 1);
                        StructureInstance.StructureResourceManager.TryToTransferFromHeapsToSupply(GetMaterials());
                        StructureInstance.StructureResourceManager.SetRequestsConstrains(reqConstrain);
                        // Every later delivery retries the start, so the cycle begins as soon as
                        // the last missing material arrives.
                        StructureInstance.GetSupplyManager().EventSupplyResourcesAdded += TryStartProductionCycle;
                    }
                }
            }

            if (ArchetypeToConstruct is PCLogisticRoad)
            {
                // Roads also retry on any increase of a global resource, since their start can
                // depend on AdditionalRunCondition.
                ResourceManager.GetState().ResourceValueIncreased += OnResourcesManagerValueIncresed;
            }


            AfterProductionCycleCreatedEventListeners?.Invoke(this);
            TryStartProductionCycle();

            ConstructionRunnedListeners?.Invoke();
            return true;
        }

        /// <summary>
        /// Only a platform road whose base run failed is handled specially. It binds to unfinished
        /// neighbouring platform constructions, then reports true if a builder receiver is
        /// reachable from its logistic point. Otherwise it refreshes the grid area and reports
        /// false. Every other case reports true.
        /// </summary>
        public override bool CheckForNeighborTiles() //platform react to the finishing of neigborPlatform construct
        {
            if (BaseRunSuccess == false)
            {
                if ((ArchetypeToConstruct is PCLogisticRoad platformArchetype) && platformArchetype.IsPlatform())
                {
                    BindToNeighborPlatformConstructions();
                    if (ConstructionsRequestsManager.GetClosestReceiverForLogisticPoint(StructureInstance.LogisticPoint, true, true, ERequestConstrain.Builder))
                    {
                        return true;
                    }
                    else
                    {
                        StructureInstance.RefreshGridArea();
                        return false;
                    }
                }
            }
            return true;
        }
        private void OnNeighborPlatformConstructionFinished(PCConstructionProductionCycleCommand constructionRequestsProvider)
        {
            // One-shot: the handler removes itself, and Run is retried only if this construction
            // has not started yet.
            constructionRequestsProvider.EventConstructionFinishedAndClearedWorkers -= OnNeighborPlatformConstructionFinished;
            if (BaseRunSuccess == false)
            {
                Run();
            }
        }
        /// <summary>
        /// Links both ways. This command listens to each unfinished neighbour, and each neighbour
        /// whose base run failed listens to this one. Removing a handler before adding it keeps
        /// repeated binding from stacking duplicate subscriptions.
        /// </summary>
        private void BindToNeighborPlatformConstructions()
        {
            var neighborTiles = GetNeighborTiles();
            var neighborPlatformConstructions = GetNeighborPlatformConstructionsFromTiles(neighborTiles, true);
            foreach (var neighborPlatformConstruct in neighborPlatformConstructions)
            {
                neighborPlatformConstruct.EventConstructionFinishedAndClearedWorkers -= OnNeighborPlatformConstructionFinished;
                neighborPlatformConstruct.EventConstructionFinishedAndClearedWorkers += OnNeighborPlatformConstructionFinished;

                if (neighborPlatformConstruct is PCConstructionProductionCycleCommand cycle)
                {
                    PCConstructionProductionCycleCommand construction = cycle;
                    EventConstructionFinishedAndClearedWorkers -= construction.OnNeighborPlatformConstructionFinished;
                    if (!construction.BaseRunSuccess)
                        EventConstructionFinishedAndClearedWorkers += construction.OnNeighborPlatformConstructionFinished;
                }
            }

            // Disposal removes this command's handlers from all neighbours, finished or not.
            EventConstructionDisposed -= UnbindFromNeighborPlatformConstructions;   
            EventConstructionDisposed += UnbindFromNeighborPlatformConstructions;

        }
        private void UnbindFromNeighborPlatformConstructions(PCConstructionCommand constructionCommand)
        {
            var neighborTiles = GetNeighborTiles();
            // Finished neighbours are included here because this command may have subscribed to
            // them before they finished.
            var neighborPlatformConstructions = GetNeighborPlatformConstructionsFromTiles(neighborTiles, false);
            foreach (var neighborPlatformConstruct in neighborPlatformConstructions)
            {
                UnbindNeighborPlatformConstruction(neighborPlatformConstruct);
            }
        }
        private void UnbindNeighborPlatformConstruction(PCConstructionCommand constructionCommand)
        {
            var constructionProductionCycleCommand = constructionCommand as PCConstructionProductionCycleCommand;
            if (constructionProductionCycleCommand != null)
            {
                constructionProductionCycleCommand.EventConstructionFinishedAndClearedWorkers -= OnNeighborPlatformConstructionFinished;
            }
        }
        private void UnbindThisFromNeighborPlatformConstructions()
        {
            UnbindFromNeighborPlatformConstructions(this);
        }
        /// <summary>
        /// The HashSet collapses a neighbour platform that borders the footprint on several tiles
        /// into a single entry.
        /// </summary>
        private HashSet<PCConstructionProductionCycleCommand> GetNeighborPlatformConstructionsFromTiles(HashSet<PCTerrainGridTile> neighborTiles, bool onlyUnfinished)
        {
            HashSet<PCConstructionProductionCycleCommand> neighborPlatformConstructProvider = new();
            foreach (var neighborTile in neighborTiles)
            {
                if (neighborTile.TryGetPlatformStructure(out var neighborPlatform))
                {
                    if (neighborPlatform.GetStructureContent() is PCConstructionProductionCycleCommand neighborContruction)
                    {
                        if (onlyUnfinished == false || (neighborContruction.IsProductionFinished == false))
                        {
                            neighborPlatformConstructProvider.Add(neighborContruction);
                        }
                    }
                }
            }
            return neighborPlatformConstructProvider;
        }
        /// <summary>
        /// Collects the four orthogonal neighbours of every occupied tile, skipping tiles that do
        /// not exist or lie inside the footprint. For example, two adjacent occupied tiles give six
        /// distinct neighbours, because each tile's step toward the other lands inside the
        /// footprint.
        /// </summary>
        private HashSet<PCTerrainGridTile> GetNeighborTiles()
        {
            HashSet<PCTerrainGridTile> neighborTiles = new();
            foreach (var tile in StructureInstance.OccupiedTiles)
            {
                foreach (var neighborTile in tile.GetNeighborTiles(
                    (-1, 0), (1, 0),
                    (0, -1), (0, 1)))
                {
                    if (PCTerrainGridTile.Exist(neighborTile) && StructureInstance.OccupiedTiles.Contains(neighborTile) == false)
                    {
                        neighborTiles.Add(neighborTile);
                    }
                }
            }
            return neighborTiles;
        }
        #region CheatAndEditor
        public void InstantlyFinishBuilding()
        {
            // Consumes the materials directly, starts the cycle if it is not running, and then
            // forces it to finish.
            StructureInstance.GetSupplyManager().UseSupplies(GetMaterials());
            if (IsRunning() == false)
            {
                StartProductionCycle();
            }

            ProductionCycle.ForceFinishProductionCycle();
        }
        #endregion
        private void OnCitizenCountChanged()
        {
        }
        #region ProductionCycleLogic
        private void OnResourcesManagerValueIncresed(PCResource resource)
        {
            TryStartProductionCycle();
        }
        /// <summary>
        /// IsRunning counts a paused cycle as not running, so a paused cycle passes this guard. A
        /// construction with a deconstruction command, or one already disposed, never starts.
        /// </summary>
        private void TryStartProductionCycle()
        {
            if (!Disposed && !DeconstructionCommand && !IsRunning())
            {
                if (InstantResourceSupply || StructureInstance.GetSupplyManager().ContainsResources(GetMaterials()))
                {
                    if (AdditionalRunCondition == null || AdditionalRunCondition())
                    {
                        // The supply is used only once the condition (a road's price) is met, so a
                        // refused start keeps the delivered materials for the next try.
                        if (!InstantResourceSupply)
                        {
                            StructureInstance.GetSupplyManager().UseSupplies(GetMaterials(), true);
                        }
                        // MaterialsStateController is only created outside packing, so this check
                        // also covers its absence.
                        if (MaterialsStateController)
                        {
                            MaterialsStateController.Dispose();
                        }
                        ResourcesUsed = true;
                        StartProductionCycle();
                    }
                    else
                    {
                        // Only a start takes the builders waiting on site out of the queue, so a
                        // refused one sends them back to their base.
                        while (WaitingExecutorsQueue.ExecutorsReadyToWork.Count > 0)
                        {
                            WaitingExecutorsQueue.TakeReadyExecutor().ReturnToBase();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// A construction without an existing building is marked to be deconstructed on cancel, so
        /// RequestCancel pauses it instead of reverting.
        /// </summary>
        private void StartProductionCycle()
        {
            if (ExistitngInstance is not PCBuildingInstance)
            {
                NeedDeconstructionAfterCancel = true;
            }
            CitizenManager.GetState().EventFreeCitizenCountChanged += OnCitizenCountChanged;
            ProductionCycle.StartProductionCycle();
            EventConstructionRunned?.Invoke(this);
        }
        #endregion
        #region LogicAPI
        public bool IsConstructionRunning => IsRunning();
        public override bool IsRunning()
        {
            // The cycle must exist, which is Unity's object check, run, and not be paused, and no
            // deconstruction may be active.
            return DeconstructionCommand == null && ProductionCycle && ProductionCycle.IsRunning() && ProductionCycle.IsPaused() == false;
        }
        /// <summary>
        /// There are three cancel paths. A construction marked for deconstruction pauses the cycle
        /// and cancels. An upgrade or rebuild with a running cycle toggles reversal and returns
        /// false, so a second request undoes the first: the first call subscribes and sets
        /// IsReverted, and the second clears it without subscribing again. Anything else destroys
        /// the cycle and cancels.
        /// </summary>
        public override bool RequestCancel()
        {
            if (ProductionCycle)
            {
                if (NeedDeconstructionAfterCancel)
                {
                    ProductionCycle.PauseProductionCycle();
                }
                else
                {
                    if ((ExistitngInstance != null) && ProductionCycle.IsRunning())
                    {
                        ProductionCycle.EventProductionReverted -= OnProductionCycleProcessReverted;
                        if (ProductionCycle.IsReverted == false)
                        {
                            ProductionCycle.EventProductionReverted += OnProductionCycleProcessReverted;
                        }
                        ProductionCycle.IsReverted = !ProductionCycle.IsReverted;
                        return false;
                    }
                    else
                    {
                        DestroyProductionCycle();
                    }

                }
            }
            return Cancel();
        }
        protected override bool Cancel()
        {
            // Dropping the queue handler stops a builder who finishes later from re-running a
            // cancelled construction.
            WaitingExecutorsQueue.EventQueuedExecutorFinishedRequest -= OnQueuedExecutorFinishedRequest;
            EventConstructionCanceled?.Invoke(this);
            return base.Cancel();
        }
        private void DestroyProductionCycle()
        {
            ProductionCycle.Dispose();
            // The cycle is disposed before its object is destroyed immediately.
            VMScriptableObject.DestroyImmediate(ProductionCycle);
        }
        private void OnProductionCycleProcessReverted(PCProductionCycle productionCycle)
        {
            // When a reversal completes, the cycle is destroyed and the command cancelled; the
            // handler removes itself first.
            productionCycle.EventProductionReverted -= OnProductionCycleProcessReverted;
            DestroyProductionCycle();
            Cancel();
        }

        //IConstructionProductionCycleProvider
        public int GetWorkforceCount()
        {
            return Workforce.GetWorkingWorkforceCount();
        }
        public int GetWorkforceSlots()
        {
            return ArchetypeToConstruct.GetConstructingWorkforceSlots();
        }
        public bool CanHaveWorkers => true;
        public int GetProductionCyclePoints()
        {
            // Unpacking uses its own point total instead of the construction points.
            return (IsPackingProcess == false) ? ArchetypeToConstruct.GetConstructingProductionPoints() : ArchetypeToConstruct.GetUnpackingProductionPoints();
        }
        public void OnProductionCycleUpdated(float progress)
        {
            ConstructionProgressUpdatedListeners?.Invoke(progress);
        }
        public void OnProductionCycleFinished()
        {
            // Order matters here. The finished flag and event come first, then the workers are
            // cleared and the base finish runs. Neighbouring platforms listening on
            // EventConstructionFinishedAndClearedWorkers rerun only after all of that.
            IsProductionFinished = true;
            EventConstructionFinished?.Invoke(this);

            Workforce.ClearWorkers();
            OnConstructionFinished();
            EventConstructionFinishedAndClearedWorkers?.Invoke(this);
        }
        public bool CanFinishProductionCycle()
        {
            // At least one working builder is required, unless the archetype has no construction
            // slots at all.
            return GetWorkforceCount() > 0 || GetWorkforceSlots() == 0;
        }
        public override float GetProductionProgress()
        {
            // Reports 0 once the cycle is missing or destroyed.
            if (ProductionCycle == false) return 0;
            return ProductionCycle.GetProgress();
        }
        public bool IsProgressHidden()
        {
            return ProductionCycle.IsProgressHidden();
        }
        public override void Dispose()
        {
            CitizenManager.GetState().EventFreeCitizenCountChanged -= OnCitizenCountChanged;
            // Only roads subscribed to the resource increase in Run, so only roads unsubscribe.
            if (ArchetypeToConstruct is PCLogisticRoad)
            {
                ResourceManager.GetState().ResourceValueIncreased -= OnResourcesManagerValueIncresed;
            }

            if (WaitingExecutorsQueue)
            {
                WaitingExecutorsQueue.EventQueuedExecutorFinishedRequest -= OnQueuedExecutorFinishedRequest;
            }

            if (ProductionCycle)
            {
                ProductionCycle.Dispose();
            }
            base.Dispose();
        }
        public override void OnDisposed()
        {
            // A second dispose only logs an error and skips the cleanup below.
            if (WasDisposed())
            {
                VMDebug.ErrorInstanceMultipleDispose(GetType());
            }
            else
            {
                StateBridgeController?.UnbindEvents();
                StructureInstance.GetSupplyManager().EventSupplyResourcesAdded -= TryStartProductionCycle;
                UnbindThisFromNeighborPlatformConstructions();
                // The workforce, cycle and queue are owned by this command and destroyed with it.
                VMScriptableObject.DestroyImmediate(Workforce);
                VMScriptableObject.DestroyImmediate(ProductionCycle);
                VMScriptableObject.DestroyImmediate(WaitingExecutorsQueue);
                base.OnDisposed();
            }
        }
        #endregion
        #region Interface_API
        public string GetWorkforceProviderName => GetBuildableArchetype().GetName();
        PCResourceSet IConstructionProductionCycleProvider.GetConstructionMaterials => GetMaterials();
        PCResourceSet IConstructionProductionCycleProvider.GetConstructionProducts => GetProducts();
        public PCResourceSet GetAdjustingRequestsSet() => GetMaterials();
        public IBuildableArchetype GetConstructionArchetype => GetBuildableArchetype();
        /// <summary>
        /// True only when the existing instance is a building whose upgrade target is the archetype
        /// being constructed; the result is then that building's IsConstructable.
        /// </summary>
        public bool IsUpgradeCommand
        {
            get
            {
                if(ExistitngInstance != null)
                {
                    if(ExistitngInstance is PCBuildingInstance buildingInstance)
                    {
                        if (ArchetypeToConstruct == buildingInstance.GetUpgradeBuilding())
                            return buildingInstance.Building.IsConstructable();
                    }
                }

                return false;
            }
        }
        #region IWorkforceProvider
        public IReadOnlyList<PCCitizenWorkforce> GetWorkforces()
        {
            // A new single-entry list is built on each call.
            return new List<PCCitizenWorkforce> { Workforce };
        }
        #endregion
        #endregion

        #region Deconstruction
        protected override PCDeconstructionCommand GetDeconstructionCommand()
        {
            PCDeconstructionProductionCycleCommand command = GenericFactory.Create<PCDeconstructionProductionCycleCommand>(StructureInstance);
            // The deconstruction starts at the built share's complement. For example, a cycle at
            // 0.3 progress gives a deconstruction starting at 0.7.
            command.SetInitialProgress(1 - GetProductionProgress());
            return command;
        }
        public override void OnDeconstructionCommandCanceled(PCDeconstructionCommand command)
        {
            base.OnDeconstructionCommandCanceled(command);
            PCDeconstructionProductionCycleCommand cycleCommand = command as PCDeconstructionProductionCycleCommand;
            // Restores the construction points from the deconstruction's progress. For example,
            // with 200 cycle points and a deconstruction progress of 0.7, the cycle resumes at 60
            // points, or 30% built. It then unpauses the cycle that RequestCancel paused.
            ProductionCycle.SetCurrentProductionPoints(ProductionCycle.ProductionCyclePoints * (1 - cycleCommand.GetProductionProgress()));
            ProductionCycle.UnpauseProductionCycle();
        }
        public override void OnDeconstructionCommandDisposed(PCDeconstructionCommand command)
        {
            // The state is captured before the base handler runs, and the rest proceeds only if
            // DeconstructionCommand was already null at that point.
            bool cancel = DeconstructionCommand == null;
            base.OnDeconstructionCommandDisposed(command);
            if (cancel == false) return;
            PCDeconstructionProductionCycleCommand cycleCommand = command as PCDeconstructionProductionCycleCommand;
            // Builders waiting at the deconstruction are moved back into this command's queue,
            // with 0 as the second argument.
            while (cycleCommand.WaitingExecutorsQueue.ExecutorsReadyToWork.Count > 0)
            {
                WaitingExecutorsQueue.TryToAddExecutorReadyToWork(cycleCommand.WaitingExecutorsQueue.TakeReadyExecutor(), 0);
            }

            EventConstructionUncanceled?.Invoke(this);
            EventConstructionRunned?.Invoke(this);
        }
        protected override void OnDeconstructionCommandInitialized()
        {
            base.OnDeconstructionCommandInitialized();
            PCDeconstructionProductionCycleCommand command = DeconstructionCommand as PCDeconstructionProductionCycleCommand;
            // Builders waiting here are handed to the new deconstruction's queue, with the negated
            // workforce slot count as the second argument.
            while (WaitingExecutorsQueue.ExecutorsReadyToWork.Count > 0)
            {
                command.WaitingExecutorsQueue.TryToAddExecutorReadyToWork(WaitingExecutorsQueue.TakeReadyExecutor(), -Workforce.GetWorkforceSlots());
            }
        }
        #endregion
        #region FileBeingRewriten
        /// <summary>
        /// Calls Cancel directly, bypassing RequestCancel's pause and revert branches.
        /// </summary>
        public void CancelProcess()
        {
            Cancel();
        }
        #endregion
    }
}
