/*
 * Carries a resource out of the global stock into one supply of a structure, such as construction
 * materials or production inputs. StartRequested takes the load from stock once. CompletedRequest
 * adds it to the supply, then has the executor wait for the remaining construction materials, move
 * on to an idle heap pickup at the same provider, or be released. Canceled or Dispose refund the
 * stock, and CanBeExecuted and Weight use the supply's structure to limit and rank the request.
 */
namespace PC.Logistics
{
	using Buildings;
	using Citizens;
	using Logistics;
	using System.Linq;
	using UnityEngine;
	using IXRANEX;
	using Zenject;

	public class PCLogisticRequestResourceToSupply : PCLogisticRequestResource
    {
		[Inject]
		private PCCitizenScheduleManager SchedulerManager;
		[Inject]
		private PCResourceSet.Factory ResourceSetFactory;
		[Inject]
		private PCDefaults Defaults;

		public PCResourceSupply Supply;

		[SerializeField]
		private bool hasSupplies;

		public override ILogisticPoint Provider => this.Supply.Provider;

		private PCStructureInstance StructureInstance => this.Provider.LogisticPoint.StructureInstance;

		public void Initialize(PCResource resource, int executingAmount, ELogisticRequestDirection toProvider, PCResourceSupply pcResourceSupply, ERequestConstrain? constrains = null)
		{
			this.Supply = pcResourceSupply;

			base.Initialize(resource, executingAmount, toProvider, constrains);
		}

		protected override void StartRequested()
		{
			base.StartRequested();

			int availableCapacity = this.Resource.GetResourceRequestCapacity(this.Executor.Citizen);

			// The load is the goal amount, capped by unreserved stock and then by the citizen's
			// request capacity. Example: goal 10, stock 6, capacity 4 gives 4.
			int amount = this.Resource.GetResourceValueWithoutReserved() >= this.GoalAmount
				? this.GoalAmount
				: this.Resource.GetResourceValueWithoutReserved();

			amount = amount > availableCapacity ? availableCapacity : amount;

			// StartRequest runs again when the executor reaches the source; the load taken from
			// stock on the first run stays the executing amount.
			if (this.hasSupplies is false)
			{
				this.SetExecutingAmount(amount);
				PCStructureInstance instance = this.StructureInstance;

				this.hasSupplies = true;
				// The load leaves the global stock here, labelled with the target's asset ID, and
				// the supply is then asked for further requests.
				Resource.ChangeResourceValue(-amount, new System.Tuple<string, string>(EResourceChangeSourceType.Supply.ToString(), "Supply started. To: " + (instance ? instance.GetAssetID() : "")));
				this.Supply.TryToGenerateRequest(this.RequestsConstrains);
			}
		}

		protected override void CompletedRequest()
		{
			base.CompletedRequest();

			this.Supply.RecentlyUsedWeightController.RefreshRecentlyServicedWeight();

			// This check runs before the load is added to the supply, so the material check has to
			// count this request's own load among the incoming ones.
			bool waitForConstructionMaterials = this.WaitForConstructionMaterials();
			// Outside the work phase, with no waiting and no active emergency shift, the executor
			// is released at the end unless it has been reassigned.
			bool releaseExecutor = waitForConstructionMaterials is false
			                       && this.SchedulerManager.Phase != "Phase_Work"
			                       && (this.Executor.Citizen.Workplace == null ||
			                           this.Executor.Citizen.Workplace.IsEmergencyShiftActive is false);

			int amount = this.ExecutingAmount;

			if (this.hasSupplies)
			{
				this.hasSupplies = false;
				this.Supply.AddResource(amount, true);

				// An overfull supply pushes its excess onto heaps.
				if (this.Supply.SupplyAmount > this.Supply.SupplyCapacity)
				{
					this.Provider.LogisticPoint.StructureInstance.StructureResourceManager.TransferOverloadedSuppliesToHeaps();
				}
			}

			// A builder left waiting is neither reassigned nor released.
			if (waitForConstructionMaterials is false)
			{
				var requests =
					this.GetProvider() == null
						? null
						: this.GetProvider()
							.Requests.Where(request =>
								request is PCLogisticRequestResourceFromHeap &&
								request.Direction == ELogisticRequestDirection.ToProvider &&
								request.Executor == null).Cast<PCLogisticRequestResourceFromHeap>();

				if (requests != null)
				{
					PCLogisticRequest request = null;

					// Prefers a resource whose unassigned heap requests have none in progress,
					// choosing the group whose first request has the biggest heap; otherwise it
					// takes any request not in progress that has the biggest heap.
					var groupsResourceNeed = requests.GroupBy(r => r.Resource)
						.Where(g => g.Any(gr => gr.State == ELogisticRequestState.InProgress) is false).ToList();

					if (groupsResourceNeed.Count > 0)
					{
						request = groupsResourceNeed.OrderByDescending(g => g.FirstOrDefault().Heap.HeapAmount)
							.FirstOrDefault().FirstOrDefault();
					}

					// Get requests with the biggest heaps
					if (request == null)
					{
						request = requests.OrderByDescending(r => r.Heap.HeapAmount)
							.FirstOrDefault(r => r.State != ELogisticRequestState.InProgress);
					}

					if (request)
					{
						// The executor is released and at once handed the chosen heap request, and
						// the method returns before the phase-based release.
						this.Executor.Release(false, false);
						this.Executor.ExecutorBase.TryToAssignRequest(request, this.Executor);
						return;
					}
				}
			}

			if (releaseExecutor)
			{
				this.Executor.Release(true);
			}
		}

