/*
 * Carries a load from a resource heap to wherever the resource belongs once a citizen delivers it:
 * the global stock, a moving building's local stock, a building's supplies or heap, travelers, a
 * cluster's citizens, or a tech perk unlock. Initialize ties the request to the heap and its
 * provider. It also works out whether the load comes from a stock building and whether the source
 * counts as deconstruction. StartRequested sizes the load through CalculateExecutableAmount, takes
 * it off the heap once and may raise the resource's incoming value. CompletedRequest, Canceled and
 * Dispose each settle that load at most once, guarded by hasSupplies, and loot room held through
 * HoldRoomForLoot is released by FreeRoomForLoot when a pickup starts or the request ends.
 */
namespace PC.Logistics
{
    using Buildings;
    using Citizens;
    using Citizens.Needs;
    using Logistics;
    using System.Collections.Generic;
    using System.Linq;
    using TechTree;
    using UnityEngine;
    using Zenject;
    using PC.Quests;

    public class PCLogisticRequestResourceFromHeap : PCLogisticRequestResource
    {
        [Inject]
        private PCDefaults Defaults;
        [Inject]
        private PCResourceManager ResourceManager;
        [Inject]
        private PCClusterManager ClusterManager;
        [Inject]
        private PCCitizenNeedsDataManager NeedsDataManager;
        [Inject]
        private PCQuestManager QuestManager;

        /// <summary>
        /// True from the moment StartRequested takes the load off the heap until it is settled;
        /// completion, cancel and dispose check it and clear it, so the load is never delivered or
        /// returned twice.
        /// </summary>
        [SerializeField]
        private bool hasSupplies;

        public enum ESourceType
        {
            Production, ScavengeProduction, Scavenge, Deconstruction
        }

        public PCResourceHeap Heap;
        /// <summary>
        /// Set in Initialize when the heap's provider is a building whose active function is a
        /// stock provider; it caps the load by free supply room, stops completed loads from
        /// creating travelers, and is passed negated to TransferResourcesToSupplies.
        /// </summary>
        [SerializeField]
        private bool TakenFromStock;
        [SerializeField]
        private EResourceChangeSourceType BalanceType;
        public PCLogisticRequestResourceFromHeap.ESourceType SourceType = PCLogisticRequestResourceFromHeap.ESourceType.Production;

        /// <summary>
        /// Records whether StartRequested raised the resource's incoming value, so the undo in
        /// completion, cancel and dispose matches it.
        /// </summary>
        [SerializeField] private bool UsedAsIncoming;
        // Room in stock held for the loot that a scavenger let go outside the work shift left on the heap.
        [SerializeField] private IPCBuildingFunctionModuleResourceLimitHandlerProvider LootRoomHandler;
        /// <summary>
        /// Total amount held through HoldRoomForLoot; zero means there is nothing to free.
        /// </summary>
        [SerializeField] private int LootRoom;
        /// <summary>
        /// Chooses how FreeRoomForLoot releases the hold: by lowering the incoming value, or by
        /// unreserving in the handler.
        /// </summary>
        [SerializeField] private bool LootRoomIsIncoming;

        public override ILogisticPoint Provider
        {
            get
            {
                return GetProvider();
            }
        }

		public void Initialize(PCResource resource, int heapAmount, ELogisticRequestDirection fromProvider, PCResourceHeap pcResourceHeap, ERequestConstrain? constarains = null)
		{
			this.Heap = pcResourceHeap;

			// TakenFromStock is read through the heap's manager directly, before SetProvider runs.
			this.TakenFromStock = this.Heap.Manager.GetProvider().LogisticPoint.StructureInstance.GetStructureContent() as PCBuildingInstance is { } building && building.ActiveFunction is IPCBuildingFunctionModuleStockProvider;

			this.SetProvider(this.Heap.Manager.GetProvider());

			// A provider with no structure content, with a deconstruction command, or with a
			// construction command lacking a production cycle marks the load as Deconstruction.
			// That changes quest counting and porter handling, and it skips the gather-capacity
			// check that only Production loads get.
			if (this.Provider != null && this.Provider.LogisticPoint.StructureInstance != null
			    && (this.Provider.LogisticPoint.StructureInstance.GetStructureContent() == null
			        || this.Provider.LogisticPoint.StructureInstance.GetStructureContent() is PCDeconstructionCommand
			        || this.Provider.LogisticPoint.StructureInstance.GetStructureContent() is
				        PCConstructionProductionCycleCommand { } productionShell && !productionShell.GetProductionCycle()))
			{
				this.SourceType = ESourceType.Deconstruction;
			}

			base.Initialize(resource, heapAmount, fromProvider, constarains);
		}

