/*
 * Runs the producing side of a building function: each production cycle plans a yield of products
 * and, when the cycle finishes, moves that yield into the production heaps. Initialize builds the
 * product sets and the production submodule. When the root function is a range client, it also
 * builds a collecting range whose registration events fill DepositsInRange.
 * InitializeProductionLinking stores the submodule, subscribes its cycle start and finish events
 * and sets up the supply controller. CanStartProduction picks a source: the deposit under the
 * building, the deposit in range holding most of a wanted product, or neither.
 * OnStartingProductionCycle fixes CurrentProducedProducts from that source, and
 * OnFinishedProductionCycle stores and reports it. Heap, storage-limit and deposit changes refresh
 * structure states and a stacked range notification; pausing and unpausing add and remove heap
 * capacity, subscriptions and supply control in matching pairs.
 */
using Newtonsoft.Json;
using PC.Citizens;
using PC.Notifications;
using PC.Quests;
using PC.TerrainGrid;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using Sirenix.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zenject;


namespace PC
{
    public class PCBuildingFunctionModuleResourceProduction : PCBuildingFunctionModuleAbstract
                                                            , IPCBuildingFunctionModuleProductionUser
                                                            , IPCBuildingFunctionModuleProductionProvider
    {
        /// <summary>
        /// Services injected by Zenject; they supply heap-capacity multipliers and phase lengths,
        /// new resource sets, resource lookup, structure registration, quest progress and the
        /// game-ready check.
        /// </summary>
        [Inject]
        PCDefaults Defaults;
        [Inject]
        PCResourceSet.Factory ResourceSetFactory;
        [Inject]
        PCResourceManager ResourceManager;
        [Inject]
        PCBuildingManager BuildingManager;
        [Inject]
        PCQuestManager QuestManager;
        [Inject]
        IGameManager GameManager;

        /// <summary>
        /// Assigned only in InitializeProductionLinking, and many members below read it without a
        /// null check, so that method must run before any cycle, pause or state refresh.
        /// </summary>
        [SerializeField]
        PCBuildingFunctionModuleProductionSubmodule Production;

        /// <summary>
        /// Resources a cycle may produce. Initialize copies them from the function's Resources, and
        /// RecalculatePotentialProducts rebuilds them when the mode traits change the products.
        /// </summary>
        [SerializeField]
        PCResourceSet PotentialProducts;
        /// <summary>
        /// The yield of the current cycle. It is cleared and refilled at every cycle start, checked
        /// for heap room by GetAndRefreshResourcesStates, and stored on finish or returned to the
        /// range deposit on pause.
        /// </summary>
        [SerializeField]
        PCResourceSet CurrentProducedProducts;

        [SerializeField]
        PCCitizenWorkforce Workforce;

        /// <summary>
        /// True from the cycle-start callback until the finish callback, or until
        /// OnProductResourcesChangedEvent stops the cycle. The deposit handlers check it so they
        /// don't restart a cycle that is already running.
        /// </summary>
        [SerializeField]
        bool ProductionProcessActive = false;

        [SerializeField]
        PCSupplyStateController SupplyStateController;

        /// <summary>
        /// This building's entry in a stacked range-empty or almost-empty notification task; it is
        /// null when the building has no entry.
        /// </summary>
        [SerializeField]
        PCNotificationStackableEntity EmptyRangeTaskEntity;

        /// <summary>
        /// Cleared by OnEmptyNotificationCooldown, and unregistered and cleared in OnDestroy.
        /// </summary>
        [SerializeField]
        PCTimeTickBasedEvent EmptyNotificationCooldown;

        #region ProductionClient
        public PCBuildingFunctionModuleProductionSubmodule GetProductionSubmodule()
        {
            return Production;
        }

        public PCResourceSet GetPotentialProducts => PotentialProducts;

        /// <summary>
        /// Null when RootFunction fails Unity's truthiness check; otherwise the related building
        /// mode's DefaultResources. The ignoreTraits variants of the daily outcome methods read
        /// this in place of PotentialProducts.
        /// </summary>
        public PCResourceSet GetPotentialDefaultProducts
        {
            get
            {
                if (!RootFunction)
                {
                    return null;
                }

                return RootFunction.Function.RelatedBuildingMode.DefaultResources;
            }
        }

        public PCResourceSet GetCurrentProducedProducts => CurrentProducedProducts;

        /// <summary>
        /// Recomputed on every read. It returns null when the building asset does not require a
        /// deposit, so callers test it with Unity truthiness, and a destroyed deposit counts as
        /// absent too.
        /// </summary>
        public PCResourceDepositInstance ResourceDepositUnderBuilding
        {
            get
            {
                if (!BuildingInstance.Building.Asset.Data.DepositRequired)
                    return null;
                else
                    return RootFunction.BuildingInstance.GetStructureInstance().GetResourceDepositInstance();
            }
        }
        #endregion

        #region CollectingAdditionalLogic
        /// <summary>
        /// Created only for IRangeClient roots; otherwise it stays null, and RefreshLowDepositState
        /// and OnNewStructureInstanceCreated skip their work.
        /// </summary>
        [field: SerializeField]
        public PCBuildingRange CollectingRange { get; private set; }

        /// <summary>
        /// Maps each in-range structure that passed the FunctionDepositList filter to its deposit
        /// instance. It stays null for non-range roots, which makes CanStartProduction return true
        /// without a deposit.
        /// </summary>
        [field: SerializeField]
        public Dictionary<PCStructureInstance, PCResourceDepositInstance> DepositsInRange { get; private set; }

        /// <summary>
        /// Chosen in CanStartProduction, used at cycle start, cleared at cycle finish.
        /// ReturnProductionMaterials gives the planned yield back to it when a running cycle is
        /// paused or destroyed.
        /// </summary>
        [field: SerializeField]
        public PCResourceDepositInstance CurrentRangeResourceProvider { get; private set; }
        #endregion

        public PCBuildingInstance BuildingInstance
        {
            get
            {
                return RootFunction.BuildingInstance;
            }
        }

        public PCCitizenWorkforce GetWorkforce => Workforce;
        #region Initialization

        /// <summary>
        /// The base Initialize call comes first because everything after it reads RootFunction and
        /// BuildingInstance.
        /// </summary>
        public void Initialize(PCBuildingFunctionAbstract rootFunction, PCCitizenWorkforce workforce)
        {
            Initialize(rootFunction);
            // The workforce is stored and parented before the submodule is created, because the
            // submodule receives it.
            Workforce = workforce;
            Workforce.SetParent(this);
            PotentialProducts = ResourceSetFactory.Create(this);
            CurrentProducedProducts = ResourceSetFactory.Create(this);

            // PotentialProducts starts as a copy of the function's Resources; trait-driven changes
            // later go through RecalculatePotentialProducts.
            PotentialProducts.AddFromAnother(rootFunction.Function.Resources);

            // The returned submodule is not kept here. Production is set only when
            // InitializeProductionLinking is given the submodule.
            GenericFactory.Create<PCBuildingFunctionModuleProductionSubmodule>(this).Initialize<PCBuildingFunctionModuleResourceProduction>(RootFunction, this, Workforce, Workforce);

            // Range setup runs only for roots that are IRangeClient; OnDestroy repeats the same
            // type test to undo these subscriptions.
            if (RootFunction is IRangeClient client)
            {
                DepositsInRange = new Dictionary<PCStructureInstance, PCResourceDepositInstance>();
                CollectingRange = GenericFactory.Create<PCBuildingRange>(this);

                // The handlers are attached before CollectingRange.Initialize, so structures the
                // range registers while initializing also reach DepositsInRange.
                CollectingRange.EventRegisteredNewStructureInActiveRange += OnRegisteredNewStructureInCollectingRange;
                CollectingRange.EventUnregisteredStructureInActiveRange += OnUnregisteredStructureFromCollectingRange;

                CollectingRange.Initialize(RootFunction.BuildingInstance,
                    RootFunction.GetRange(),
                    client
                    );
                // Any new structure refreshes the active range, a range change resizes it, and a
                // content change of this building's own structure clears the global stock limit
                // state.
                BuildingManager.GetState().EventNewStructureInstance += OnNewStructureInstanceCreated;
                BuildingInstance.ProductionRangeChanged += OnProductionRangeChanged;
                BuildingInstance.GetStructureInstance().EventNonSerializedContentChanged += StructureInstanceOnContentChangedEvent;
                RevealRangeTerrain();
            }

            // The traits subscription is made only when the building has no ResourceDeposit.
            // OnDestroy checks the same condition before unsubscribing, so both sides stay paired.
            var traits = RootFunction.Function.RelatedBuildingMode.ModeTraitsManager;
            if (!BuildingInstance.Building.ResourceDeposit && traits)
            {
                traits.EventProductsResourcesChanged += OnProductResourcesChangedEvent;
            }
        }

        /// <summary>
        /// Returns early when either content is null. When a Building turns into a build or
        /// deconstruction command, the new content drops GlobalStockResourcesLimit. Every other
        /// non-null change still reaches the final call, whose true argument makes
        /// RefreshGlobalStockLimitState only remove that state on this structure.
        /// </summary>
        private void StructureInstanceOnContentChangedEvent(PCStructureContent prevContent, PCStructureContent currentContent)
        {
            if (prevContent == null || currentContent == null)
            {
                return;
            }
            
            if ((prevContent.GetStructureType() == EStructureType.Building && currentContent.GetStructureType() == EStructureType.BuildingBuildCommand)
                || (prevContent.GetStructureType() == EStructureType.Building && currentContent.GetStructureType() == EStructureType.DeconstructionCommand)
                )
            {
                currentContent.GetStructureInstance().StatesManager.RemoveState(PCStructureStateData.StructureState.GlobalStockResourcesLimit);
            }

            RefreshGlobalStockLimitState(false, true);
        }

        /// <summary>
        /// Registers a visibility observer with the current range radius at the building's logistic
        /// tile. It is called again from OnProductionRangeChanged with the new radius.
        /// </summary>
        void RevealRangeTerrain()
        {
            PCTerrainGridTileVisibilityController.RegisterVisibilityObserver(RootFunction.GetRange(),
                                                                            BuildingInstance.LogisticPoint.Tile.GetLogisticPosition(),
                                                                            null,
                                                                            null);
        }

        /// <summary>
        /// Stores the submodule and subscribes its cycle events, which drive
        /// ProductionProcessActive and CurrentProducedProducts. The supply state controller is
        /// created here but only activated in OnUnpaused.
        /// </summary>
        public void InitializeProductionLinking(PCBuildingFunctionModuleProductionSubmodule productionModule)
        {
            this.Production = productionModule;

            Production.EventStartingProductionCycle += OnStartingProductionCycle;
            Production.EventFinishedProductionCycle += OnFinishedProductionCycle;

            SupplyStateController = GenericFactory.Create<PCSupplyStateController>(this);
            SupplyStateController.Initialize(
                RootFunction.BuildingInstance.GetStructureInstance(),
                Production.GetMaterials,
                RootFunction.BuildingInstance.GetStructureInstance().GetSupplyManager()
            );
        }
        #endregion

        #region EventHandlers
        /// <summary>
        /// Storage and heap changes both lead to the same state refresh; OnHeapResourcesChanged is
        /// subscribed only while unpaused.
        /// </summary>
        public void OnResourceInGlobalStorageChanged(PCResource resource)
        {
            RefreshResourcesStates();
        }

        void OnHeapResourcesChanged(PCResourceHeapManager heapManager)
        {
            RefreshResourcesStates();
        }

        /// <summary>
        /// After rebuilding the products, an empty set stops a running cycle and clears the flag by
        /// hand. A non-empty set asks the submodule to start a cycle when none is active.
        /// </summary>
        void OnProductResourcesChangedEvent()
        {
            RecalculatePotentialProducts();

            var productionSubmodule = GetProductionSubmodule();
            var cycle = productionSubmodule.ProductionCycle;

            if (PotentialProducts.IsEmpty())
            {
                if (ProductionProcessActive)
                {
                    cycle.StopProductionCycle();
                    ProductionProcessActive = false;
                }
            }
            else
            {
                if (!ProductionProcessActive)
                {
                    productionSubmodule.TryToStartProductionCycle();
                }
            }
        }

        /// <summary>
        /// Rebuilds PotentialProducts from the function's Resources, then fits each resource's
        /// activity heap to value times Defaults.ActivityHeapCapacityPerResourceMultiply.
        /// </summary>
        void RecalculatePotentialProducts()
        {
            var functionResources = RootFunction.Function.Resources;

            // Keys are taken before ClearSet, and the indexer below looks them up in
            // functionResources. A resource that was dropped from functionResources would throw
            // there.
            var potProductsResources = PotentialProducts.ValueByResource.Keys;


            PotentialProducts.ClearSet();
            PotentialProducts.AddFromAnother(functionResources);

            foreach (var res in potProductsResources)
            {
                // A null heap counts as capacity 0 below, so a resource without a heap always gets
                // a new one when its needed capacity is positive.
                var resHeap = Production.HeapManager.GetHeapById(res.GetId());
                // The cast truncates. For example, with value 3 and multiplier 1.5, 4.5 becomes 4.
                int neededHeapCapacity = (int)(functionResources.ValueByResource[res] * Defaults.ActivityHeapCapacityPerResourceMultiply);
                int capacityDiff = neededHeapCapacity - (resHeap ? resHeap.GetCapacity() : 0);
                // Example: needed 10 against capacity 6 gives diff 4, so AddHeap is called with
                // 10; against capacity 12 the diff is -2 and the capacity is set to 10; a diff of
                // 0 leaves the heap as it is.
                if (capacityDiff > 0)
                {
                    Production.HeapManager.AddHeap(res, neededHeapCapacity);
                }
                else if (capacityDiff < 0)
                {
                    Production.HeapManager.SetHeapCapacity(resHeap, neededHeapCapacity);
                }
            }
        }

        /// <summary>
        /// Keeps the collecting radius and the revealed terrain in step with the function's current
        /// range.
        /// </summary>
        void OnProductionRangeChanged()
        {
            CollectingRange.SetRadius(RootFunction.GetRange());
            RevealRangeTerrain();
        }

        /// <summary>
        /// TryGetValue leaves amount at 0, so a resource missing from the set yields 0 rather than
        /// throwing.
        /// </summary>
        public int GetCurrentProducedProductAmount(string resourceID)
        {
            CurrentProducedProducts.ValueByResource.TryGetValue(ResourceManager.GetResource(resourceID), out int amount);
            return amount;
        }

        public int GetPotentialProductsAmount(string resourceID)
        {
            PotentialProducts.ValueByResource.TryGetValue(ResourceManager.GetResource(resourceID), out int amount);
            return amount;
        }

        /// <summary>
        /// Called by the cooldown event; it only drops the reference, so the cooldown counts as
        /// over.
        /// </summary>
        void OnEmptyNotificationCooldown(PCTimeTickBasedEvent tickBasedEvent)
        {
            EmptyNotificationCooldown = null;
        }

        #endregion

        #region Production
        /// <summary>
        /// Decides whether a cycle may start and, as a side effect, sets
        /// CurrentRangeResourceProvider. An empty product set always refuses. A deposit under the
        /// building takes precedence over range deposits. A non-range root (DepositsInRange null)
        /// always passes.
        /// </summary>
        public bool CanStartProduction()
        {
            if (PotentialProducts.IsEmpty())
            {
                return false;
            }

            if (ResourceDepositUnderBuilding)
            {
                return ResourceDepositUnderBuilding.HaveAnyResourcesInDepositByNeeds(PotentialProducts)
                    && !ResourceDepositUnderBuilding.IsEmpty();
            }

            if (DepositsInRange == null)
            {
                return true;
            }

            // For each product in turn, the deposit with the most of it is picked. The loop stops
            // at the first one that holds any. Example: A has ore 5 and B has ore 0 with products
            // {ore, stone}, so A is picked at ore. If no deposit holds any product, the top
            // deposit for the last product stays selected.
            foreach (var potentialProduct in PotentialProducts.ValueByResource)
            {
                var productResource = potentialProduct.Key;
                // On an empty dictionary FirstOrDefault gives a default pair whose Value is null,
                // so the provider becomes null and the method returns false.
                CurrentRangeResourceProvider = DepositsInRange.OrderByDescending(d => d.Value.GetResourceAmount(productResource)).FirstOrDefault().Value;
                if (CurrentRangeResourceProvider && CurrentRangeResourceProvider.GetResourceAmount(productResource) > 0)
                {
                    break;
                }
            }

            // Even after a provider is found, it must still hold something this building needs and
            // must not be empty.
            return CurrentRangeResourceProvider != null
                    && CurrentRangeResourceProvider.HaveAnyResourcesInDepositByNeeds(PotentialProducts)
                    && !CurrentRangeResourceProvider.IsEmpty();
        }

        /// <summary>
        /// True only when the heaps have room for CurrentProducedProducts; the call also refreshes
        /// the storage and heap states.
        /// </summary>
        public bool CanFinishProduction()
        {
            return GetAndRefreshResourcesStates();
        }

        /// <summary>
        /// Called from OnPaused and OnDestroy. It checks IsRunning itself, so it does nothing when
        /// no cycle runs.
        /// </summary>
        private void ReturnProductionMaterials()
        {
            // When a running cycle is stopped, the planned yield goes back into the range deposit it
            // was taken from. Without a provider and without a deposit under the building, the cycle's
            // materials are put back into the structure's heaps, but only while a cycle is
            // running.
            if (CurrentRangeResourceProvider != null && Production.ProductionCycle.IsRunning())
            {
                CurrentRangeResourceProvider.ResourceDepositsCollection.AddFromAnother(CurrentProducedProducts);
            }
            else if (!ResourceDepositUnderBuilding && Production.ProductionCycle.IsRunning())
            {
                BuildingInstance.GetStructureInstance().GetHeapManager().AddResourcesToHeaps(Production.GetMaterials, ignoreHeapCapacity: true);
            }
        }

        public void RefreshResourcesStates()
        {
            GetAndRefreshResourcesStates();
        }

        /// <summary>
        /// Refreshes the global-stock and heap states and returns whether the production heaps can
        /// take the whole planned yield.
        /// </summary>
        public bool GetAndRefreshResourcesStates()
        {
            bool isPlaceInGlobalStorage = false;
            // When HeapManager is missing, the && short-circuits, so isPlaceInGlobalStorage stays
            // false and heap space counts as none.
            bool hasProductsSpaceInHeaps = Production.HeapManager && Production.HeapManager.IsFreePlaceForAllNeeds(CurrentProducedProducts, out isPlaceInGlobalStorage);
            bool isDuringConstructionOrDeconstruction = RootFunction.BuildingInstance.IsAwaitingForNewConstructionStart() || RootFunction.BuildingInstance.IsDuringDeconstruction();

            RefreshGlobalStockLimitState(isPlaceInGlobalStorage && hasProductsSpaceInHeaps, isDuringConstructionOrDeconstruction);

            // The heap state is only refreshed when global storage has no room. Example: heaps
            // full but storage open gives false for the limit check, and FullHeap is left
            // unchanged.
            if (!isPlaceInGlobalStorage)
            {
                RefreshHeapState(hasProductsSpaceInHeaps);
            }

            return hasProductsSpaceInHeaps;
        }

        /// <summary>
        /// A construction or deconstruction phase only removes the limit state and never reads
        /// HeapManager. Otherwise the state is removed when more of the function's resources can be
        /// gathered, or when the heaps are empty and there is room. In every other case it is
        /// added.
        /// </summary>
        void RefreshGlobalStockLimitState(bool hasGlobalPlace, bool isDuringConstructionOrDeconstruction = false)
        {
            if (isDuringConstructionOrDeconstruction)
            {
                RootFunction.BuildingInstance.GetStructureInstance().StatesManager.RemoveState(PCStructureStateData.StructureState.GlobalStockResourcesLimit);
                return;
            }

            if (ResourceManager.CanGatherMoreResources(RootFunction.Function.Resources, false)
                || ((Production.HeapManager.IsEmpty() && hasGlobalPlace)))
            {
                RootFunction.BuildingInstance.GetStructureInstance().StatesManager.RemoveState(PCStructureStateData.StructureState.GlobalStockResourcesLimit);
            }
            else
            {
                RootFunction.BuildingInstance.GetStructureInstance().StatesManager.AddState(PCStructureStateData.StructureState.GlobalStockResourcesLimit);
            }
        }

        /// <summary>
        /// FullHeap is removed when the heaps have room and GlobalStockResourcesLimit is not the
        /// idle state. It is added only once progress reaches 1. Example: no room at progress 0.6
        /// changes nothing; no room at 1.0 adds FullHeap.
        /// </summary>
        void RefreshHeapState(bool hasHeapPlace)
        {
            if (hasHeapPlace && !RootFunction.BuildingInstance.GetStructureInstance().StatesManager.IsIdleBuildingState(PCStructureStateData.StructureState.GlobalStockResourcesLimit))
            {
                RootFunction.BuildingInstance.GetStructureInstance().StatesManager.RemoveState(PCStructureStateData.StructureState.FullHeap);
            }
            else if (Production.GetProductionProgress() >= 1f)
            {
                RootFunction.BuildingInstance.GetStructureInstance().StatesManager.AddState(PCStructureStateData.StructureState.FullHeap);
            }
        }

        /// <summary>
        /// Sets NoDeposit or LowDeposit from the deposits in range and sends or moves the range
        /// notification. Non-range roots and paused functions return before any state changes.
        /// </summary>
        void RefreshLowDepositState()
        {
            if (CollectingRange == null)
            {
                return;
            }

            if (RootFunction.IsPaused())
            {
                return;
            }

            bool isAnyStateChanged = false;
            bool isDevastatedDeposit = false;
            // An empty dictionary falls to the else branch below and counts as NoDeposit.
            if (DepositsInRange.Any())
            {
                // Example: deposits at 0.5, 0.1 and 0 give a sum of 0.6 and an average of 0.2.
                // That is not above 0.2, so an existing notice stays. It becomes LowDeposit if
                // Defaults.Data.LowDepositPercent is at least 0.2.
                float overallDepositPercent = DepositsInRange.Values.Sum(d => d.GetResourcePercent());
                float averageDepositPercent = overallDepositPercent / DepositsInRange.Count;
                // This check runs apart from the state branches below: a healthy average resolves
                // the existing notice, while those branches may still pick a state.
                if (averageDepositPercent > 0.2f)
                {
                    if (EmptyRangeTaskEntity)
                    {
                        EmptyRangeTaskEntity = SolveEmptyRangeTask(EmptyRangeTaskEntity);
                    }
                }

                // A sum of zero or less means every deposit is exhausted. The two states exclude
                // each other, so each branch adds one and removes the other.
                if (overallDepositPercent <= 0)
                {
                    RootFunction.BuildingInstance.GetStructureInstance().StatesManager.AddState(PCStructureStateData.StructureState.NoDeposit);
                    RootFunction.BuildingInstance.GetStructureInstance().StatesManager.RemoveState(PCStructureStateData.StructureState.LowDeposit);
                    isAnyStateChanged = true;
                }
                else if (averageDepositPercent <= Defaults.Data.LowDepositPercent)
                {
                    RootFunction.BuildingInstance.GetStructureInstance().StatesManager.AddState(PCStructureStateData.StructureState.LowDeposit);
                    RootFunction.BuildingInstance.GetStructureInstance().StatesManager.RemoveState(PCStructureStateData.StructureState.NoDeposit);
                    isAnyStateChanged = true;
                    isDevastatedDeposit = true;
                }
                else
                {
                    RootFunction.BuildingInstance.GetStructureInstance().StatesManager.RemoveState(PCStructureStateData.StructureState.LowDeposit);
                    RootFunction.BuildingInstance.GetStructureInstance().StatesManager.RemoveState(PCStructureStateData.StructureState.NoDeposit);
                }
            }
            else
            {
                RootFunction.BuildingInstance.GetStructureInstance().StatesManager.AddState(PCStructureStateData.StructureState.NoDeposit);
                RootFunction.BuildingInstance.GetStructureInstance().StatesManager.RemoveState(PCStructureStateData.StructureState.LowDeposit);
                isAnyStateChanged = true;
            }

            // Only the NoDeposit and LowDeposit branches set isAnyStateChanged, so a healthy range
            // never sends a notice, and nothing is sent before the game is ready to play.
            // isDevastatedDeposit picks the almost-empty task over the empty one.
            if (isAnyStateChanged && GameManager.IsGameReadyToPlay())
            {
                EmptyRangeTaskEntity = TrySentEmptyRangeTask(EmptyRangeTaskEntity, RootFunction.BuildingInstance.GetStructureInstance(), isDevastatedDeposit);
            }
        }

        /// <summary>
        /// Stacks this structure into the single critical RangeProductionEmpty log, or creates and
        /// sends that log with a count of 1. It then creates a task from the log when none is
        /// given. The returned entity is the log's entry when the task was new, and the existing
        /// task's own entry otherwise.
        /// </summary>
        public static PCNotificationStackableEntity CreateEmptyRangeNotifications(PCNotificationTask task, PCStructureInstance structureInstance)
        {
            var notificationManager = PCNotificationManager.Instance;
            // Only the first matching log is used, so all buildings share one stacked log whose
            // "Value" text is its entry count.
            var log = notificationManager.GetLogs(ENotificationPriorityLevel.Critical, ENotificationType.RangeProductionEmpty).FirstOrDefault();
            PCNotificationStackableEntity stackableEntity = null;
            if (log)
            {
                log.Stack(out stackableEntity).SetSource(structureInstance, stackableEntity);
                log.SetText(LocalizationStaticKeys.NOTIFICATIONS_NoResourcesInRange_Notification, new Dictionary<string, string>() { { "Value", log.StackableEntities.Count.ToString() } });
            }
            else
            {
                log = notificationManager.CreateNotificationObject<PCNotificationLog>(LocalizationStaticKeys.NOTIFICATIONS_NoResourcesInRange_Notification, PCDefaults.Instance.CommonVisualDefinition.CriticalWarningIcon, ENotificationType.RangeProductionEmpty,
                    new Dictionary<string, string>() { { "Value", "1"} }
                    ).AsCritical().Stack(out stackableEntity).SetSource(structureInstance, stackableEntity);
                notificationManager.SendLog(log);
            }

            // A missing task is created from the log just built. An existing task gets its own
            // stacked entry, and its count text is updated.
            if (!task)
            {
                task = notificationManager.CreateTaskFromLog(log);
                notificationManager.SendTask(task);
            }
            else
            {
                task.Stack(out var taskStackableEntity).SetSource(structureInstance, taskStackableEntity);
                task.SetText(LocalizationStaticKeys.NOTIFICATIONS_NoResourcesInRange_Notification, new Dictionary<string, string>() { { "Value", task.StackableEntities.Count.ToString() } });
                return taskStackableEntity;
            }

            return stackableEntity;
        }

        /// <summary>
        /// Unlike the empty case, no log is created; the task itself stacks entries. Example: a
        /// task with 2 entries gets a third, and its text shows 3.
        /// </summary>
        static PCNotificationStackableEntity CreateAlmostEmptyRangeTask(PCNotificationTask task, PCStructureInstance structureInstance)
        {
            if (!task)
            {
                task = PCNotificationManager.Instance.CreateNotificationObject<PCNotificationTask>(LocalizationStaticKeys.NOTIFICATIONS_AlmostNoResourcesInRange_Notification, PCDefaults.Instance.CommonVisualDefinition.CriticalWarningIcon, ENotificationType.RangeProductionAlmostEmpty,
                    new Dictionary<string, string>() { { "Value", "1"} }
                ).AsCritical().Stack(out var stackableEntity).SetSource(structureInstance, stackableEntity);
                PCNotificationManager.Instance.SendTask(task);
                return stackableEntity;
            }
            else
            {
                task.Stack(out var stackableEntity).SetSource(structureInstance, stackableEntity);
                task.SetText(LocalizationStaticKeys.NOTIFICATIONS_AlmostNoResourcesInRange_Notification, new Dictionary<string, string>() { { "Value", task.StackableEntities.Count.ToString() } });
                return stackableEntity;
            }
        }

        /// <summary>
        /// Moves a structure's notice into the task for the given severity and returns the entry
        /// the caller should keep.
        /// </summary>
        public static PCNotificationStackableEntity TrySentEmptyRangeTask(PCNotificationStackableEntity stackableEntity, PCStructureInstance structureInstance, bool almostEmpty = false)
        {
            var task = PCNotificationManager.Instance.TryGetStackedTaskByNotificationType(almostEmpty ? ENotificationType.RangeProductionAlmostEmpty : ENotificationType.RangeProductionEmpty);
            // Returns unchanged when the entry already sits in the matching task. An almost-empty
            // notice is never created without a previous entry, so LowDeposit only replaces an
            // earlier notice.
            if ((task && task.StackableEntities.Contains(stackableEntity)) || (almostEmpty && !stackableEntity))
            {
                return stackableEntity;
            }

            if (stackableEntity)
            {
                stackableEntity = SolveEmptyRangeTask(stackableEntity);
            }

            // The old entry is already resolved at this point. With no working citizens in the
            // first workforce, the result is null and no new notice is made; this line assumes at
            // least one workforce exists.
            if (structureInstance.BuildingInstance.GetWorkforces()[0].WorkingCitizens.Count <= 0)
            {
                return stackableEntity;
            }

            if (!almostEmpty)
            {
                return CreateEmptyRangeNotifications(task, structureInstance);
            }

            return CreateAlmostEmptyRangeTask(task, structureInstance);
        }

        /// <summary>
        /// Resolves the entry in its parent task and refreshes that task's count text for its
        /// notification type. It always returns null, which callers assign back to drop their
        /// reference.
        /// </summary>
        public static PCNotificationStackableEntity SolveEmptyRangeTask(PCNotificationStackableEntity stackableEntity)
        {
            var task = stackableEntity.Parent as PCNotificationTask;
            task.TrySolve(stackableEntity);
            // The Unity truthiness check lets the text update be skipped when TrySolve left the
            // task destroyed.
            if (task)
            {
                var notificationText = task.NotificationType == ENotificationType.RangeProductionEmpty ? LocalizationStaticKeys.NOTIFICATIONS_NoResourcesInRange_Notification : LocalizationStaticKeys.NOTIFICATIONS_AlmostNoResourcesInRange_Notification;
                task.SetText(notificationText, new Dictionary<string, string>() { { "Value", task.StackableEntities.Count.ToString() } });
            }
            return null;
        }

        /// <summary>
        /// Fixes the planned yield for the new cycle from the deposit under the building, else from
        /// the chosen range provider, else straight from PotentialProducts.
        /// </summary>
        void OnStartingProductionCycle()
        {
            ProductionProcessActive = true;

            CurrentProducedProducts.ClearSet();

            // PotentialProducts itself is used only when no deposit applies; needDestroy then
            // stays false, so that shared set is never destroyed.
            PCResourceSet products = PotentialProducts;
            bool needDestroy = false;
            if (ResourceDepositUnderBuilding)
            {
                needDestroy = true;
                // Group-only buildings and other buildings use different CalculateProducts
                // overloads; only the second is limited to PotentialProducts.
                if (BuildingInstance.IsUsedOnlyByGroup())
                {
                    products = ResourceDepositUnderBuilding.CalculateProducts(null, false, false);
                }
                else
                {
                    products = ResourceDepositUnderBuilding.CalculateProducts(PotentialProducts, null, true, null);
                }
            }
            else if (!CurrentRangeResourceProvider.SafeIsUnityNull())
            {
                // SafeIsUnityNull treats both null and destroyed providers as absent.
                needDestroy = true;
                products = CurrentRangeResourceProvider.CalculateProducts(PotentialProducts, null);
            }

            CurrentProducedProducts.AddFromAnother(products);

            // The sets computed by a deposit are destroyed right after their values are copied
            // into CurrentProducedProducts.
            if (needDestroy)
            {
                MonoBehaviour.DestroyImmediate(products);
            }

            // An empty yield logs an error and skips the workforce notification, though
            // ProductionProcessActive is already true.
            if (CurrentProducedProducts.IsEmpty())
            {
                Debug.LogError("CurrentProducedProducts is empty! - We shouldn't be here!");
                return;
            }

            BuildingInstance.OnResourceGatheringWorkforceChanged(true);
        }

        /// <summary>
        /// Ends a cycle: works out the final collection and deposits it into the production heaps.
        /// It also records quest progress and handles deposit exhaustion.
        /// </summary>
        void OnFinishedProductionCycle()
        {
            ProductionProcessActive = false;

            var productionCollection = CurrentProducedProducts;

            // For a deposit under the building, the final amounts are recomputed against the heap
            // manager; otherwise the yield fixed at cycle start is used as is.
            if (ResourceDepositUnderBuilding)
            {
                if (BuildingInstance.IsUsedOnlyByGroup())
                {
                    productionCollection = ResourceDepositUnderBuilding.CalculateProducts(Production.HeapManager, true, true);
                }
                else
                {
                    productionCollection = ResourceDepositUnderBuilding.CalculateProducts(CurrentProducedProducts, Production.HeapManager);
                }
            }

            // The provider is cleared, so the next CanStartProduction picks a range deposit again
            // from current amounts.
            if (CurrentRangeResourceProvider)
            {
                CurrentRangeResourceProvider.RemoveIfEmpty();
            }
            CurrentRangeResourceProvider = null;

            // Theft is applied to the collection before it reaches the heaps and quest progress.
            BuildingInstance.ClusterInfo.Cluster.ClusterCitizenManager.ClusterCrimeManager.StealResources(productionCollection);

            Production.HeapManager.AddResourcesToHeaps(productionCollection);

            QuestManager.GetState().QuestsProgresses.IncreaseProducedResources(productionCollection);

            // An exhausted deposit under the building releases all workers before its own
            // end-of-cycle handling runs.
            if (ResourceDepositUnderBuilding)
            {
                if (ResourceDepositUnderBuilding.IsEmpty())
                {
                    Workforce.ClearWorkers();
                }
                
                ResourceDepositUnderBuilding.OnGatheringCycleFinished();
            }
        }
        #endregion

        #region States
        /// <summary>
        /// Predicts output as cycles times the per-cycle amount, capped by the deposit stock.
        /// Without a deposit, amount is -1, which means no cap. A deposit that lacks the resource
        /// gives 0.
        /// </summary>
        public int PredictResourceProductionAmount(string resourceID, bool countWhatLeftInMilestone = false)
        {
            int amount = 0;
            if (ResourceDepositUnderBuilding)
            {
                ResourceDepositUnderBuilding.ResourceDepositsCollection.ValueByResource.TryGetValue(ResourceManager.GetResource(resourceID), out amount);
            }
            else
            {
                amount = -1;
                // Always.
            }

            // Example: deposit 30, 4 max cycles and 10 per cycle gives 40, which is capped to 30.
            // Without a deposit, 40 is returned. countWhatLeftInMilestone counts only the
            // remaining cycles.
            if (amount != 0)
            {
                var count = (countWhatLeftInMilestone ? Production.ProductionCycle.GetProductionCyclesLeft() : Production.ProductionCycle.GetMaxProductionCycles())
                            * GetCurrentProducedProductAmount(resourceID);
                
                if (amount > 0 && count > amount)
                {
                    return amount;
                }
                
                return count;
            }

            return 0;
        }

        /// <summary>
        /// Per-product value times daily efficiency; ignoreResourceModifyTraits reads the mode's
        /// default products in place of the trait-modified ones.
        /// </summary>
        public float GetDailyProductionOutcome(string resourceID, bool ignoreResourceModifyTraits = false)
        {
            return (ignoreResourceModifyTraits ? GetPotentialDefaultProducts.TryGetResourceValueById(resourceID) : GetPotentialProducts.TryGetResourceValueById(resourceID)) * GetDailyEfficiency();
        }

        /// <summary>
        /// The offset sits inside the second branch of the conditional, so it is added only when
        /// ignoreTraits is false.
        /// </summary>
        public float GetDailyProductionOutcomeWithResourceOffset(string resourceID, bool ignoreTraits = false, int offset = 0)
        {
            return (ignoreTraits ? GetPotentialDefaultProducts.TryGetResourceValueById(resourceID) : GetPotentialProducts.TryGetResourceValueById(resourceID) + offset) * GetDailyEfficiency();
        }

        /// <summary>
        /// Adds the emergency-shift efficiency to the normal daily one; that part is 0 when the
        /// emergency shift is off.
        /// </summary>
        public float GetDailyProductionOutcomeIncludingExtendedShift(string resourceID)
        {
            return GetPotentialProducts.TryGetResourceValueById(resourceID) * (GetDailyEfficiency() + GetEfficiencyForExtendedShift());
        }

        public float GetDailyProductionOutcomeForSpecificWorkTimeLength(string resourceID, int workTimeLength, bool ignoreTraits = false)
        {
            return GetPotentialProducts.TryGetResourceValueById(resourceID) * GetDailyEfficiencyForWorkTimeLength(workTimeLength, ignoreTraits);
        }

        public float GetDailyProductionOutcomeBasedOnSpecificEfficiency(string resourceID, int productivity)
        {
            return GetPotentialProducts.TryGetResourceValueById(resourceID) * GetDailyEfficiencyBasedOnProductionPoints(productivity);
        }

        /// <summary>
        /// Material use per day. Returns 0 outright when the cycle needs no materials and the
        /// building has a deposit under it.
        /// </summary>
        public float GetDailyProductionDemandForResource(string resourceID)
        {
            if (GetProductionSubmodule().GetMaterials.IsEmpty() && ResourceDepositUnderBuilding)
            {
                return 0;
            }

            return GetProductionSubmodule().GetMaterials.TryGetResourceValueById(resourceID) * GetDailyEfficiency();
        }

        public float GetDailyProductionOutcomeForUnskilledWorkers(string resourceID, bool ignoreTraits = false)
        {
            return (ignoreTraits ? GetPotentialDefaultProducts.TryGetResourceValueById(resourceID) : GetPotentialProducts.TryGetResourceValueById(resourceID)) * GetDailyEfficiencyOfUnskilledWorkers(ignoreTraits);
        }

        public float GetDailyProductionOutcomeForSkilledWorkers(string resourceID, bool ignoreTraits = false)
        {
            return (ignoreTraits ? GetPotentialDefaultProducts.TryGetResourceValueById(resourceID) : GetPotentialProducts.TryGetResourceValueById(resourceID)) * GetDailyEfficiencyOfSkilledWorkers(ignoreTraits);
        }

        public float GetDailyProductionOutcomeForSingleUnskilledWorker(string resourceID)
        {
            return GetPotentialProducts.TryGetResourceValueById(resourceID) * GetDailyEfficiencyForSingleUnskilledWorker();
        }

        public float GetDailyProductionOutcomeForSingleSkilledWorker(string resourceID, PCCitizenSkill skill, int level)
        {
            return GetPotentialProducts.TryGetResourceValueById(resourceID) * GetDailyEfficiencyForSingleSkilledWorker(skill, level);
        }

        public float GetDailyProductionOutcomeBonusForSingleSKilledWorker(string resourceID, PCCitizenSkill skill, int level)
        {
            return GetPotentialProducts.TryGetResourceValueById(resourceID) * GetDailyEfficiencyBonusForSingleSkilledWorker(skill, level);
        }

        /// <summary>
        /// A normal day is measured by the length of phase 0.
        /// </summary>
        public float GetDailyEfficiency()
        {
            var productivity = Workforce.GetProductionPoints();
            var workPhaseLength = Defaults.Data.Phases[0].Item2;

            return GetDailyEfficiencyBasedOnProductionPointsAndWorkPhaseLength(productivity, workPhaseLength);
        }

        /// <summary>
        /// Returns 0 unless the emergency shift is enabled. The shift length is phase 2's length
        /// times EmergencyShiftTicks, truncated to an int.
        /// </summary>
        public float GetEfficiencyForExtendedShift()
        {
            var productivity = Workforce.GetProductionPoints();

            float emergencyShiftEfficiency = 0;

            if (Workforce.IsEmergencyShiftEnabled)
            {
                emergencyShiftEfficiency = GetDailyEfficiencyBasedOnProductionPointsAndWorkPhaseLength(productivity, (int)(Defaults.Data.Phases[2].Item2 * Defaults.Data.EmergencyShiftTicks));
            }

            return emergencyShiftEfficiency;
        }

        public float GetDailyEfficiencyForWorkTimeLength(int workTimeLength, bool ignoreTraits = false)
        {
            var productivity = Workforce.GetProductionPoints();

            return GetDailyEfficiencyBasedOnProductionPointsAndWorkPhaseLength(productivity, workTimeLength, ignoreTraits);
        }

        /// <summary>
        /// Example: phase 0 of 120 ticks with 10 base ticks per production tick gives 12.
        /// Productivity 5 makes 60, and 20 function production points give 3. Zero productivity
        /// returns 0 before dividing.
        /// </summary>
        public float GetDailyEfficiencyBasedOnProductionPoints(int productivity)
        {
            if (productivity == 0)
            {
                return 0;
            }

            return ((Defaults.Data.Phases[0].Item2 / Defaults.BaseTicksPerProductionTick) * productivity) / (float)RootFunction.Function.GetProductionPoints();
        }

        /// <summary>
        /// Same formula with a chosen phase length. ignoreTraits swaps the function's
        /// trait-adjusted production points for the value derived from the mode asset data.
        /// </summary>
        public float GetDailyEfficiencyBasedOnProductionPointsAndWorkPhaseLength(int productivity, int workPhaseLength, bool ignoreTraits = false)
        {
            if (productivity == 0)
            {
                return 0;
            }

            var functionProdPoints = ignoreTraits ? Defaults.FunctionProductionPoints(RootFunction.Function.RelatedBuildingMode.Asset.Data.FunctionProductionPoints) : RootFunction.Function.GetProductionPoints();

            return ((workPhaseLength / Defaults.BaseTicksPerProductionTick) * productivity) / (float)functionProdPoints;
        }

        /// <summary>
        /// Counts only the unskilled workers' production points over a normal day.
        /// </summary>
        public float GetDailyEfficiencyOfUnskilledWorkers(bool ignoreTraits = false)
        {
            var productivity = Workforce.CalculateUnskilledWorkersProductionPoints();
            var workPhaseLength = Defaults.Data.Phases[0].Item2;

            return GetDailyEfficiencyBasedOnProductionPointsAndWorkPhaseLength(productivity, workPhaseLength, ignoreTraits);
        }

        /// <summary>
        /// Counts only the skilled workers' production points over a normal day.
        /// </summary>
        public float GetDailyEfficiencyOfSkilledWorkers(bool ignoreTraits = false)
        {
            int productivity = Workforce.CalculateSkilledWorkersProductionPoints();
            int workPhaseLength = Defaults.Data.Phases[0].Item2;

            return GetDailyEfficiencyBasedOnProductionPointsAndWorkPhaseLength(productivity, workPhaseLength, ignoreTraits);
        }

        /// <summary>
        /// The single-worker variants below feed one worker's points, or one skilled worker's
        /// bonus, through the same normal-day formula.
        /// </summary>
        public float GetDailyEfficiencyForSingleUnskilledWorker()
        {
            var productivity = Workforce.GetSingleUnskilledWorkerProductionPoints();

            return GetDailyEfficiencyBasedOnProductionPointsAndWorkPhaseLength(productivity, Defaults.Data.Phases[0].Item2);
        }

        public float GetDailyEfficiencyForSingleSkilledWorker(PCCitizenSkill skill, int level)
        {
            var productivity = Workforce.GetSingleSkilledWorkerProductionPoints(skill, level);

            return GetDailyEfficiencyBasedOnProductionPointsAndWorkPhaseLength(productivity, Defaults.Data.Phases[0].Item2);
        }

        public float GetDailyEfficiencyBonusForSingleSkilledWorker(PCCitizenSkill skill, int level)
        {
            var productivity = Workforce.GetSingleSkilledWorkerProductionPointsBonus(skill, level);

            return GetDailyEfficiencyBasedOnProductionPointsAndWorkPhaseLength(productivity, Defaults.Data.Phases[0].Item2);
        }

        /// <summary>
        /// Like PredictResourceProductionAmount with all cycles counted, but the per-cycle amount
        /// comes from PotentialProducts rather than the current yield.
        /// </summary>
        public int GetResourceProductionAmountPerMonth(string resourceID)
        {
            int amount = 0;
            if (ResourceDepositUnderBuilding)
            {
                ResourceDepositUnderBuilding.ResourceDepositsCollection.ValueByResource.TryGetValue(ResourceManager.GetResource(resourceID), out amount);
            }
            else
            {
                amount = -1;
                // Always.
            }

            if (amount != 0)
            {
                var count = Production.ProductionCycle.GetMaxProductionCycles() * GetPotentialProductsAmount(resourceID);
                
                if (amount > 0 && count > amount)
                {
                    return amount;
                }
                
                return count;
            }

            return 0;

        }
        #endregion

        #region Pausing Procedures
        /// <summary>
        /// Undoes OnUnpaused: returns the yield, unregisters, shrinks the heaps by the same
        /// multiplier and unsubscribes. Pause and unpause must alternate to keep capacities and
        /// subscriptions balanced.
        /// </summary>
        protected override void OnPaused()
        {
            base.OnPaused();

            // This runs before the heap capacities shrink and overloaded supplies move into the
            // heaps.
            ReturnProductionMaterials();

            BuildingManager.GetState().CreatedStructures.UnregisterProductionSubmodule(this);
            BuildingInstance.GetStructureInstance().GetHeapManager().DecreaseHeapsCapacities(RootFunction.Function.Resources, Defaults.ActivityHeapCapacityPerResourceMultiply);
            BuildingInstance.GetStructureInstance().StructureResourceManager.TransferOverloadedSuppliesToHeaps();

            Production.HeapManager.EventAnyHeapResourceChanged -= OnHeapResourcesChanged;
            ResourceManager.GetState().EventResourcesLimitsChanged -= RefreshResourcesStates;

            // FullHeap, GlobalStockResourcesLimit and LowDeposit are cleared, but NoDeposit is
            // kept.
            RootFunction.BuildingInstance.GetStructureInstance().StatesManager.RemoveState(PCStructureStateData.StructureState.FullHeap);
            RootFunction.BuildingInstance.GetStructureInstance().StatesManager.RemoveState(PCStructureStateData.StructureState.GlobalStockResourcesLimit);
            RootFunction.BuildingInstance.GetStructureInstance().StatesManager.RemoveState(PCStructureStateData.StructureState.LowDeposit);

            if (SupplyStateController)
            {
                SupplyStateController.Deactivate();
            }
        }

        /// <summary>
        /// Registers the module, restores heap capacity and moves heap stock into supply. It then
        /// subscribes the refresh handlers and activates the supply controller.
        /// </summary>
        protected override void OnUnpaused()
        {
            base.OnUnpaused();
            BuildingManager.GetState().CreatedStructures.RegisterProductionSubmodule(this);
            RootFunction.BuildingInstance.GetStructureInstance().StructureResourceManager.HeapManager.AddHeaps(RootFunction.Function.Resources, Defaults.ActivityHeapCapacityPerResourceMultiply);
            RootFunction.BuildingInstance.GetStructureInstance().StructureResourceManager.TryToTransferFromHeapsToSupply(RootFunction.Function.Resources, true, Defaults.ActivityHeapCapacityPerResourceMultiply);
            // These += are paired with the -= in OnPaused, so alternating calls keep one
            // subscription each.
            Production.HeapManager.EventAnyHeapResourceChanged += OnHeapResourcesChanged;
            ResourceManager.GetState().EventResourcesLimitsChanged += RefreshResourcesStates;

            if (SupplyStateController)
            {
                SupplyStateController.Activate();
            }

            // The states are refreshed right away, so they match current stock and deposits
            // without waiting for the next change event.
            RefreshResourcesStates();
            RefreshLowDepositState();
        }
        #endregion

        /// <summary>
        /// Accepts only structures that provide a building whose deposit asset ID is listed in the
        /// mode's FunctionDepositList; every other structure is ignored.
        /// </summary>
        private void OnRegisteredNewStructureInCollectingRange(PCStructureInstance structureInstance)
        {
            if (structureInstance.ProvideBuilding)
            {
                PCResourceDeposit deposit = structureInstance.ProvideBuilding.ResourceDeposit;
                if (!deposit || !RootFunction.Function.RelatedBuildingMode.Asset.Data.FunctionDepositList.Contains(deposit.Asset.Data.ID))
                    return;
            }
            else
                return;

            // Lazy initialization runs first so the deposit instance exists before it is read.
            structureInstance.LazyInitialization();
            if (!structureInstance.GetResourceDepositInstance())
            {
                return;
            }
            var instance = structureInstance.GetResourceDepositInstance();
            // Dictionary.Add throws if the same structure is registered twice without being
            // unregistered in between.
            DepositsInRange.Add(structureInstance, instance);
            GetProductionSubmodule().TryToStartProductionCycle();
            // Removing before adding keeps exactly one subscription even when the same deposit
            // instance is registered again.
            instance.ResourceDepositsCollection.EventResourceValueChanged -= OnResourceValueChangedInDeposit;
            instance.ResourceDepositsCollection.EventResourceValueChanged += OnResourceValueChangedInDeposit;
            RefreshLowDepositState();

        }

        /// <summary>
        /// Every stock change refreshes the deposit states; a new cycle is attempted only when none
        /// is active.
        /// </summary>
        void OnResourceValueChangedInDeposit(PCResource resource, int valueChange)
        {
            RefreshLowDepositState();
            if (ProductionProcessActive)
            {
                return;
            }
            GetProductionSubmodule().TryToStartProductionCycle();
        }

        /// <summary>
        /// A null structure is logged and ignored. Remove is a no-op for a structure not in the
        /// dictionary, but the unsubscribe and refresh still run.
        /// </summary>
        void OnUnregisteredStructureFromCollectingRange(PCStructureInstance structureInstance)
        {
            if (structureInstance == null)
            {
                Debug.LogError("Structure instance is null");
                return;
            }
            DepositsInRange.Remove(structureInstance);
            PCResourceDepositInstance instance = structureInstance.GetResourceDepositInstance();
            if (instance)
            {
                instance.ResourceDepositsCollection.EventResourceValueChanged -= OnResourceValueChangedInDeposit;
            }
            RefreshLowDepositState();
        }

        /// <summary>
        /// Any new structure anywhere makes the collecting range rescan, so deposits placed later
        /// get registered.
        /// </summary>
        void OnNewStructureInstanceCreated(PCStructureInstance structureInstance)
        {
            if (CollectingRange)
            {
                CollectingRange.RefreshActiveRange();
            }
        }

        #region Destroy
        /// <summary>
        /// Releases everything the module holds, each with its own null or truthiness check. This
        /// happens only when the game controller allows OnDestroy logic; the base OnDestroy runs in
        /// every case.
        /// </summary>
        public override void OnDestroy()
        {
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            { 
                ReturnProductionMaterials();
                if (EmptyRangeTaskEntity)
                {
                    EmptyRangeTaskEntity = SolveEmptyRangeTask(EmptyRangeTaskEntity);
                }

                if (EmptyNotificationCooldown)
                {
                    EmptyNotificationCooldown.Unregister(OnEmptyNotificationCooldown);
                    EmptyNotificationCooldown = null;
                }

                if (Production && Production.HeapManager)
                {
                    Production.HeapManager.EventAnyHeapResourceChanged -= OnHeapResourcesChanged;
                }

                if (ResourceManager && ResourceManager.GetState())
                {
                    ResourceManager.GetState().EventResourcesLimitsChanged -= RefreshResourcesStates;
                }

                if (BuildingManager)
                {
                    BuildingManager.GetState().CreatedStructures.UnregisterProductionSubmodule(this);
                }

                // Unsubscribes from every deposit still in range, since unregistration events may
                // not arrive during teardown.
                if (DepositsInRange != null)
                {
                    foreach (var item in DepositsInRange)
                    {
                        item.Value.ResourceDepositsCollection.EventResourceValueChanged -= OnResourceValueChangedInDeposit;
                    }
                }

                if (RootFunction is IRangeClient client)
                {
                    BuildingManager.GetState().EventNewStructureInstance -= OnNewStructureInstanceCreated;
                    BuildingInstance.ProductionRangeChanged -= OnProductionRangeChanged;
                    BuildingInstance.GetStructureInstance().EventNonSerializedContentChanged -= StructureInstanceOnContentChangedEvent;
                }

                var traits = RootFunction.Function.RelatedBuildingMode.ModeTraitsManager;
                if (!BuildingInstance.Building.ResourceDeposit && traits)
                {
                    traits.EventProductsResourcesChanged -= OnProductResourcesChangedEvent;
                }

                if (CollectingRange)
                {
                    CollectingRange.Dispose();
                }
            }

            // This is outside the guard, so base cleanup runs even when the module's own teardown
            // is skipped.
            base.OnDestroy();
        }
        #endregion
    }
}
