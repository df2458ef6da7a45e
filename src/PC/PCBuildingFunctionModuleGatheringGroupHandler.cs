/*
 * Manages the gathering area of a building: its collecting range, the group of resource deposits
 * inside it, and the structure states for full heaps, global stock limits and low or empty
 * deposits. Initialize builds the range, reveals its terrain and listens for range changes.
 * Activation enlarges the heaps and builds the deposit group, and deactivation undoes both.
 * Unpausing subscribes to heap and global storage events and refreshes the states, while pausing
 * unsubscribes and clears them. Gatherers call CanGatherMoreResource and reserve space, either on
 * the global resource or in a local table. ScavengeRequestsSort orders pickups by heap fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Buildings;
using PC.Citizens;
using PC.Logistics;
using PC.Notifications;
using PC.TerrainGrid;
using UnityEngine;
using Zenject;

namespace PC
{
    public class PCBuildingFunctionModuleGatheringGroupHandler : PCBuildingFunctionModuleAbstract, IPCBuildingFunctionModuleResourceLimitHandler
    {
        [field: SerializeField] public PCBuildingRange CollectingRange { get; private set; }
        [Inject] private PCResourceDepositManager DepositManager;
        [Inject] private PCDefaults Defaults;
        [Inject] private PCResourceManager ResourceManager;
        [Inject] private IGameManager GameManager;
        [field: SerializeField] public PCDepositGroup DepositGroup { get; private set; }
        [SerializeField] private PCCitizenWorkforce Workforce;
        /// <summary>
        /// This holds amounts promised to gatherers for resources stored only locally.
        /// CanGatherMoreResource counts them as occupied heap space, and ReserveResource keeps each
        /// entry at 0 or above.
        /// </summary>
        [SerializeField] private Dictionary<PCResource, int> ReservedResources = new Dictionary<PCResource, int>();

        [SerializeField] private PCResourceStructureInstanceManager StructureResourceManager;
        private PCResourceHeapManager HeapManager => StructureResourceManager.HeapManager;

        /// <summary>
        /// This is the open empty or low range notification, solved when the average deposit level
        /// recovers or when the handler is destroyed.
        /// </summary>
        [SerializeField] private PCNotificationStackableEntity EmptyRangeTaskEntity;

        /// <summary>
        /// The cooldown's callback only clears this field, and OnDestroy unregisters it.
        /// </summary>
        [SerializeField] private PCTimeTickBasedEvent EmptyNotificationCooldown;

        /// <summary>
        /// Raised on every heap change, after the storage states have been refreshed.
        /// </summary>
        [field: SerializeField]
        public event Action OnHeapStateChanged;

        //########### Initialization ############//
        public void Initialize(PCBuildingFunctionAbstract rootFunction, PCCitizenWorkforce workforce)
        {
            base.Initialize(rootFunction);

            Workforce = workforce;
            // Cached because HeapManager and the request-receiver amounts are read through it.
            StructureResourceManager = RootFunction.BuildingInstance.GetStructureInstance().GetStructureResourceManager();

            CollectingRange = GenericFactory.Create<PCBuildingRange>(this);
            CollectingRange.Initialize(RootFunction.BuildingInstance, RootFunction.GetRange(), RootFunction as IRangeClient);
            // The range is registered as a visibility observer at the building's logistic tile.
            RevealRangeTerrain();

            RootFunction.BuildingInstance.ProductionRangeChanged += OnProductionRangeChanged;
        }

        private void RevealRangeTerrain()
        {
            PCTerrainGridTileVisibilityController.RegisterVisibilityObserver(RootFunction.GetRange(), RootFunction.BuildingInstance.LogisticPoint.Tile.GetLogisticPosition());
        }

        private void InitializeDepositGroup()
        {
            // minTile and maxTile are the tiles at the centre's left-bottom and right-top
            // positions of the structure's grid coordinates. They are passed with the active
            // radius to the deposit group.
            PCTerrainGridRangeData rangeData = new PCTerrainGridRangeData(RootFunction.BuildingInstance.GetStructureInstance().GridCoords);
            PCTerrainGridTile minTile = PCTerrainGridController.Instance.GetTile(rangeData.CenterLeftBottomPosition.x, rangeData.CenterLeftBottomPosition.y);
            PCTerrainGridTile maxTile = PCTerrainGridController.Instance.GetTile(rangeData.CenterRightTopPosition.x, rangeData.CenterRightTopPosition.y);

            int radius = CollectingRange.GetActiveRadius();

            // The first call creates the group from deposits filtered by the building mode's
            // deposit list. Later calls detach the old handlers and re-initialize the same group
            // with new bounds.
            if (DepositGroup == null)
            {
                var resourceDepositsFromResources = DepositManager.GetFilteredDeposits(RootFunction.Function.RelatedBuildingMode.Asset.Data.FunctionDepositList);
                DepositGroup = GenericFactory.Create<PCDepositGroup>(this);
                DepositGroup.Initialize(minTile, maxTile, radius, false, false, Workforce, false, resourceDepositsFromResources);
            }
            else
            {
                foreach (PCResourceDepositInstance instance in DepositGroup.DepositInstances)
                {
                    instance.EventResourceValueChanged -= OnResourceValueChanged;
                }

                DepositGroup.ReInitialize(minTile, maxTile, radius);
            }

            // Unsubscribing before subscribing leaves each deposit with a single handler,
            // including deposits that stayed in the group after re-initialization.
            foreach (PCResourceDepositInstance instance in DepositGroup.DepositInstances)
            {
                instance.EventResourceValueChanged -= OnResourceValueChanged;
                instance.EventResourceValueChanged += OnResourceValueChanged;
            }
        }

        //########### Notifications ############//

        private void OnEmptyNotificationCooldown(PCTimeTickBasedEvent tickBasedEvent)
        {
            EmptyNotificationCooldown = null;
        }

        //########### Pausing ############//
        //Disabling of all systems which function while building isn't active (like state checks)
        protected override void OnActivated()
        {
            // An existing group means activation has already run, so heap capacity is not raised a
            // second time.
            if (DepositGroup)
                return;

            // Heap capacity for the function's resources is raised by the activity multiplier, and
            // OnDeactivated lowers it by the same multiplier.
            RootFunction.BuildingInstance.GetStructureInstance().StructureResourceManager.HeapManager.AddHeaps(RootFunction.Function.Resources, Defaults.ActivityHeapCapacityPerResourceMultiply);
            InitializeDepositGroup();
        }

        protected override void OnDeactivated()
        {
            base.OnDeactivated();

            // With no group present, deactivation has already run or activation never did, so
            // capacity is not lowered twice.
            if (!DepositGroup)
                return;

            RootFunction.BuildingInstance.GetStructureInstance().GetHeapManager().DecreaseHeapsCapacities(RootFunction.Function.Resources, Defaults.ActivityHeapCapacityPerResourceMultiply);
            DisposeDepositGroup();
        }

        private void DisposeDepositGroup()
        {
            if (!DepositGroup)
                return;

            foreach (PCResourceDepositInstance depositInstance in DepositGroup.DepositInstances)
            {
                depositInstance.EventResourceValueChanged -= OnResourceValueChanged;
            }

            DepositGroup.Dispose();
            DepositGroup = null;
        }

        protected override void OnPaused()
        {
            base.OnPaused();
            HeapManager.EventAnyHeapResourceChanged -= OnHeapRecourcesChanged;
            ResourceManager.GetState().ResourceValueChanged -= OnResourceInGlobalStorageChanged;
            ResourceManager.GetState().EventResourcesLimitsChanged -= RefreshResourcesStates;

            // FullHeap, LowDeposit and GlobalStockResourcesLimit are removed here and rebuilt by
            // OnUnpaused. NoDeposit is left as it is.
            RootFunction.BuildingInstance.GetStructureInstance().StatesManager.RemoveState(PCStructureStateData.StructureState.FullHeap);
            RootFunction.BuildingInstance.GetStructureInstance().StatesManager.RemoveState(PCStructureStateData.StructureState.LowDeposit);
            RootFunction.BuildingInstance.GetStructureInstance().StatesManager.RemoveState(PCStructureStateData.StructureState.GlobalStockResourcesLimit);
        }

        protected override void OnUnpaused()
        {
            base.OnUnpaused();
            HeapManager.EventAnyHeapResourceChanged += OnHeapRecourcesChanged;
            ResourceManager.GetState().ResourceValueChanged += OnResourceInGlobalStorageChanged;
            ResourceManager.GetState().EventResourcesLimitsChanged += RefreshResourcesStates;

            // The states are recomputed at once instead of waiting for the next storage or deposit
            // event.
            RefreshResourcesStates();
            RefreshLowDepositState();
        }

        //########### Handling resources limits  ############//
        public bool CanGatherMoreResource(PCResource resource, out int availableCount)
        {
            //If resource allows it, it will work with global storage
            if (resource.CheckGlobalAccessFromBuilding(RootFunction.BuildingInstance))
            {
                // For resources with global access, the resource manager's own limit check
                // decides.
                return ResourceManager.CanGatherMoreResource(resource, out availableCount);
            }
            else //otherwise it will work only locally within heaps
            {
                PCResourceHeap heap = HeapManager.GetHeapByResource(resource);
                if (heap == null)
                {
                    availableCount = 0;
                    return false;
                }

                // A resource with no reservation reads as 0.
                ReservedResources.TryGetValue(resource, out int toReserveValue);
                var reservesCount = StructureResourceManager.GetRequestReceiverResourceAmount(resource) + heap.HeapAmount + toReserveValue;
                // Free space is capacity minus the heap amount, the request-receiver amount and
                // the local reservation. Example: capacity 50, heap 30, incoming 10 and reserved 5
                // give 5. Any sum above capacity clamps to 0 and gathering is refused.
                availableCount = Mathf.Max(0, heap.GetCapacity() - reservesCount);
                return availableCount > 0;
            }
        }

        public void ReserveResource(PCResource resource, int count)
        {
            if (resource.CheckGlobalAccessFromBuilding(RootFunction.BuildingInstance))
            {
                // Global reservations go on the resource's IncomingValue, and the negative counts
                // from UnreserveResource lower it.
                resource.IncomingValue += count;
            }
            else
            {
                if (ReservedResources.TryGetValue(resource, out int currentValue))
                {
                    count += currentValue;
                }

                // The local value is clamped at 0. Example: reserved 3 and unreserve 5 gives
                // max(0, -2) = 0.
                ReservedResources[resource] = Mathf.Max(0, count);
            }
        }

        public void UnreserveResource(PCResource resource, int count)
        {
            // Unreserving is a reservation of the negated count, so the same global or local split
            // applies.
            ReserveResource(resource, -count);
        }

        //########### Resource and heap states ############//
        private void RefreshResourcesStates()
        {
            // The global limit state is updated first because GetAndRefreshHeapState asks the
            // states manager about GlobalStockResourcesLimit.
            RefreshGlobalStockLimitState();
            GetAndRefreshHeapState();
        }

        private void RefreshGlobalStockLimitState()
        {
            // The limit state is cleared when the resource manager reports room for the function's
            // resources or when the local heaps are empty. Otherwise it is set.
            if (ResourceManager.CanGatherMoreResources(RootFunction.Function.Resources) || HeapManager.IsEmpty())
            {
                RootFunction.BuildingInstance.GetStructureInstance().StatesManager.RemoveState(PCStructureStateData.StructureState.GlobalStockResourcesLimit);
            }
            else
            {
                RootFunction.BuildingInstance.GetStructureInstance().StatesManager.AddState(PCStructureStateData.StructureState.GlobalStockResourcesLimit);
            }
        }

        private void GetAndRefreshHeapState()
        {
            // FullHeap is set only when some heap is full and the states manager does not report
            // GlobalStockResourcesLimit as the idle state.
            if (HeapManager && HeapManager.IsAnyFull() && !RootFunction.BuildingInstance.GetStructureInstance().StatesManager.IsIdleBuildingState(PCStructureStateData.StructureState.GlobalStockResourcesLimit))
            {
                RootFunction.BuildingInstance.GetStructureInstance().StatesManager.AddState(PCStructureStateData.StructureState.FullHeap);
            }
            else
            {
                RootFunction.BuildingInstance.GetStructureInstance().StatesManager.RemoveState(PCStructureStateData.StructureState.FullHeap);
            }
        }

        private void OnResourceValueChanged(PCResource resource, int value)
        {
            RefreshLowDepositState();
        }

        private void RefreshLowDepositState()
        {
            // Deposit states are left alone while paused, and OnUnpaused calls this method again.
            if (RootFunction.IsPaused())
                return;

            PCStructureInstance structure = RootFunction.BuildingInstance.GetStructureInstance();
            bool sendMessage = false;
            bool isLowDeposit = false;

            if (DepositGroup.DepositInstances.Any())
            {
                float totalPercent = DepositGroup.DepositInstances.Sum(d => d.GetResourcePercent());
                // Example: two deposits at 0.5 and 0.1 give a total of 0.6 and an average of 0.3.
                float averagePercent = totalPercent / DepositGroup.DepositInstances.Count;

                // An open notification is solved once the average rises above 0.2, and the
                // returned entity replaces the field.
                if (averagePercent > 0.2f && EmptyRangeTaskEntity)
                    EmptyRangeTaskEntity = PCBuildingFunctionModuleResourceProduction.SolveEmptyRangeTask(EmptyRangeTaskEntity);

                // A total at or below 0 gives NoDeposit. Otherwise an average at or below
                // LowDepositPercent gives LowDeposit, and anything higher clears both states.
                if (totalPercent <= 0)
                {
                    structure.StatesManager.AddState(PCStructureStateData.StructureState.NoDeposit);
                    structure.StatesManager.RemoveState(PCStructureStateData.StructureState.LowDeposit);
                    sendMessage = true;
                }
                else if (averagePercent <= Defaults.Data.LowDepositPercent)
                {
                    structure.StatesManager.AddState(PCStructureStateData.StructureState.LowDeposit);
                    structure.StatesManager.RemoveState(PCStructureStateData.StructureState.NoDeposit);
                    isLowDeposit = true;
                    sendMessage = true;
                }
                else
                {
                    structure.StatesManager.RemoveState(PCStructureStateData.StructureState.LowDeposit);
                    structure.StatesManager.RemoveState(PCStructureStateData.StructureState.NoDeposit);
                }
            }
            else
            {
                // A range with no deposits at all is reported as NoDeposit.
                structure.StatesManager.AddState(PCStructureStateData.StructureState.NoDeposit);
                structure.StatesManager.RemoveState(PCStructureStateData.StructureState.LowDeposit);
                sendMessage = true;
            }

            // The notification is sent only once the game is ready to play. isLowDeposit tells it
            // whether the deposits are low or gone.
            if (sendMessage && GameManager.IsGameReadyToPlay())
            {
                EmptyRangeTaskEntity = PCBuildingFunctionModuleResourceProduction.TrySentEmptyRangeTask(EmptyRangeTaskEntity, structure, isLowDeposit);
            }
        }

        private void OnResourceInGlobalStorageChanged(PCResource resource)
        {
            RefreshResourcesStates();
        }

        private void OnHeapRecourcesChanged(PCResourceHeapManager heapManager)
        {
            RefreshResourcesStates();
            OnHeapStateChanged?.Invoke();
        }

        //########### Production Range ############//
        private void OnProductionRangeChanged()
        {
            // The radius is set first because InitializeDepositGroup reads the active radius. The
            // group is then rebuilt and the new area revealed.
            CollectingRange.SetRadius(RootFunction.GetRange());

            InitializeDepositGroup();

            RevealRangeTerrain();
        }

        //########### Logistics ############//
        public IOrderedEnumerable<PCLogisticRequest> ScavengeRequestsSort(IEnumerable<PCLogisticRequest> requests)
        {
            // This is the fill fraction per heap resource. Heaps with zero capacity are skipped,
            // so their resource falls back to 0 in the sort.
            Dictionary<PCResource, float> heapsPercent = new Dictionary<PCResource, float>();
            foreach (PCResourceHeap heap in HeapManager.Heaps)
            {
                int capacity = heap.GetCapacity();
                if (capacity > 0)
                {
                    heapsPercent[heap.Resource] = ((float)heap.HeapAmount / capacity);
                }
            }

            // Requests are sorted by the fill of the heap for their first resource, emptiest
            // first. Non-scavenge requests and resources without an entry count as 0. Ties go to
            // the provider nearest by squared tile-index distance.
            return requests.OrderBy(request =>
            {
                var scavengeRequest = request as PCLogisticRequestScavenge;
                float percent = 0;
                if (scavengeRequest != null && !scavengeRequest.ResourcesToScavenge.IsEmpty())
                {
                    heapsPercent.TryGetValue(scavengeRequest.ResourcesToScavenge.ValueByResource.First().Key, out percent);
                }

                return percent;
            }).ThenBy(r =>
                (RootFunction.BuildingInstance.LogisticPoint.TilePosIndex - r.GetProvider().LogisticPoint.TilePosIndex).sqrMagnitude);
        }

        public override void OnDestroy()
        {
            //destroying while is playing
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                // The open empty-range notification is solved so that it does not remain after the
                // handler is gone.
                if (EmptyRangeTaskEntity)
                {
                    PCBuildingFunctionModuleResourceProduction.SolveEmptyRangeTask(EmptyRangeTaskEntity);
                    EmptyRangeTaskEntity = null;
                }

                //Events unsub
                if (ResourceManager && ResourceManager.GetState())
                {
                    // These are the storage subscriptions OnUnpaused adds. They are removed here
                    // for a handler destroyed while unpaused.
                    ResourceManager.GetState().EventResourcesLimitsChanged -= RefreshResourcesStates;
                    ResourceManager.GetState().ResourceValueChanged -= OnResourceInGlobalStorageChanged;
                }

                if (EmptyNotificationCooldown)
                {
                    EmptyNotificationCooldown.Unregister(OnEmptyNotificationCooldown);
                    EmptyNotificationCooldown = null;
                }

                if (HeapManager)
                {
                    HeapManager.EventAnyHeapResourceChanged -= OnHeapRecourcesChanged;
                }

                if (RootFunction is IRangeClient)
                {
                    // Removes the range-change subscription made in Initialize.
                    RootFunction.BuildingInstance.ProductionRangeChanged -= OnProductionRangeChanged;
                }

                //Collecting range dispose
                if (CollectingRange)
                {
                    CollectingRange.Dispose();
                }

                // Detaches the deposit handlers and disposes the group. It does nothing if
                // deactivation has already disposed it.
                DisposeDepositGroup();
            }

            base.OnDestroy();
        }
    }
}