		public override bool CanBeExecuted(PCLogisticRequestExecutor potentialExecutor = null)
        {
            if (!base.CanBeExecuted(potentialExecutor))
                return false;

            // Production loads, except those from a deconstruction production cycle, are refused
            // while the resource manager reports no room to gather more of this resource.
            if (this.SourceType == PCLogisticRequestResourceFromHeap.ESourceType.Production && this.Provider.LogisticPoint.StructureInstance.GetStructureContent() is PCDeconstructionProductionCycleCommand == false && !this.ResourceManager.CanGatherMoreResource(this.Resource, out var resourceBalanceCapacity))
                return false;

            // On a building, the job is refused when in-progress incoming jobs already match or
            // exceed the number, above zero, of resources that have incoming jobs but none running.
            if (this.Provider.LogisticPoint.StructureInstance.GetStructureContent() is PCBuildingInstance)
            {
                PCLogisticRequestProvider provider = this.GetProvider();
                List<IGrouping<PCResource, PCLogisticRequest>> idleResourceGroups = provider.Requests.Where((PCLogisticRequest r) => r.Direction == ELogisticRequestDirection.ToProvider && r is PCLogisticRequestResource).GroupBy((PCLogisticRequest r) => (r as PCLogisticRequestResource).Resource).Where((IGrouping<PCResource, PCLogisticRequest> g) => !g.Any((PCLogisticRequest gr) => gr.State == ELogisticRequestState.InProgress)).ToList();
                if (idleResourceGroups.Count > 0 && provider.Requests.Count((PCLogisticRequest r) => r.Direction == ELogisticRequestDirection.ToProvider && r.State == ELogisticRequestState.InProgress) >= idleResourceGroups.Count)
                    return false;
            }

			return true;
		}

		/// <summary>
		/// Returns the largest load the assigned executor may take now. It starts from the heap
		/// amount and caps it by free room in the executor building's supply when the load is taken
		/// from stock, then by the citizen's request capacity, and for production by the resource
		/// balance capacity. Example: heap 10, supply capacity 8 holding 5 gives 3, request
		/// capacity 5 keeps 3, balance capacity 2 gives 2.
		/// </summary>
		public int CalculateExecutableAmount()
		{
			if (this.Executor is null) return 0;

			int max = Heap.HeapAmount;

			if (this.TakenFromStock
			    && this.Executor.ExecutorBase.RelatedWorkforce.GetWorkforceProvider() is PCBuildingInstance { } building)
			{
				if (building.ActiveFunction is IPCBuildingFunctionModuleStockProvider { } provider)
				{
					var capacity = 0;

					// With no supply for this resource the capacity stays 0, so nothing can be
					// taken.
					if (provider.StockModule.SupplyManager.GetSupplyByResource(this.Resource) is { } supply)
					{
						capacity = supply.SupplyCapacity - supply.SupplyAmount;
					}

					max = Mathf.Min(max, capacity);
				}
			}

			int availableCapacity = Resource.GetResourceRequestCapacity(Executor.Citizen);

			if (max > availableCapacity)
			{
				max = availableCapacity;
			}

			if (this.SourceType == PCLogisticRequestResourceFromHeap.ESourceType.Production && this.Provider.LogisticPoint.StructureInstance.GetStructureContent() is PCDeconstructionProductionCycleCommand == false)
			{
				if (!this.ResourceManager.CanGatherMoreResource(this.Resource, out var resourceBalanceCapacity))
				{
					max = 0;
				}

				max = Mathf.Min(resourceBalanceCapacity, max);
			}

			return max;
		}

		/// <summary>
		/// Production and deconstruction loads count as incoming when the executor does not work
		/// from a building.
		/// </summary>
		private bool IsHandledByPorter =>
			SourceType == ESourceType.Production || SourceType == ESourceType.Deconstruction;

		protected override void StartRequested()
        {
            base.StartRequested();

			int amount = CalculateExecutableAmount();

			// The guard makes the heap give up its load only once, even if StartRequested runs
			// again.
			if (!this.hasSupplies)
			{
				SetExecutingAmount(amount);

				// With nothing to take, the heap, the incoming value and any loot hold are left
				// untouched.
				if (amount == 0)
				{
					this.hasSupplies = false;
					return;
				}

				if (this.Executor.ExecutorBase.RelatedWorkforce.GetWorkforceProvider() is PCBuildingInstance building)
				{
					this.UsedAsIncoming = this.Resource.CheckGlobalAccessFromBuilding(building);
				}
				else
				{
					this.UsedAsIncoming = this.IsHandledByPorter;
				}

				if (this.UsedAsIncoming)
				{
					// Must be undone in CompletedRequest, Canceled or Dispose with the same
					// ExecutingAmount, so that amount must not change in between.
					this.Resource.IncomingValue += this.ExecutingAmount;
				}
				// The load now counts as incoming, so the room held for the loot is freed.
				this.FreeRoomForLoot();

				this.BalanceType = this.Heap.IsFromProductionActivity()
					? EResourceChangeSourceType.ProductionSupply
					: EResourceChangeSourceType.Scavenge;

				this.Heap.TakeResource(amount, true, this.RequestsConstrains);

				// Unity's object check skips the refresh when the heap has been destroyed.
				if (this.Heap)
				{
					this.Heap.RecentlyUsedWeightController.RefreshRecentlyServicedWeight();
				}

				this.hasSupplies = true;
			}
        }