		// In case of construction we have to wait for all materials before releasing worker
		private bool WaitForConstructionMaterials()
		{
			// Only builder requests on a construction command that is neither running nor finished
			// can wait.
			if (this.RequestsConstrains != ERequestConstrain.Builder
			    || this.Provider.LogisticPoint.StructureInstance.GetStructureContent() is not
				    PCConstructionProductionCycleCommand { IsConstructionRunning: false, IsProductionFinished: false }
				        productionCycle)
			{
				return false;
			}

			var supplyManager = this.Provider.LogisticPoint.StructureInstance.GetSupplyManager();

			var logisticProvider = this.Provider.LogisticPoint.StructureInstance.GetSupplyManager().RequestProvider;

			var missingBuildingResources = supplyManager.GetMissingResources(productionCycle.GetMaterials());
			// There is nothing to wait for when the cycle already runs or no material is missing,
			// and then no incoming executors are counted.
			var releaseWaitingExecutorCondition = productionCycle.IsRunning() || missingBuildingResources.IsEmpty();

			var incomingExecutorsCount = 0;

			if (!releaseWaitingExecutorCondition && !missingBuildingResources.IsEmpty())
			{
				// Loads still on their way, this one included, are taken off the missing set.
				// Example: 4 wood missing while this request carries 4 leaves nothing missing, so
				// the executor may queue.
				PCResourceSet incomingResources =
					this.GetIncomingResources(logisticProvider, ERequestConstrain.Builder, out incomingExecutorsCount);
				missingBuildingResources.SubFromAnother(incomingResources);
				// The temporary set is destroyed right after use.
				VMScriptableObject.DestroyImmediate(incomingResources);
				missingBuildingResources.RemoveAllEmpty();
				releaseWaitingExecutorCondition = missingBuildingResources.IsEmpty();
			}

			// Returns true only when the materials are covered and the queue accepts the executor,
			// which then no longer returns to base on its own.
			if (!releaseWaitingExecutorCondition
			    || productionCycle.WaitingExecutorsQueue.TryToAddExecutorReadyToWork(this.Executor,
				    incomingExecutorsCount) is false)
			{
				return false;
			}

			this.Executor.AutoBaseReturn = false;
			return true;
		}

		/// <summary>
		/// Sums ExecutingAmount per resource over in-progress requests toward the provider that
		/// share the given constraint, plus this request when its constraint matches, and counts
		/// them. The caller owns the returned set and must destroy it.
		/// </summary>
		private PCResourceSet GetIncomingResources(PCLogisticRequestProvider provider,
			ERequestConstrain constrain, out int incomingExecutors)
		{
			var incomingRequests = provider.Requests
				.Where(r => r is PCLogisticRequestResourceToSupply request
				            && (request.State == ELogisticRequestState.InProgress || request == this)
				            && request.RequestsConstrains == constrain && request.ToProvider())
				.Cast<PCLogisticRequestResourceToSupply>();

			incomingExecutors = 0;
			var incomingResources = ResourceSetFactory.Create();

			foreach (var incomingRequest in incomingRequests)
			{
				++incomingExecutors;
				incomingResources.AddResource(incomingRequest.Resource, incomingRequest.ExecutingAmount, 1);
			}

			return incomingResources;
		}

		/// <summary>
		/// Refunds the held load to global stock; clearing the flag keeps Dispose from refunding it
		/// again.
		/// </summary>
		protected override void Canceled()
        {
            base.Canceled();

			if (this.hasSupplies)
			{
				var instance = this.StructureInstance;

				this.hasSupplies = false;
				Resource.ChangeResourceValue(this.ExecutingAmount, new System.Tuple<string, string>(EResourceChangeSourceType.Supply.ToString(), "Supply cancelled. To: " + (instance ? instance.GetAssetID() : "")));
			}
        }

