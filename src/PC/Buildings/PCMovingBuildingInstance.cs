/*
 * Moves a building across the terrain grid as a travelling camp. It takes a crew from a starting
 * building or an expedition slot, packs the starting building through a deconstruction command,
 * walks to a construction site or back to the slot, then builds there and hands over crew,
 * travelers and carried stock. Control runs Move, LockWorkers, StartDeconstruction,
 * MoveToDestination, OnCampReachedDestination and OnConstructionFinished in that order. When stops
 * are allowed, the camp can build an intermediate structure outside the work phase and later
 * resume through TryToContinueMovement. The steps share the workforce, the local stock, the
 * travelers and the current, final and deconstruction commands, and OnDestroy removes the event
 * subscriptions again.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.Citizens.Needs;
using PC.Positions;
using PC.TerrainGrid;
using PC.Logistics;
using UnityEngine;

namespace PC.Buildings
{
    /// <summary>
    /// Acts at once as workforce provider, logistic point, movable building, structure details
    /// provider and citizens holder. Of the Provide* members, only ProvideBuilding and
    /// ProvideMovingBuildingInstance return something; the others return null.
    /// </summary>
    public class PCMovingBuildingInstance : IXRANEX.VMSerializableScriptableObject, IWorkforceProvider, ILogisticPoint, IPCMovableBuilding, IStructureDetailsProvider, ICitizensHolder
    {
        /// <summary>
        /// These dependencies are filled by Zenject injection. The private Initialize already uses
        /// BuildingManager and ResourceSetFactory, so injection must happen before any public
        /// initializer runs.
        /// </summary>
        [Zenject.Inject] private PCBuildingManager BuildingManager;
        [Zenject.Inject] private PCWorldObjectController WorldObjectController;
        [Zenject.Inject] private PCCitizenScheduleManager ScheduleManager;
        [Zenject.Inject] private PCResourceSet.Factory ResourceSetFactory;
        [Zenject.Inject] private PCResourceManager ResourceManager;
        [Zenject.Inject] private ITimeManager TimeManager;
        [Zenject.Inject] private PCTelemetryManager TelemetryManager;
        [Zenject.Inject] private PCCitizenNeedsDataManager NeedsDataManager;
        [Zenject.Inject] private Notifications.PCNotificationManager NotificationManager;
        [Zenject.Inject] private PCDefaults Defaults;

        [field: SerializeField] public PCBuilding Building { get; private set; }
        [field: SerializeField] public PCMovingBuildingPositionManager PositionManager { get; private set; }
        [field: SerializeField] public PCLogisticRequestReceiver LogisticRequestReceiver { get; private set; }
        /// <summary>
        /// DeconstructionCommand packs the building the camp leaves, and ConstructionCommand builds
        /// the structure the camp is heading to. Either one may be null, depending on the phase.
        /// </summary>
        [field: SerializeField] public PCDeconstructionProductionCycleCommand DeconstructionCommand { get; private set; }
        [field: SerializeField] public PCConstructionProductionCycleCommand ConstructionCommand { get; private set; }
        /// <summary>
        /// This is true from MakeStop until TryToContinueMovement resumes the trip. While it is
        /// set, CancelMoving leaves the construction running, and OnCampReachedDestination builds
        /// instead of returning to the expedition slot.
        /// </summary>
        [field: SerializeField] public bool IsDuringStop { get; private set; }

        [SerializeField] private PCCitizenWorkforce Workforce;

        /// <summary>
        /// This caps how many working citizens get logistic executors in
        /// PrepareConstructionExecutors. It is copied from the archetype's constructing workforce
        /// slots.
        /// </summary>
        [SerializeField] private int ConstructionSlots;
        /// <summary>
        /// This is copied from the workforce source during Initialize and is what GetWorkforceSlots
        /// and CanHaveWorkers report.
        /// </summary>
        [SerializeField] private int WorkforceSlotsCount;
        [SerializeField] private string WorkforceName;

        [field: SerializeField] public Vector3 VisualPosition { get; set; }

        /// <summary>
        /// While a stop builds an intermediate structure, this keeps the construction at the real
        /// destination so TryToContinueMovement can move on to it afterwards.
        /// </summary>
        [SerializeField] private PCConstructionProductionCycleCommand FinalConstructionCommand;

        /// <summary>
        /// This holds the resources the camp carries. It is filled from the starting building's
        /// supplies and by AddToLocalStock, and it is emptied into the new building's stock module
        /// when construction finishes.
        /// </summary>
        [SerializeField] private PCResourceSet _LocalStock;

        /// <summary>
        /// Set by OnDeconstructionCanceled so that OnCitizenRemoved ignores the worker removals
        /// caused by handing the crew back to the building.
        /// </summary>
        [SerializeField] private bool IsDeconstructionCancelRequested;
        [SerializeField] private bool AllowStops;

        /// <summary>
        /// This is a snapshot of the receiver's executors, taken in ClearRequestReceiver when
        /// construction starts. OnConstructionFinished disposes them and sets the field back to
        /// null.
        /// </summary>
        [SerializeField] private HashSet<PCLogisticRequestExecutor> ConstructionExecutors;

        [field: SerializeField] public event System.Action<PCMovingBuildingInstance> EventMovingBuildingInstanceSelected;
        [field: SerializeField] public event System.Action<PCMovingBuildingInstance> EventMovingBuildingInstanceDeselected;
        [field: SerializeField] public event System.Action EventExecutingMove;
        [field: SerializeField] public event System.Action EventMovingBuildingPositionChangeOrderStarted;
        [field: SerializeField] public event System.Action EventSettingNewTargetCanceled;
        [field: SerializeField] public event System.Action EventMovingBuildingDisposed;

        [System.NonSerialized] public object MovingBuildingCapsuleHelper;

        /// <summary>
        /// This is false when there is no construction command, so it is safe to read during
        /// packing and while travelling.
        /// </summary>
        public bool IsDuringConstruction { get => ConstructionCommand != null && ConstructionCommand.IsConstructionRunning; }

        public PCStructureInstance ProvideStructureInstance { get => null; }
        public PCBuildingInstance ProvideBuildingInstance { get => null; }
        public PCBuilding ProvideBuilding { get => Building; }
        public PCLogisticRoad ProvideRoad { get => null; }
        public PCLogisticRoadInstance ProvideRoadInstance { get => null; }

        /// <summary>
        /// Holds the position change orders created by MoveToDestination. Each order removes itself
        /// through EventDestroyed, and OnDestroy detaches from whatever is still listed.
        /// </summary>
        [SerializeField] private List<PCAbstractPositionChangeOrder> OrdersInvokedByMoveToDestination = new List<PCAbstractPositionChangeOrder>();

        /// <summary>
        /// These are citizens carried along who are not part of the workforce, such as the
        /// building's travelers or citizens created from human resources. Each one is watched for
        /// death.
        /// </summary>
        [SerializeField] private List<PCCitizen> _Travelers = new List<PCCitizen>();
        
        public IConstructionProductionCycleProvider ProvideConstructionCycleProvider { get => null; }
        public PCMovingBuildingInstance ProvideMovingBuildingInstance => this;

        /// <summary>
        /// Starts a camp for an expedition. No deconstruction command is set, and the camp stays in
        /// the preparation phase, where Move only records the target until StartExpedition calls
        /// MoveToDestination.
        /// </summary>
        public void InitializeFromExpeditionStartingPoint(IWorkforceProvider workforceSource, PCBuilding buildingArchetype, PCBuildingFunctionModuleExpeditionHandlerExpeditionSlot relatedExpeditionSlot, bool allowStops = false)
        {
            SetRelatedExpeditionSlot(relatedExpeditionSlot);
            VisualPosition = workforceSource.LogisticPoint.Tile.CenterPosition;
            IsInExpeditionPreparationPhase = true;
            Initialize(workforceSource, buildingArchetype, allowStops);
        }

        /// <summary>
        /// Starts a camp that packs an existing building. The order of steps matters: the private
        /// Initialize creates Workforce and the request receiver, the building's crew is then moved
        /// into Workforce, and only after that is the deconstruction set up.
        /// </summary>
        public void Initialize(PCBuildingInstance startingBuilding, bool allowStops = false)
        {
            // A scavenger camp that is being packed passes its expedition slot on, so a later
            // return request can reach this camp.
            if (startingBuilding.ActiveFunction is PCBuildingFunctionScavengerCamp scavengerCampFunction)
            {
                SetRelatedExpeditionSlot(scavengerCampFunction.RelatedExpeditionSlot);
            }

            VisualPosition = startingBuilding.LogisticPoint.Tile.CenterPosition;

            Initialize(startingBuilding, startingBuilding.Building, allowStops);
            startingBuilding.GetPrimaryWorkforce().TransferWorkforce(Workforce);
            SetDeconstructionCommand(startingBuilding);
            // The listener is one-shot: OnDeconstructionFinished removes itself, and CancelMoving
            // also removes it.
            DeconstructionCommand.DeconstructionFinishedListeners += OnDeconstructionFinished;
        }

        /// <summary>
        /// Once packing ends, the logistic point is reparented to PositionManager if it has not
        /// been already.
        /// </summary>
        private void OnDeconstructionFinished(PCDeconstructionCommand deconstructionCommand)
        {
            DeconstructionCommand.DeconstructionFinishedListeners -= OnDeconstructionFinished;

            if (LogisticPoint.Parent != PositionManager)
            {
                LogisticPoint.SetParent(PositionManager);
            }
        }

        /// <summary>
        /// Does the setup shared by both public initializers. It is expected to run once per
        /// instance, because it adds the instance to the building manager's moving building list
        /// each time it runs.
        /// </summary>
        private void Initialize(IWorkforceProvider workforceSource, PCBuilding buildingArchetype, bool allowStops)
        {
            AllowStops = allowStops;

            SetParent(BuildingManager.GetState(), "Moving Buildings");
            // Any existing camp whose last logistic tile is this source tile is disposed first, so
            // the check leaves at most one camp registered for the tile.
            PCMovingBuildingInstance nearbyMovingBuilding = BuildingManager.GetState().CreatedStructures.MovingBuildings.FirstOrDefault(mb => mb.PositionManager.LastLogisticPointTile == workforceSource.LogisticPoint.Tile);
            if (nearbyMovingBuilding)
            {
                nearbyMovingBuilding.Dispose();
            }

            WorkforceSlotsCount = workforceSource.GetWorkforceSlots();
            WorkforceName = workforceSource.GetWorkforceProviderName;
            Building = buildingArchetype;

            // A PositionManager that already exists is kept. A new one starts at the source's
            // logistic point, with a move delay of 2.
            if (PositionManager == null)
            {
                PositionManager = GenericFactory.Create<PCMovingBuildingPositionManager>(this);
                PositionManager.Initialize(this);
                PositionManager.SetNewPosition(workforceSource.LogisticPoint);
                PositionManager.PositionChangeCommand.Delay = 2;
            }

            // A new stock is created on every Initialize, so stock carried from any earlier setup
            // is not kept.
            _LocalStock = ResourceSetFactory.Create(this);

            Workforce = GenericFactory.Create<PCCitizenWorkforce>(this);
            // Workforce slots come from the production slots by skills of the archetype function's
            // building mode.
            Workforce.Initialize(this, this, buildingArchetype.GetFunction().RelatedBuildingMode.ProductionSlotsBySkills, true, false, true);

            InitializeRequestReceiver();

            ConstructionSlots = buildingArchetype.GetConstructingWorkforceSlots();

            // OnDestroy undoes this registration with RemoveMovingBuilding.
            BuildingManager.GetState().CreatedStructures.AddMovingBuilding(this);
        }

        /// <summary>
        /// Subscribes to the slot's return requests and registers this camp with the slot. A null
        /// slot is ignored, and OnDestroy undoes both steps.
        /// </summary>
        private void SetRelatedExpeditionSlot(PCBuildingFunctionModuleExpeditionHandlerExpeditionSlot relatedExpeditionSlot)
        {
            if (relatedExpeditionSlot == null)
            {
                return;
            }

            if (RelatedExpeditionSlot == relatedExpeditionSlot)
            {
                Debug.LogError("RelatedExpeditionSlot is already same as relatedExpeditionSlot!");
            }
            
            RelatedExpeditionSlot = relatedExpeditionSlot;
            RelatedExpeditionSlot.EventReturnRequested += OnReturnToExpeditionSourceRequested;
            RelatedExpeditionSlot.RegisterExpeditionBuildingMovingInstance(this);
        }

        /// <summary>
        /// The receiver is created once. ClearRequestReceiver destroys it and sets it to null, and
        /// PrepareConstructionExecutors then calls this again to create a new one.
        /// </summary>
        private void InitializeRequestReceiver()
        {
            if (LogisticRequestReceiver != null)
            {
                return;
            }

            LogisticRequestReceiver = GenericFactory.Create<PCLogisticRequestReceiver>(this);
            LogisticRequestReceiver.Initialize(PositionManager.LogisticPoint, ERequestConstrain.Builder | ERequestConstrain.Scavenger, Workforce, new(){ERequestConstrain.Scavenger, ERequestConstrain.Builder});
        }

        /// <summary>
        /// Prepares the packing of a building. The receiver is narrowed to builders only, any
        /// waiting stock requests are canceled, and the travelers are unsettled from the building
        /// and adopted as camp travelers.
        /// </summary>
        private void SetDeconstructionCommand(PCBuildingInstance startingBuilding)
        {
            LogisticRequestReceiver.SetConstrains(ERequestConstrain.Builder);

            if (startingBuilding.ActiveFunction is IPCBuildingFunctionModuleStockProvider function)
            {
                function.StockModule.CancelWaitingRequests();
            }
            
            if (startingBuilding.ActiveFunction is IPCBuildingFunctionModuleTravelersHolderProvider travelersHolder)
            {
                travelersHolder.TravelersHolderModule.UnsettleAllTravelers();

                SetTravelers(travelersHolder.TravelersHolderModule.Travelers.SelectMany(t => t.Value).ToList());
            }

            // OnConstructionFinished may have hooked this building's EventPaused to Dispose after
            // a stop. The hook is removed before packing that same building.
            startingBuilding.EventPaused -= Dispose;

            // Not run here: StartDeconstruction runs it once the whole crew waits at the building.
            DeconstructionCommand = startingBuilding.DeconstructBuilding(null, false, false) as PCDeconstructionProductionCycleCommand;
            // The -= then += pairs below keep a single subscription even when this is called again
            // from TryToContinueMovement.
            DeconstructionCommand.IsPackingProcess = true;

            DeconstructionCommand.EventConstructionCanceled -= OnDeconstructionCanceled;
            DeconstructionCommand.EventConstructionCanceled += OnDeconstructionCanceled;

            Workforce.EventCitizenRemoved -= OnCitizenRemoved;
            Workforce.EventCitizenRemoved += OnCitizenRemoved;
        }

        /// <summary>
        /// Undoes a packing that was canceled. The crew goes back to the building's primary
        /// workforce and their locked activities are released, then the camp is disposed.
        /// </summary>
        private void OnDeconstructionCanceled(IPCConstructionRequestsProvider constructionRequestsProvider)
        {
            // This must be set before the workforce transfer, because the transfer raises
            // EventCitizenRemoved and OnCitizenRemoved would otherwise rebuild executors or cancel
            // the deconstruction again.
            IsDeconstructionCancelRequested = true;

            CancelMoving();
            
            IDeconstructableInstance structureInstance = (constructionRequestsProvider as PCDeconstructionCommand)?.GetInstanceToDeconstruct();

            if (structureInstance is PCBuildingInstance structureBuildingInstance)
            {
                Workforce.TransferWorkforce(structureBuildingInstance.GetPrimaryWorkforce());
                UnlockWorkers(structureBuildingInstance.GetPrimaryWorkforce());

                // Returned workers that have no cluster are added to the building's cluster with
                // the reason "Move", so they are registered there again.
                List<PCCitizen> residentAsEmployees = structureBuildingInstance.GetPrimaryWorkforce()
                    .WorkingCitizens.Where(c => c.ClusterCitizenManager == null || c.ClusterCitizenManager.Cluster == null).ToList();
                if (residentAsEmployees.Count > 0)
                {
                    structureBuildingInstance.ClusterInfo.Cluster.ClusterCitizenManager.AddCitizens(residentAsEmployees, "Move");
                }
            }
            
            Dispose();
        }

        /// <summary>
        /// Only allowed before StartExpedition. After that, the camp is moving and this call does
        /// nothing.
        /// </summary>
        public void CancelExpeditionTarget()
        {
            if (!IsInExpeditionPreparationPhase)
            {
                return;
            }

            CancelMoving();
        }

        /// <summary>
        /// The path is canceled only if one exists. The construction is canceled only when the camp
        /// is not stopped, so an intermediate structure built at a stop keeps going.
        /// </summary>
        private void CancelMoving()
        {
            if (PositionManager.PositionChangeCommand.LogisticPath != null)
            {
                PositionManager.PositionChangeCommand.Cancel();
            }

            if (ConstructionCommand != null && !IsDuringStop)
            {
                if (DeconstructionCommand != null)
                {
                    // The deconstruction listener is detached first, so a later end of packing
                    // does not reparent the logistic point of a camp that is being canceled.
                    DeconstructionCommand.DeconstructionFinishedListeners -= OnDeconstructionFinished;
                }

                ConstructionCommand.RequestCancel();
            }
        }

        /// <summary>
        /// Ends the preparation phase. The given crew is moved into the camp, and each citizen's
        /// current activity is pointed at the camp's usage slots. The camp then leaves at once,
        /// with no packing step.
        /// </summary>
        public void StartExpedition(PCCitizenWorkforce workforceToTransfer)
        {
            IsInExpeditionPreparationPhase = false;
            workforceToTransfer.TransferWorkforce(Workforce);
            
            foreach (PCCitizen workingCitizen in Workforce.WorkingCitizens)
            {
                workingCitizen.NeedManager.CurrentExecutionCommand.OverrideUsageSlots(Workforce.GetUsageSlots());
            }

            MoveToDestination();

            ScheduleManager.EventPhase -= ExecuteDailyActivities;
            ScheduleManager.EventPhase += ExecuteDailyActivities;
        }

        /// <summary>
        /// Any construction kept from a stop is canceled, then Move(null) unpacks the camp at its
        /// current tile without setting a new construction target.
        /// </summary>
        private void OnReturnToExpeditionSourceRequested()
        {
            if (FinalConstructionCommand)
            {
                FinalConstructionCommand.RequestCancel();
            }

            Move(null);
        }

        /// <summary>
        /// When notifySlot is true, the request goes through the slot, whose EventReturnRequested
        /// is wired to OnReturnToExpeditionSourceRequested. When it is false, the return is handled
        /// here directly, even without a slot.
        /// </summary>
        public void RequestReturnToExpedition(bool notifySlot = true)
        {
            if (!notifySlot)
            {
                OnReturnToExpeditionSourceRequested();
                return;
            }

            if (RelatedExpeditionSlot)
            {
                RelatedExpeditionSlot.RequestExpeditionReturn();
            }
        }

        /// <summary>
        /// This is the single entry for every leg of the trip. A camp that is already building or
        /// returning is unpacked where it stands and moved again. A camp that is not yet in motion
        /// first waits for packing to finish.
        /// </summary>
        public void Move(PCStructureContent destinationStructureContent)
        {
            EventExecutingMove?.Invoke();

            bool startedUnpacking = false;
            
            // A destination given while a return is requested means the return is being
            // interrupted by a stop.
            bool wasStopped = IsExpeditionReturnRequested && destinationStructureContent;
            
            // Cancels the current leg and places a new logistic point at the last entered tile.
            // The next leg starts from there instead of from the old target.
            if (ConstructionCommand || wasStopped)
            {
                if (wasStopped && !IsDuringStop)
                {
                    RelatedExpeditionSlot.CancelExpeditionReturn();
                }
                // This undoes the resource limit increase made in MoveToDestination, but only
                // while the path is still running, because OnCampReachedDestination already
                // decreases it on arrival.
                if (PositionManager.PositionChangeCommand.IsRunning)
                {
                    ResourceManager.DecreaseResourcesLimit(Building.GetFunction().RelatedBuildingMode.Asset.Data.StorageTier);
                }
                CancelMoving();
                startedUnpacking = true;
                
                PCLogisticPoint intermediateLogisticPoint = GenericFactory.Create<PCLogisticPoint>(PositionManager);
                intermediateLogisticPoint.Initialize(PositionManager.LastEnteredTile.GetLogisticPosition());
                PositionManager.SetNewPosition(intermediateLogisticPoint);
            }

            if (destinationStructureContent)
            {
                SetConstructionCommand(destinationStructureContent);
            }

            // During preparation, only the target is recorded. A slot that was canceled during
            // setup also drops the construction that was just set.
            if (IsInExpeditionPreparationPhase)
            {
                if (RelatedExpeditionSlot != null && RelatedExpeditionSlot.CanceledOnSetup)
                {
                    CancelMoving();
                }
                return;
            }

            if (startedUnpacking)
            {
                MoveToDestination();
                return;
            }
            
            // This is the first leg from a building. The camp departs only after the
            // deconstruction has finished and cleared its workers. LockWorkers starts the
            // deconstruction once the whole crew is present.
            DeconstructionCommand.EventConstructionFinishedAndClearedWorkers += MoveToDestination;
            DeconstructionCommand.EventConstructionFinishedAndClearedWorkers += InvokeTelemetryEvent;
            LockWorkers(Workforce);
        }

        /// <summary>
        /// Precondition: the destination must be a PCConstructionProductionCycleCommand, because
        /// the cast result is dereferenced at once.
        /// </summary>
        private void SetConstructionCommand(PCStructureContent destinationStructureContent)
        {
            ConstructionCommand = destinationStructureContent as PCConstructionProductionCycleCommand;
            ConstructionCommand.EventConstructionFinishedAndClearedWorkers -= OnConstructionFinished;
            ConstructionCommand.EventConstructionFinishedAndClearedWorkers += OnConstructionFinished;
        }

        /// <summary>
        /// Gives the first N working citizens an executor on the receiver, where N is the smaller
        /// of ConstructionSlots and the crew size. Example: with 3 slots and 5 workers, citizens 0
        /// to 2 get executors. A busy executor that belongs to the same citizen is reused instead
        /// of being created again.
        /// </summary>
        private void PrepareConstructionExecutors(List<PCLogisticRequestExecutor> busyExecutors = null)
        {
            InitializeRequestReceiver();

            int workerIterationCount = Mathf.Min(ConstructionSlots, Workforce.WorkingCitizens.Count);

            for (int i = 0; i < workerIterationCount; i++)
            {
                var The_Executor = (busyExecutors == null ? null : busyExecutors.FirstOrDefault(e => e.Citizen == Workforce.WorkingCitizens[i]));
                bool isBusyFound = The_Executor != null;

                if (!isBusyFound)
                {
                    The_Executor = GenericFactory.Create<PCLogisticRequestExecutor>(this);
                    The_Executor.Initialize(LogisticRequestReceiver, Workforce.WorkingCitizens[i]);
                }

                LogisticRequestReceiver.AddExecutor(The_Executor, true, isBusyFound);
            }
        }

        /// <summary>
        /// Puts every current executor into the command's waiting queue, so each of them is offered
        /// work as soon as the command runs.
        /// </summary>
        private void SetWaitingExecutorsQueue(PCLogisitcRequestWaitingExecutorsQueue queue)
        {
            foreach (PCLogisticRequestExecutor executor in LogisticRequestReceiver.GetExecutors())
            {
                queue.TryToAddExecutorReadyToWork(executor, 0);
            }
        }

        /// <summary>
        /// This handler resubscribes itself. It locks the activities of the current active users,
        /// and when working count equals total count it starts the deconstruction. Otherwise it
        /// waits for the next workforce change. Example: with 4 of 5 working, it waits; with 5 of
        /// 5, it starts.
        /// </summary>
        private void LockWorkers(PCCitizenWorkforce workforce)
        {
            workforce.EventWorkforceValueChanged -= LockWorkers;

            foreach (PCCitizen workingCitizen in workforce.GetUsageSlots().ActiveUsers)
            {
                workingCitizen.NeedManager.LockCurrentActivity();
            }

            if (workforce.GetWorkingWorkforceCount() == workforce.GetTotalWorkforceCount())
            {
                StartDeconstruction();
                return;
            }

            // If you do not have sufficient number of workers, wait till there will be
            workforce.EventWorkforceValueChanged += LockWorkers;
        }

        /// <summary>
        /// Iterates over a copy of the list. It unlocks only the citizens whose current activity
        /// still uses this camp's usage slots; other locks are left in place.
        /// </summary>
        private void UnlockWorkers(PCCitizenWorkforce workforce)
        {
            foreach (PCCitizen workingCitizen in new List<PCCitizen>(workforce.WorkingCitizens))
            {
                if (workingCitizen.NeedManager.CurrentExecutionCommand.RelatedUsageSlots == Workforce.GetUsageSlots())
                {
                    workingCitizen.NeedManager.UnlockCurrentActivity();
                }
            }
        }

        /// <summary>
        /// Returns true if the building being packed has a stock module with any supply or heap
        /// request in a state other than Completed. Anything that is not a stocked building returns
        /// false.
        /// </summary>
        private bool HasAnyStockRequestsInExecution()
        {
            IDeconstructableInstance structureInstance = DeconstructionCommand.GetInstanceToDeconstruct();
            if (structureInstance is PCBuildingInstance structureBuildingInstance)
            {
                if (structureBuildingInstance.ActiveFunction is IPCBuildingFunctionModuleStockProvider stockedFunction)
                {
                    bool candidateExist = stockedFunction.StockModule.SupplyManager.RequestProvider.Requests.Any(r => r.State != ELogisticRequestState.Completed);
                    
                    return candidateExist || stockedFunction.StockModule.HeapManager.GetProvider().Requests.Any(r => r.State != ELogisticRequestState.Completed);
                }
            }

            return false;
        }

        /// <summary>
        /// Runs each time a watched stock request completes. Packing is retried only after the last
        /// pending request is done.
        /// </summary>
        private void OnSupplyRequestCompleted(PCLogisticRequest request)
        {
            if (HasAnyStockRequestsInExecution())
            {
                return;
            }
            StartDeconstruction();
        }

        /// <summary>
        /// Returns false, and watches every supply and heap request, while stock requests are still
        /// pending. Once none are pending, each positive supply is moved into the local stock.
        /// Example: a supply of 40 adds 40 to the local stock and subtracts 40 from the supply.
        /// Non-stocked targets return true at once.
        /// </summary>
        private bool CheckForStockProviderRequests()
        {
            IDeconstructableInstance structureInstance = DeconstructionCommand.GetInstanceToDeconstruct();
            if (structureInstance is not PCBuildingInstance structureBuildingInstance)
            {
                return true;
            }
            
            if (structureBuildingInstance.ActiveFunction is not IPCBuildingFunctionModuleStockProvider stockedFunction)
            {
                return true;
            }
            
            if (HasAnyStockRequestsInExecution())
            {             
                foreach (PCLogisticRequest supplyRequest in stockedFunction.StockModule.SupplyManager.RequestProvider.Requests)
                {
                    supplyRequest.EventRequestCompleted -= OnSupplyRequestCompleted;
                    supplyRequest.EventRequestCompleted += OnSupplyRequestCompleted;
                }

                foreach (PCLogisticRequest heapRequest in stockedFunction.StockModule.HeapManager.GetProvider().Requests)
                {
                    heapRequest.EventRequestCompleted -= OnSupplyRequestCompleted;
                    heapRequest.EventRequestCompleted += OnSupplyRequestCompleted;
                }
                
                return false;
            }

            foreach (PCResourceSupply supply in stockedFunction.StockModule.SupplyManager.Supplies)
            {
                if (supply.SupplyAmount > 0)
                {
                    _LocalStock.AddResource(supply.Resource, supply.SupplyAmount, 1);
                    supply.SubResource(supply.SupplyAmount);
                }
            }
            // The number of day rations depends on the local stock, so it is recalculated after
            // the supplies are taken in.
            RefreshDayRations();

            return true;
        }

        private void RefreshDayRations()
        {
            DayRations = _LocalStock.CalculateDayRations();
        }

        /// <summary>
        /// Packing runs only after pending stock requests are settled. Then executors are built,
        /// queued and run. The crew is handed over through the first citizen's cluster manager with
        /// a null target. An empty crew cancels toward derelict unless the destination is an
        /// encampment.
        /// </summary>
        private void StartDeconstruction()
        {
            if (false == CheckForStockProviderRequests())
            {
                return;
            }
            
            ScheduleManager.EventPhase -= ExecuteDailyActivities;
            ScheduleManager.EventPhase += ExecuteDailyActivities;

            PrepareConstructionExecutors();
            SetWaitingExecutorsQueue(DeconstructionCommand.WaitingExecutorsQueue);
            DeconstructionCommand.Run();

            PCCitizen firstStayingCitizen = Workforce.WorkingCitizens.FirstOrDefault();
            if (firstStayingCitizen && firstStayingCitizen.ClusterCitizenManager)
            {
                firstStayingCitizen.ClusterCitizenManager.TransferCitizens(null, Workforce.WorkingCitizens, false, false);
                return;
            }

            if (!firstStayingCitizen && !IsEncampment)
            {
                CancelDeconstructionAndChangeToDerelict();
            }
        }

        /// <summary>
        /// Starts the travel leg. Worker removals are no longer watched, and the packing executors
        /// are removed. The order's completion callback is OnCampReachedDestination. A stop is
        /// tried right after departure.
        /// </summary>
        private void MoveToDestination()
        {
            // The resource limit is raised by the building's storage tier for the length of the
            // trip. Arrival, or an interrupted leg in Move, lowers it again.
            ResourceManager.IncreaseResourcesLimit(Building.GetFunction().RelatedBuildingMode.Asset.Data.StorageTier);

            Workforce.EventCitizenRemoved -= OnCitizenRemoved;

            ClearExecutors(out List<PCLogisticRequestExecutor> busyExecutors);

            // Precondition: either a construction command or an expedition slot must exist. With
            // no construction, the camp heads to the slot's logistic point.
            PCLogisticPoint targetLogisticPoint = ConstructionCommand ? ConstructionCommand.LogisticPoint : RelatedExpeditionSlot.LogisticPoint;

            PCMovingBuildingPositionChangeOrder order = GenericFactory.Create<PCMovingBuildingPositionChangeOrder>(BuildingManager.GetState());
            order.Initialize(PositionManager, targetLogisticPoint, null, null, OnCampReachedDestination);
            
            AddOrderInvokedByMoveToDestination(order);
            
            order.Execute();

            PositionManager.PositionChangeCommand.Delay = 2f;
            TryToStop();
        }

        /// <summary>
        /// The order removes itself from the list through EventDestroyed, so the list only holds
        /// orders that still exist.
        /// </summary>
        private void AddOrderInvokedByMoveToDestination(PCAbstractPositionChangeOrder order)
        {
            OrdersInvokedByMoveToDestination.Add(order);
            order.EventDestroyed += RemoveOrderInvokedByMoveToDestination;
        }

        private void RemoveOrderInvokedByMoveToDestination(PCAbstractPositionChangeOrder order)
        {
            OrdersInvokedByMoveToDestination.Remove(order);
        }

        /// <summary>
        /// Detaches OnCampReachedDestination and the removal handler from every tracked order that
        /// is still alive, then empties the list. An empty or null list does nothing.
        /// </summary>
        private void UnbindFromOrdersInvokedByRun()
        {
            if (OrdersInvokedByMoveToDestination.IsNullOrEmpty())
            {
                return;
            }
            
            foreach (PCAbstractPositionChangeOrder order in OrdersInvokedByMoveToDestination)
            {
                if (order)
                {
                    order.EventCompleted -= OnCampReachedDestination;
                    order.EventDestroyed -= RemoveOrderInvokedByMoveToDestination;
                }
            }
            OrdersInvokedByMoveToDestination.Clear();
        }

        /// <summary>
        /// Runs when the camp arrives. Calls on a destroyed or disposed instance are logged and
        /// ignored. All crew members are placed on the destination logistic point, while travelers
        /// only get their last world position updated. The receiver is then switched to that point.
        /// </summary>
        private void OnCampReachedDestination(PCAbstractPositionChangeOrder order)
        {
            if (!this || WasDisposed)
            {
                Debug.LogError("OnCampReachedDestination invoked on destroyed " + this);
                return;
            }

            ResourceManager.DecreaseResourcesLimit(Building.GetFunction().RelatedBuildingMode.Asset.Data.StorageTier);
            
            Vector3 pos = order.LogisticPointDestination.Tile.CenterPosition;

            foreach (PCCitizen workingCitizen in Workforce.WorkingCitizens)
            {
                workingCitizen.PositionManager.SetNewPosition(order.LogisticPointDestination);
                workingCitizen.LastWorldPosition = pos;
            }

            if (Travelers != null)
            {
                foreach (PCCitizen traveler in Travelers)
                {
                    traveler.LastWorldPosition = pos;
                }
            }

            LogisticRequestReceiver.ChangeLogisticPoint(order.LogisticPointDestination);

            // A requested return ends at the expedition slot only when the camp is not stopped. A
            // stop builds its intermediate structure even while a return is pending.
            if (IsExpeditionReturnRequested && false == IsDuringStop)
            {
                OnReturnedToExpeditionSource();
            }
            else
            {
                OnConstructionCommandReached();
            }
            return;

            // The crew joins the slot's primary workforce and gets scavenger statuses and need
            // values. The slot then unpacks the expedition and the camp is disposed.
            void OnReturnedToExpeditionSource()
            {
                ReleaseWorkers(RelatedExpeditionSlot.GetPrimaryWorkforce());

                foreach (PCCitizen workingCitizen in RelatedExpeditionSlot.GetPrimaryWorkforce().WorkingCitizens)
                {
                    workingCitizen.StatusManager.ActivateScavengerStatuses();
                    workingCitizen.NeedManager.ActivateScavengerNeedsValues();
                }

                RelatedExpeditionSlot.UnpackReturnedExpedition();

                Dispose();
            }

            // The receiver constraints are widened back to builders and scavengers, after
            // SetDeconstructionCommand narrowed them to builders only. New executors are made for
            // the arrival point, and OnConstructionRun destroys the receiver once the construction
            // runs.
            void OnConstructionCommandReached()
            {
                LogisticRequestReceiver.SetConstrains(ERequestConstrain.Builder | ERequestConstrain.Scavenger);

                PrepareConstructionExecutors();
                SetWaitingExecutorsQueue(ConstructionCommand.WaitingExecutorsQueue);

                ConstructionCommand.EventConstructionRunned -= OnConstructionRun;
                ConstructionCommand.EventConstructionRunned += OnConstructionRun;
                ConstructionCommand.Run();
            }
        }

        private void OnConstructionRun(IPCConstructionRequestsProvider constructionRequestsProvider)
        {
            ClearRequestReceiver();
        }

        /// <summary>
        /// busyExecutors collects the executors that are not free before all executors are removed.
        /// The list is copied first because removal changes the receiver's set. An executor whose
        /// citizen is dead is removed with the flag set to true.
        /// </summary>
        private void ClearExecutors(out List<PCLogisticRequestExecutor> busyExecutors)
        {
            busyExecutors = null;

            if (LogisticRequestReceiver == null)
            {
                return;
            }

            List<PCLogisticRequestExecutor> receiverExecutors = LogisticRequestReceiver.GetExecutors().ToList();
            busyExecutors = receiverExecutors.Where(e => false == LogisticRequestReceiver.IsExecutorFree(e)).ToList();

            foreach (PCLogisticRequestExecutor execturor in receiverExecutors)
            {
                LogisticRequestReceiver.RemoveExecutor(execturor, false == execturor.Citizen.IsAlive());
            }
        }

        /// <summary>
        /// The executors are copied into ConstructionExecutors before the receiver is destroyed, so
        /// OnConstructionFinished can still dispose them.
        /// </summary>
        private void ClearRequestReceiver()
        {
            if (LogisticRequestReceiver == null)
            {
                return;
            }

            ConstructionExecutors = new HashSet<PCLogisticRequestExecutor>(LogisticRequestReceiver.GetExecutors());

            DestroyImmediate(LogisticRequestReceiver);
            LogisticRequestReceiver = null;
        }

        /// <summary>
        /// Only buildings with a stock module take the carried stock. The local stock is cleared
        /// after the transfer, so the same resources cannot be handed over twice.
        /// </summary>
        private void TransferFromLocalStockToSupplies(PCBuildingInstance buildingInstance)
        {
            if (buildingInstance.ActiveFunction is not IPCBuildingFunctionModuleStockProvider buildingFunction)
            {
                return;
            }

            buildingFunction.StockModule.TransferResourcesToSupplies(_LocalStock);
            _LocalStock.ClearSet();
        }

        /// <summary>
        /// The list is copied before RemoveAllTravelers clears it and raises the removal events.
        /// The holder then receives the same citizens.
        /// </summary>
        private void TransferTravelers(PCBuildingInstance buildingInstance)
        {
            if (Travelers.IsNullOrEmpty() || buildingInstance.ActiveFunction is not IPCBuildingFunctionModuleTravelersHolderProvider holderProvider)
            {
                return;
            }

            List<PCCitizen> breakingCitizens = Travelers.ToList();
            RemoveAllTravelers();
            holderProvider.TravelersHolderModule.AddTravelers(breakingCitizens);
        }


        /// <summary>
        /// Adds every worker, and every traveler if the list exists, to the holder's citizens
        /// module.
        /// </summary>
        private void AccommodateToCitizenHolder(IPCBuildingFunctionModuleCitizensHolderProvider citizenHolder)
        {
            foreach (PCCitizen worker in Workforce.WorkingCitizens)
            {
                citizenHolder.CitizensHolderModule.AddCitizen(worker);
            }

            if (Travelers == null)
            {
                return;
            }
            foreach (PCCitizen traveler in Travelers)
            {
                citizenHolder.CitizensHolderModule.AddCitizen(traveler);
            }
        }

        

        /// <summary>
        /// Finishes a construction leg. Skips if the built content is not a building. Otherwise it
        /// configures a scavenger camp, disposes the construction executors and hands over stock,
        /// travelers and crew. The camp is disposed unless a stop still has a final target or a
        /// return is requested.
        /// </summary>
        private void OnConstructionFinished(PCConstructionProductionCycleCommand a)
        {
            PCBuildingInstance newBuildingInstance = ConstructionCommand.GetStructureInstance().GetStructureContent() as PCBuildingInstance;

            if (newBuildingInstance == null)
            {
                return;
            }

            if (newBuildingInstance.ActiveFunction is PCBuildingFunctionScavengerCamp)
            {
                PCBuildingFunctionScavengerCamp campFunctionToConfigure = (PCBuildingFunctionScavengerCamp)newBuildingInstance.ActiveFunction;
                campFunctionToConfigure.RelatedExpeditionSlot = RelatedExpeditionSlot;
                AccommodateToCitizenHolder(campFunctionToConfigure);
            }

            if (ConstructionExecutors != null)
            {
                foreach (PCLogisticRequestExecutor executor in ConstructionExecutors)
                {
                    executor.Dispose(false == executor.Citizen.IsAlive());
                }
                ConstructionExecutors = null;
            }

            TransferFromLocalStockToSupplies(newBuildingInstance);
            TransferTravelers(newBuildingInstance);
            // The crew size must be checked because All returns true on an empty list. Example: 3
            // workers all flagged ShouldBeKilled gives true, while 0 workers gives false.
            ShouldChangeToDerelict = Workforce.WorkingCitizens.Count > 0 && Workforce.WorkingCitizens.All(worker => worker.ShouldBeKilled);

            ReleaseWorkers(newBuildingInstance.GetPrimaryWorkforce());
            // The notification object is always created, but it is only sent when the building
            // asset asks to be told about finished constructions.
            Notifications.PCNotificationLog notificationLog = NotificationManager.CreateNotificationObject<Notifications.PCNotificationLog>(LocalizationStaticKeys.NOTIFICATIONS_ScavengerCampArrived_Notification, Defaults.CommonVisualDefinition.CriticalWarningIcon, Notifications.ENotificationType.CampArrived)
                                                                   .AsLow().Stack(out Notifications.PCNotificationStackableEntity stackEntity)
                                                                   .SetSource(newBuildingInstance.GetStructureInstance(), stackEntity);

            if (Building.Asset.NotifyAboutConstructionFinished)
            {
                NotificationManager.SendLog(notificationLog);
            }
            
            ConstructionCommand = null;

            ScheduleManager.EventPhase -= ExecuteDailyActivities;

            // A stop that still has a destination, or a return that is still requested, keeps the
            // camp alive. Pausing the new building disposes it, and otherwise the trip continues.
            if (FinalConstructionCommand == null && false == IsExpeditionReturnRequested)
            {
                Dispose();
                return;
            }

            newBuildingInstance.EventPaused += Dispose;

            TryToContinueMovement();
        }

        /// <summary>
        /// Moves the crew into the target workforce and releases their locked activities. If anyone
        /// stays, the whole crew is registered in the cluster of the building behind the target
        /// workforce's logistic point.
        /// </summary>
        private void ReleaseWorkers(PCCitizenWorkforce targetWorkforce)
        {
            Workforce.TransferWorkforce(targetWorkforce);

            UnlockWorkers(targetWorkforce);

            // stays probably intended to do some job, so register it to cluster
            PCCitizen firstStayingCitizen = targetWorkforce.WorkingCitizens.FirstOrDefault();
            if (firstStayingCitizen && targetWorkforce.GetWorkforceProvider().LogisticPoint.StructureInstance.ProvideBuildingInstance.ClusterInfo.Cluster != null)
            {
                targetWorkforce.GetWorkforceProvider().LogisticPoint.StructureInstance.ProvideBuildingInstance.ClusterInfo.Cluster.ClusterCitizenManager.AddCitizens(targetWorkforce.WorkingCitizens, "Move");
            }
        }

        /// <summary>
        /// These overloads match the signatures of EventPhase and EventEnteredNewTile, so TryToStop
        /// can be subscribed to both events.
        /// </summary>
        private void TryToStop(string phase)
        {
            TryToStop();
        }
        
        private void TryToStop(PCTerrainGridTile tile)
        {
            TryToStop();
        }

        /// <summary>
        /// Only camps that allow stops try to stop. Both subscriptions are dropped first so only
        /// one remains. During "Phase_Work" the camp waits for the next phase change. Otherwise it
        /// tries to stop, and if that fails it tries again on each newly entered tile.
        /// </summary>
        private void TryToStop()
        {
            if (!AllowStops)
            {
                return;
            }

            ScheduleManager.EventPhase -= TryToStop;
            PositionManager.PositionChangeCommand.EventEnteredNewTile -= TryToStop;

            if (ScheduleManager.Phase == "Phase_Work")
            {
                ScheduleManager.EventPhase += TryToStop;
                return;
            }

            if (false == MakeStop())
            {
                PositionManager.PositionChangeCommand.EventEnteredNewTile += TryToStop;
            }
        }

        /// <summary>
        /// Fails when the camp is not moving, or when the building does not fit at the last entered
        /// tile. On success, the construction is kept as final and a structure is created on that
        /// tile. Move then unpacks into it.
        /// </summary>
        private bool MakeStop()
        {
            bool continueMoving = false == PositionManager.PositionChangeCommand.IsRunning || false == PCTerrainGridController.Instance.IsAvailableAreaForNewObject(Building, PositionManager.LastEnteredTile.CenterPosition);
            if (continueMoving)
            {
                return false;
            }

            IsDuringStop = true;

            FinalConstructionCommand = ConstructionCommand;
            // While the kept construction is running, the visual position jumps to that
            // construction's tile centre.
            if (FinalConstructionCommand && FinalConstructionCommand.IsRunning())
            {
                VisualPosition = FinalConstructionCommand.LogisticPoint.Tile.CenterPosition;
            }
            Move(WorldObjectController.CreateNewStructureAtTile(Building, PositionManager.LastEnteredTile, 0, 0, 0, false, null, false, null, false, false, false, this));

            return true;
        }

        private void TryToContinueMovement(string phase)
        {
            TryToContinueMovement();
        }

        /// <summary>
        /// Resumes only during "Phase_Work", and only if a structure stands on the last logistic
        /// tile. The crew is taken back, the stopped building is packed again, and Move heads for
        /// the kept final target. Otherwise it checks again on every phase change.
        /// </summary>
        private void TryToContinueMovement()
        {
            if (ScheduleManager.Phase == "Phase_Work" && PositionManager.LastLogisticPointTile.TryGetStructure(out var structure))
            {
                ScheduleManager.EventPhase -= TryToContinueMovement;
                IsDuringStop = false;

                PCBuildingInstance buildingInstance = structure.GetStructureContent() as PCBuildingInstance;

                buildingInstance.GetPrimaryWorkforce().TransferWorkforce(Workforce);
                
                SetDeconstructionCommand(buildingInstance);
                Move(FinalConstructionCommand);

                FinalConstructionCommand = null;
                return;
            }

            ScheduleManager.EventPhase -= TryToContinueMovement;
            ScheduleManager.EventPhase += TryToContinueMovement;
        }
        
        /// <summary>
        /// Runs during packing when a worker leaves. The queue and executors are reset. If the
        /// deconstruction is not finished, executors are rebuilt while the crew meets the move
        /// minimum, and otherwise the packing is canceled toward derelict. Example: with a minimum
        /// of 2, a crew that drops to 1 is canceled.
        /// </summary>
        private void OnCitizenRemoved(PCCitizenWorkforce workforce, PCCitizen citizen)
        {
            if (IsDeconstructionCancelRequested)
            {
                return;
            }
            
            DeconstructionCommand.WaitingExecutorsQueue.ClearQueue();
            ClearExecutors(out List<PCLogisticRequestExecutor> busyExecutors);
            
            if (DeconstructionCommand.IsDeconstructionFinished())
            {
                return;
            }
            
            if (Workforce.WorkingCitizens.Count >= Building.Asset.Data.MinimumWorforceToMove)
            {
                PrepareConstructionExecutors(busyExecutors);
                SetWaitingExecutorsQueue(DeconstructionCommand.WaitingExecutorsQueue);
            }
            else
            {
                CancelDeconstructionAndChangeToDerelict();
            }
        }

        /// <summary>
        /// The derelict flag is set before the cancel, so handlers triggered by the cancel already
        /// see it.
        /// </summary>
        private void CancelDeconstructionAndChangeToDerelict()
        {
            ShouldChangeToDerelict = true;
            DeconstructionCommand.Cancel();
        }

        /// <summary>
        /// WasDisposed is set before DestroyImmediate, so callbacks that fire during destruction
        /// can see that the instance is gone.
        /// </summary>
        private void Dispose()
        {
            WasDisposed = true;
            DestroyImmediate(this);
        }

        /// <summary>
        /// The cleanup runs only when the game controller allows OnDestroy work for this object. It
        /// removes the subscriptions made by travelers, the schedule, the paused building, the
        /// slot, the stock requests and the orders, and it cancels any construction kept from a
        /// stop. base.OnDestroy always runs.
        /// </summary>
        public override void OnDestroy()
        {
            WasDisposed = true;

            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                if (Travelers != null)
                {
                    foreach (PCCitizen traveler in Travelers)
                    {
                        traveler.EventDeath -= RemoveTraveler;
                    }
                }
                EventMovingBuildingDisposed?.Invoke();

                if (BuildingManager)
                {
                    PCBuildingManagerState buildingManagerState = BuildingManager.GetState();
                    if (buildingManagerState && buildingManagerState.CreatedStructures)
                    {
                        buildingManagerState.CreatedStructures.RemoveMovingBuilding(this);
                    }
                }

                ScheduleManager.EventPhase -= TryToContinueMovement;
                ScheduleManager.EventPhase -= TryToStop;
                ScheduleManager.EventPhase -= ExecuteDailyActivities;

                

                // This removes the EventPaused hook that OnConstructionFinished put on the
                // building standing on the last tile.
                if (PositionManager.LastLogisticPointTile.TryGetStructure(out PCStructureInstance structure))
                {
                    if (structure.GetStructureContent() is PCBuildingInstance buildingInstace)
                    {
                        buildingInstace.EventPaused -= Dispose;
                    }
                }

                if (RelatedExpeditionSlot)
                {
                    RelatedExpeditionSlot.EventReturnRequested -= OnReturnToExpeditionSourceRequested;
                    RelatedExpeditionSlot.UnregisterExpeditionBuildingMovingInstance(this);
                }

                if (FinalConstructionCommand)
                {
                    FinalConstructionCommand.RequestCancel();
                }

                if (DeconstructionCommand != null)
                {
                    IDeconstructableInstance structureInstance = DeconstructionCommand.GetInstanceToDeconstruct();
                    if (structureInstance is PCBuildingInstance structureBuildingInstance)
                    {
                        if (structureBuildingInstance.ActiveFunction is IPCBuildingFunctionModuleStockProvider stockedFunction)
                        {
                            foreach (PCLogisticRequest supplyRequest in stockedFunction.StockModule.SupplyManager.RequestProvider.Requests)
                            {
                                supplyRequest.EventRequestCompleted -= OnSupplyRequestCompleted;
                            }

                            foreach (PCLogisticRequest heapRequest in stockedFunction.StockModule.HeapManager.GetProvider().Requests)
                            {
                                heapRequest.EventRequestCompleted -= OnSupplyRequestCompleted;
                            }
                        }
                    }
                }
                
                UnbindFromOrders();
            }

            base.OnDestroy();
        }

        private void UnbindFromOrders()
        {
            UnbindFromOrdersInvokedByRun();
        }

        /// <summary>
        /// A new target is only requested while the camp is moving or still preparing. Otherwise
        /// the call does nothing.
        /// </summary>
        public void SetNewTarget()
        {
            if (IsMoving())
            {
                PCTerrainGridController.Instance.RequestBuildingMove(this);
            }

        }

        public void CancelSettingNewTarget()
        {
            EventSettingNewTargetCanceled?.Invoke();
        }

        public bool IsMoving()
        {
            // The preparation phase counts as moving, so targets can be changed before the
            // expedition leaves.
            return PositionManager.PositionChangeCommand.IsRunning || IsInExpeditionPreparationPhase;
        }

        // Local Stock section
        public void AddToLocalStock(PCResource resource, int value)
        {
            // When the destination is an encampment, the amount goes straight into the resource
            // itself, tagged as Scavenge with the building id. Otherwise it is carried in the
            // local stock.
            if (IsEncampment)
            {
                resource.ChangeResourceValue(value, new(EResourceChangeSourceType.Scavenge.ToString(), Building.GetId()));
            }
            else
            {
                _LocalStock.AddResource(resource, value, 1);
            }

            // For a human resource, the given amount creates that many tribe citizens, who become
            // travelers. Example: a value of 3 adds 3 citizens.
            if (ResourceManager.IsHumanResource(resource, out PCCitizenTribe humanSource))
            {
                AddTravelers(humanSource.TribeCitizensManager.AddCitizens(value).ToList());
            }

            RefreshDayRations();
        }
        
        public IReadOnlyDictionary<PCResource, int> LocalStock { get => _LocalStock.ValueByResource; }

        /// <summary>
        /// Unsubscribes from each traveler's death event before emptying the list. No removal
        /// events are raised.
        /// </summary>
        private void ClearTravelers()
        {
            foreach (PCCitizen citizen in _Travelers)
            {
                citizen.EventDeath -= RemoveTraveler;
            }
            _Travelers.Clear();
        }

        /// <summary>
        /// If any current traveler is missing from the new list, the whole list is cleared. The new
        /// citizens are then added, and duplicates are skipped by AddTraveler.
        /// </summary>
        private void SetTravelers(List<PCCitizen> citizens)
        {
            foreach (PCCitizen traveller in _Travelers.ToList())
            {
                if (false == citizens.Contains(traveller))
                {
                    ClearTravelers();
                }
            }
            AddTravelers(citizens);
        }

        public void AddTravelers(List<PCCitizen> citizens)
        {
            foreach (PCCitizen citizen in citizens)
            {
                AddTraveler(citizen);
            }
        }

        /// <summary>
        /// A citizen already in the list is ignored. The death subscription is reset first, so it
        /// exists only once.
        /// </summary>
        private void AddTraveler(PCCitizen citizen)
        {
            if (_Travelers.Contains(citizen))
            {
                return;
            }

            citizen.EventDeath -= RemoveTraveler;
            citizen.EventDeath += RemoveTraveler;

            _Travelers.Add(citizen);
            EventCitizenAdded?.Invoke(this, citizen);
        }

        /// <summary>
        /// Runs on a traveler's death. Citizens that are not listed are ignored.
        /// </summary>
        private void RemoveTraveler(PCCitizen citizen)
        {
            if (false == _Travelers.Contains(citizen))
            {
                return;
            }

            citizen.EventDeath -= RemoveTraveler;
            _Travelers.Remove(citizen);

            EventCitizenRemoved?.Invoke(this, citizen);
        }

        public IReadOnlyList<PCCitizen> Travelers { get => _Travelers; }
        
        /// <summary>
        /// The list is copied before clearing, so each former traveler still gets an
        /// EventCitizenRemoved call.
        /// </summary>
        public void RemoveAllTravelers()
        {
            List<PCCitizen> travelersCandidates = _Travelers.ToList();
            ClearTravelers();
            
            foreach (PCCitizen traveler in travelersCandidates)
            {
                EventCitizenRemoved?.Invoke(this, traveler);
            }
        }

        [field:SerializeField] public PCBuildingFunctionModuleExpeditionHandlerExpeditionSlot RelatedExpeditionSlot { get; private set; }
        [field:SerializeField] public bool IsInExpeditionPreparationPhase { get; private set; }
        [field:SerializeField] public int DayRations { get; private set; }
        /// <summary>
        /// As a citizens holder, the camp exposes only its travelers; the workforce is not
        /// included.
        /// </summary>
        public IReadOnlyList<PCCitizen> Citizens { get => _Travelers; }

        public bool IsExpeditionReturnRequested { get => RelatedExpeditionSlot != null && RelatedExpeditionSlot.ReturnRequested; }
        [field: SerializeField] public event System.Action<ICitizensHolder, PCCitizen> EventCitizenAdded;
        [field: SerializeField] public event System.Action<ICitizensHolder, PCCitizen> EventCitizenRemoved;
        /// <summary>
        /// This is set when packing is canceled toward derelict, or when a finished construction's
        /// crew is entirely flagged ShouldBeKilled.
        /// </summary>
        [field: SerializeField] public bool ShouldChangeToDerelict { get; private set; }
        [field:SerializeField] public bool WasDisposed { get; private set; }

        /// <summary>
        /// True only when there is a construction with deposits to clear and one of those groups
        /// selects the deposit's building instance.
        /// </summary>
        public bool ContainsConstructionDeposit(PCResourceDepositInstance depositInstance)
        {
            return ConstructionCommand != null && ConstructionCommand.DepositsToClear != null && ConstructionCommand.DepositsToClear.Any(g => g.SelectedBuildings.Contains(depositInstance.GetBuildingInstance()));
        }

        /// <summary>
        /// Nothing is sent until the telemetry host is initialized. WithConstruction is true when
        /// any resource key in the local stock has the Construction type.
        /// </summary>
        public void Telemetry_ExpeditionActionEvent(string actionName)
        {
            if (TelemetryManager.HostIsInitialized == false)
            {
                return;
            }

            var telemetryData = new
            {
                GameplayTime = TelemetryManager.Telemetry_Daytime,
                GameplayTick = TimeManager.CurrentTick,
                ActionName = actionName,
                DayRations = DayRations,
                WithConstruction = LocalStock.Keys.Any(r => r.Asset.Data.EResourceType == PCDataGameResourcesTuple.EEResourceType.Construction),
                TerrainName = LogisticPoint.Tile.ParentSection.ThisTerrain.name
            };

            TelemetryManager.TrySetEvent("expedition_action", telemetryData);
        }

        /// <summary>
        /// This is a one-shot listener. It is used to report the start of either a return or a
        /// relocation once the packing is done.
        /// </summary>
        private void InvokeTelemetryEvent()
        {
            DeconstructionCommand.EventConstructionFinishedAndClearedWorkers -= InvokeTelemetryEvent;
            Telemetry_ExpeditionActionEvent(IsExpeditionReturnRequested ? "Return begin" : "Relocation begin");
        }

        /// <summary>
        /// True when the destination archetype has a function whose building mode is an encampment.
        /// With no construction command it is false.
        /// </summary>
        private bool IsEncampment {
            get {
                if (ConstructionCommand != null)
                {
                    return (ConstructionCommand.GetBuildableArchetype() as PCBuilding).Functions.Any(f => f.RelatedBuildingMode.FunctionType == PCDataBuildingsModesTuple.EFunctionType.Encampment);
                }

                return false;
            }
        }

        /// <summary>
        /// Runs only in the "Phase_Leisure" phase. Union merges travelers and workers without
        /// duplicates. Encampments run the activities without a stock, and other camps draw on the
        /// local stock.
        /// </summary>
        private void ExecuteDailyActivities(string phase)
        {
            if (phase != "Phase_Leisure")
            {
                return;
            }

            IEnumerable<PCCitizen> citizens = Travelers == null ? Workforce.WorkingCitizens : Travelers.Union(Workforce.WorkingCitizens);
            if (IsEncampment)
            {
                PCCitizenNeedsDataManager.DirectExecuteActivities(citizens, NeedsDataManager.GetState().ExpeditionDailyActivities);
            }
            else
            {
                PCCitizenNeedsDataManager.DirectExecuteActivities(_LocalStock, citizens, NeedsDataManager.GetState().ExpeditionDailyActivities);
            }
        }
        
        public int GetWorkforceSlots()
        {
            return WorkforceSlotsCount;
        }

        /// <summary>
        /// Example: with 6 slots and 4 workers in total, the camp can still take workers.
        /// </summary>
        public bool CanHaveWorkers { get => Workforce.GetTotalWorkforceCount() < GetWorkforceSlots(); }

        public PCCitizenWorkforce GetPrimaryWorkforce()
        {
            return Workforce;
        }

        /// <summary>
        /// Returns a new single-element array on every call, holding the camp's only workforce.
        /// </summary>
        public IReadOnlyList<PCCitizenWorkforce> GetWorkforces()
        {
            return new PCCitizenWorkforce[] { Workforce };
        }

        public string GetWorkforceProviderName { get => WorkforceName; }

        public PCLogisticPoint LogisticPoint { get => PositionManager.LogisticPoint; }
    }
}