        /// <summary>
        /// Tries destinations in order and stops at the first that fits: a tech resource unlocks
        /// its perk, a non-global resource goes to a moving building's local stock, and a stock
        /// building keeps resources it cannot reach globally in its supplies. A human resource with
        /// no stock building joins a cluster in range, and everything else goes to the global stock
        /// or to the building's own heap.
        /// </summary>
        protected override void CompletedRequest()
        {
            base.CompletedRequest();

			if (this.hasSupplies is false)
				return;

			if (this.UsedAsIncoming)
			{
				this.Resource.IncomingValue -= this.ExecutingAmount;
			}

			this.hasSupplies = false;

			PCBuildingInstance building = this.Executor.ExecutorBase.RelatedWorkforce.GetWorkforceProvider() as PCBuildingInstance;

			this.Executor.Citizen.TokensController.ExecuteTokens(building != null ? building.GetStructureInstance() : null, new List<PCCitizen> { this.Executor.Citizen });

			this.UpdateQuestsProgresses();

			// A tech resource is used up by the unlock and is not added to any stock.
			if (this.ResourceManager.IsTechResource(this.Resource, out PCTechTreePerk techTreePerk))
			{
				techTreePerk.TryUnlock(false, true, false);
				return;
			}

			if (!Resource.Asset.Data.IsGlobal && this.Executor.ExecutorBase.RelatedWorkforce.GetWorkforceProvider() is PCMovingBuildingInstance movingBuilding)
			{
				movingBuilding.AddToLocalStock(this.Resource, ExecutingAmount);
				return;
			}

			if (building != null && building.ActiveFunction is IPCBuildingFunctionModuleStockProvider provider)
			{
				// Travelers are created only for loads not taken from stock. This branch does not
				// return, so a human resource still reaches the supply transfer or the global
				// stock below.
				if (this.ResourceManager.IsHumanResource( Resource, out PCCitizenTribe tribe ) && building.ActiveFunction is IPCBuildingFunctionModuleTravelersHolderProvider travelersHolder)
				{
					if (!this.TakenFromStock)
						travelersHolder.TravelersHolderModule.CreateAndAddTravelers(tribe, this.ExecutingAmount, false);
				}

				if (Resource.CheckGlobalAccessFromBuilding(building) is false)
				{
					provider.StockModule.TransferResourcesToSupplies(this.Resource, this.ExecutingAmount, !this.TakenFromStock);
					return;
				}
			}
			else if (this.ResourceManager.IsHumanResource(this.Resource, out PCCitizenTribe rescuedTribe))
			{
				PCCluster cluster = this.ClusterManager.GetClusterWithTileInRange(this.Executor.ExecutorBase.LogisticPoint.Tile);

				if (cluster)
				{
					// When no cluster is in range of the executor's tile, the rescued citizens are
					// not added, but the method still returns.
					cluster.ClusterCitizenManager.AddCitizens(rescuedTribe.TribeCitizensManager.AddCitizens(this.ExecutingAmount), "Rescued");
				}

				return;
			}

			// The else branch is reached only with a building that lacks global storage access and
			// a non-global resource, so building is never null there.
			if (building != null && building.HasAccessToGlobalStorage || building == null || Resource.Asset.Data.IsGlobal)
			{
				bool executorCanGatherResourcesToSupply = building != null && building.HasAccessToGlobalStorage;

				if (executorCanGatherResourcesToSupply)
				{
					this.Executor.Citizen.StatusManager.ActivateScavengerStatuses();
					this.Executor.Citizen.NeedManager.ActivateScavengerNeedsValues();
				}

				// The source label becomes the provider's name key when its structure instance is
				// null or destroyed, and its asset ID otherwise; with no provider it keeps this
				// text.
				string from = "Small deposit";

				if (this.Provider != null)
				{
					if (this.Provider.LogisticPoint.StructureInstance == false)
					{
						from = this.Provider.LogisticPoint.StructureInstanceNameKey;
					}
					else
					{
						from = this.Provider.LogisticPoint.StructureInstance.GetAssetID();
					}
				}

				Resource.ChangeResourceValue(ExecutingAmount, new System.Tuple<string, string>(SourceType.ToString(), from));
			}
			else
			{
				building.GetStructureInstance().StructureResourceManager.HeapManager.AddResourcesToHeap(Resource, ExecutingAmount, true, true, true);
			}
		}