		public override void Dispose()
		{
			if (this.hasSupplies)
			{
				PCStructureInstance instance = this.StructureInstance;

				this.hasSupplies = false;
				Resource.ChangeResourceValue(this.ExecutingAmount, new System.Tuple<string, string>(EResourceChangeSourceType.Supply.ToString(), "Supply ended. To: " + (instance ? instance.GetAssetID() : "")));
			}

			base.Dispose();
		}

		/// <summary>
		/// Refused when the amount worth carrying is zero or exceeds unreserved stock, or when a
		/// building already has an in-progress delivery of this resource.
		/// </summary>
		public override bool CanBeExecuted(PCLogisticRequestExecutor potentialExecutor = null)
        {
            if (!base.CanBeExecuted(potentialExecutor))
                return false;

			var structureInstance = this.StructureInstance;

			PCBuildingInstance building = structureInstance.GetStructureContent() as PCBuildingInstance;

			var providerAmount = this.Resource.GetResourceValueWithoutReserved() >= this.GoalAmount
				? this.GoalAmount
				: this.Resource.GetResourceValueWithoutReserved();

			if (building)
			{
				// For a production building that needs this resource, the amount is capped by what
				// the recipe still lacks after the supply and porter loads in progress. Example:
				// needs 10, supply holds 4 and 3 are incoming, which gives 3.
				if ( building.ActiveFunction is PCBuildingFunctionResourceProduction func && func.GetProductionSubmodule()
						 .GetMaterials.ValueByResource.TryGetValue(this.Resource, out var max))
				{
					var supplyManager = structureInstance.GetSupplyManager();

					max -= supplyManager.GetSupplyByResource(this.Resource).SupplyAmountWithoutReserved;
					
					if (max > 0)
					{
						int incomingRequestsCount;

						PCResourceSet incomingRequests =
							this.GetIncomingResources(this.GetProvider(), ERequestConstrain.Porter, out incomingRequestsCount);

						if (incomingRequests.ValueByResource.TryGetValue(this.Resource, out var incomingRequestsValue))
						{
							max -= incomingRequestsValue;
						}

						VMScriptableObject.DestroyImmediate(incomingRequests);
					}

					providerAmount = Mathf.Min(providerAmount, max);
				}
			}

			// Without a potential executor, the capacity is asked for a null citizen.
			int availableCapacity = this.Resource.GetResourceRequestCapacity(potentialExecutor ? potentialExecutor.Citizen : null);

			providerAmount = Mathf.Min(providerAmount, availableCapacity);

			if (providerAmount <= 0 || this.Resource.GetResourceValueWithoutReserved() < providerAmount)
			{
				return false;
			}

			if (building &&
				this.GetProvider().Requests.Any(r => r.Direction == ELogisticRequestDirection.ToProvider && r.State == ELogisticRequestState.InProgress && r is PCLogisticRequestResource requestResource && requestResource.Resource == this.Resource))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Buildings get the insufficient-materials bonus when an access point's supply is empty or
		/// a production input falls short, plus the recent service weight. Builder requests on a
		/// priority provider add the construction base and a priority centred on zero.
		/// </summary>
		public override float Weight
		{
			get
			{
				int weight = 0;

				PCStructureContent structureContent = this.GetProvider().LogisticPoint.StructureInstance.GetStructureContent();

				if (structureContent is PCBuildingInstance building)
				{
					if (building.ActiveFunction is PCBuildingFunctionAccessPoint)
					{
						if (this.Supply.SupplyAmount == 0)
						{
							weight += this.Defaults.Data.TransportSupplyInsufficientMaterials;
						}
					}
					else if (building.ActiveFunction is PCBuildingFunctionResourceProduction func && func
						  .GetProductionSubmodule().GetMaterials.ValueByResource.TryGetValue(this.Resource, out var value)
						  && value > this.Supply.SupplyAmount)
					{
						weight += this.Defaults.Data.TransportSupplyInsufficientMaterials;
					}

					weight += this.Supply.RecentlyUsedWeightController.RecentlyServicedWeight;
				}
				else if ( this.RequestsConstrains == ERequestConstrain.Builder &&
				         structureContent is IPCLogisticPriorityProvider {  } priorityProvider )
				{
					weight += this.Defaults.Data.ConstructionBase;
					// Example: with 5 priority levels, floor(2.5) is 2, so priority 4 adds 2 and
					// priority 0 subtracts 2.
					weight += priorityProvider.LogisticPriority.GetPriority(true)
					           - Mathf.FloorToInt(this.Defaults.WorkforcePrioritiesCount / 2f);
				}

				this.LastCalculatedWeight = weight;
				return weight;
			}
		}
    }
}