        /// <summary>
        /// Production loads add no quest progress; each of the other three source types feeds its
        /// own counter with the executing amount.
        /// </summary>
        private void UpdateQuestsProgresses()
        {
	        switch (SourceType)
	        {
		        case ESourceType.Production: return;
		        case ESourceType.Deconstruction:
			        QuestManager.GetState().QuestsProgresses.IncreaseGainedResource(Resource, ExecutingAmount);
			        break;
		        case ESourceType.ScavengeProduction:
			        QuestManager.GetState().QuestsProgresses.IncreaseProducedResource(Resource, ExecutingAmount);
			        break;
		        case ESourceType.Scavenge:
			        QuestManager.GetState().QuestsProgresses.IncreaseScavengedResource(Resource, ExecutingAmount);
			        break;
	        }
        }

        /// <summary>
        /// Keeps room in stock for loot left on the heap until a pickup counts it as incoming.
        /// </summary>
        public void HoldRoomForLoot(IPCBuildingFunctionModuleResourceLimitHandlerProvider handler, int amount)
        {
            this.LootRoomHandler = handler;
            this.LootRoom += amount;
            // Each call adds to LootRoom but keeps only the latest handler and incoming flag,
            // which FreeRoomForLoot then applies to the whole amount.
            this.LootRoomIsIncoming = handler is PCBuildingFunctionAbstract function && this.Resource.CheckGlobalAccessFromBuilding(function.BuildingInstance);
            handler.ResourceLimitHandler.ReserveResource(this.Resource, amount);
        }

        private void FreeRoomForLoot()
        {
            if (this.LootRoom > 0)
            {
                // A hold on the incoming value is undone there, as the handler's building may be gone.
                if (this.LootRoomIsIncoming)
                    this.Resource.IncomingValue -= this.LootRoom;
                else
                    this.LootRoomHandler.ResourceLimitHandler.UnreserveResource(this.Resource, this.LootRoom);
                // Zeroing makes the later calls from Canceled or Dispose do nothing.
                this.LootRoom = 0;
            }
        }

        /// <summary>
        /// Frees any loot hold and puts a held load back on the heap, undoing its incoming value
        /// first; clearing hasSupplies keeps a later Dispose from returning it again.
        /// </summary>
        protected override void Canceled()
        {
            base.Canceled();
            this.FreeRoomForLoot();

			if (this.hasSupplies)
			{
				this.hasSupplies = false;
				if (this.UsedAsIncoming)
					this.Resource.IncomingValue -= this.ExecutingAmount;
				this.Heap.AddResource(this.ExecutingAmount, true);
			}
        }

		/// <summary>
		/// Settles the loot hold and the held load the same way as Canceled, before the base
		/// dispose.
		/// </summary>
		public override void Dispose()
		{
			this.FreeRoomForLoot();
			if (this.hasSupplies)
			{
				this.hasSupplies = false;
				if (this.UsedAsIncoming)
					this.Resource.IncomingValue -= this.ExecutingAmount;
				this.Heap.AddResource(this.ExecutingAmount, true);
			}

			base.Dispose();
		}

		/// <summary>
		/// Adds up bonuses from the defaults: depleted stock, a primary need short of this
		/// resource, and then either an unfinished deconstruction cycle or a full heap plus its
		/// recently serviced weight. Example: a depleted resource on a full heap scores
		/// DeliveryWHResourceDepleated plus DeliveryHeapFull plus the recent weight.
		/// </summary>
		public override float Weight
		{
			get
			{
				int weight = 0;

				// A resource the manager cannot find counts as depleted, and so does one with
				// nothing unreserved.
				if ( ResourceManager.TryGetResource( this.Resource.GetId(), out PCResource local ) is false || local.GetResourceValueWithoutReserved() == 0 )
				{
					weight += Defaults.Data.DeliveryWHResourceDepleated;
				}

				if ( NeedsDataManager.GetState().HasPrimaryNeedsWithResourceDeficit(this.Resource) )
				{
					weight += Defaults.Data.DeliveryWHResourceNeed;
				}

				if (this.GetProvider().LogisticPoint.StructureInstance.GetStructureContent() is PCDeconstructionProductionCycleCommand deconstructionCommand)
				{
					if (deconstructionCommand.GetProductionCycle().Done is false)
					{
						weight += this.Defaults.Data.DeliveryHeapNeedsEmptying;
					}
				}
				else
				{
					if (this.Heap != null)
					{
						if (this.Heap.IsFull())
						{
							weight += this.Defaults.Data.DeliveryHeapFull;
						}

						weight += this.Heap.RecentlyUsedWeightController.RecentlyServicedWeight;
					}
				}

				this.LastCalculatedWeight = weight;

				return weight;
			}
		}
    }
}
