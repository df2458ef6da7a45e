/*
 * Keeps a building's own stock of resources in supplies and heaps reached through the structure's
 * resource manager, and moves resources in and out of it. Whether a warehouse building serves the
 * same cluster decides the path: with one, increases come from global resources via this
 * building's heaps, and decreases go back to heaps. Without one, increases are pulled from other
 * stock providers in the cluster. Reservation counters plus the structure's current totals are
 * checked against limits from Defaults, and every supply change refreshes the rations warning and
 * limit states. Initialize must run before anything else, because SupplyManager and HeapManager
 * read through the manager it assigns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.Logistics;
using PC.TerrainGrid;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC{
public class PCBuildingFunctionModuleStock : PCBuildingFunctionModuleAbstract, IPCBuildingFunctionModuleResourceLimitHandler{
	[Inject] private PCResourceManager ResourceManager;
	[Inject] private IResourceRequestManager RequestManager;
	[Inject] private PCDefaults Defaults;
	[Inject] private PCBuildingManager BuildingManager;
	/// <summary>
	/// Overwritten in Initialize with the structure's manager, so the serialized value is replaced
	/// at startup.
	/// </summary>
	[SerializeField] private PCResourceStructureInstanceManager StructureResourceManager;
	public PCResourceSupplyManager SupplyManager => StructureResourceManager.SupplyManager;
	public PCResourceHeapManager HeapManager => StructureResourceManager.HeapManager;
	/// <summary>
	/// Raised by RequestIncreaseResource with the final, possibly clamped, count when a human
	/// resource is taken from other stocks.
	/// </summary>
	[field: SerializeField] public event Action<PCCitizenTribe, int> EventTransferredHumanResourcesFromOtherStock;
	/// <summary>
	/// Raised by DecreaseResource when a human resource is consumed from supply instead of being
	/// moved to heaps.
	/// </summary>
	[field: SerializeField] public event Action<PCCitizenTribe, int> EventDecreasedHumanResource;
	/// <summary>
	/// Recomputed from all current supplies in RefreshRationsWarningStatus.
	/// </summary>
	[field: SerializeField] public int DayRations { get; private set; }
	/// <summary>
	/// Pending reservations made through ReserveResource and cleared through UnreserveResource.
	/// They cover only resources without global access from this building.
	/// </summary>
	[SerializeField] private int _ReservedTravelers = 0;
	[SerializeField] private int _ReservedResources = 0;
	/// <summary>
	/// Pending reservations plus the structure's current total for the same flags, so this counts
	/// both incoming and held amounts against the limit.
	/// </summary>
	[SerializeField] public int ReservedTravelers => _ReservedTravelers + StructureResourceManager.GetResourcesTotalAmount(true);
	[SerializeField] public int ReservedResources => _ReservedResources + StructureResourceManager.GetResourcesTotalAmount(false, true);
	public override void Initialize(PCBuildingFunctionAbstract rootFunction){
		base.Initialize(rootFunction);
		// Must come before the subscription below, since SupplyManager resolves through this
		// field.
		StructureResourceManager = RootFunction.BuildingInstance.GetStructureInstance().GetStructureResourceManager();
		SupplyManager.EventSupplyResourceChanged += OnResourceChanged;
	}
	protected override void OnUnpaused(){
		base.OnUnpaused();
		// Resuming drops logistic requests that never got going and re-requests what they would
		// have moved; see CancelWaitingRequests.
		CancelWaitingRequests();
	}
	/// <summary>
	/// True when any receiver in this building's cluster is provided by a building whose active
	/// function is a warehouse. The same test is repeated in CanIncreaseResource and
	/// CanDecreaseResource.
	/// </summary>
	public bool HasAnyRationsSource => RequestManager.Receivers.Any(r => RequestManager.GetReceiverCluster(r) == RootFunction.BuildingInstance.ClusterInfo.Cluster && (r.RelatedWorkforce.GetWorkforceProvider() as PCBuildingInstance) is { } building && building.ActiveFunction is PCBuildingFunctionResourceWarehouse);
	/// <summary>
	/// The free resource slots must cover the ration's total amount times count. For example, a
	/// ration total of 4 with count 3 needs 12, so 10 free slots give false.
	/// </summary>
	public bool HasSpaceForDayRations(int count = 1) => CanGatherMoreResources(out int freeAmount) && !(ResourceManager.GetState().DayRation.TotalAmount * count > freeAmount);
	public void RequestDayRations(int count = 1){
		if(!HasAnyRationsSource)
			return;
		if(!HasSpaceForDayRations(count)){
			Debug.LogWarning("There is no free space in stock for requested rations count");
			return;
		}
		// Adds one supply entry per ration resource, scaled by count, without checking what is
		// actually available.
		foreach(KeyValuePair<PCResource, int> pair in ResourceManager.GetState().DayRation.ValueByResource)
			SupplyManager.AddSupply(pair.Key, pair.Value * count, true, true);
	}
	/// <summary>
	/// With a warehouse in the cluster, availability is the global amount and stocksToUse is null.
	/// Otherwise it is the summed supply of the other cluster buildings whose active function
	/// provides a stock holding a positive amount. With allowPartialAmount, any positive amount is
	/// enough.
	/// </summary>
	public bool CanIncreaseResource(PCResource resource, int count, out List<IPCBuildingFunctionModuleStockProvider> stocksToUse, out int availableAmount, bool allowPartialAmount = false){
		if(RequestManager.Receivers.Any(r => RequestManager.GetReceiverCluster(r) == RootFunction.BuildingInstance.ClusterInfo.Cluster && (r.RelatedWorkforce.GetWorkforceProvider() as PCBuildingInstance) is { } building && building.ActiveFunction is PCBuildingFunctionResourceWarehouse)){
			stocksToUse = null;
			availableAmount = ResourceManager.GetResourceAmount(resource.Asset.Data.ID);
		} else{
			stocksToUse = RequestManager.Receivers.Where(r => RequestManager.GetReceiverCluster(r) == RootFunction.BuildingInstance.ClusterInfo.Cluster && (r.RelatedWorkforce.GetWorkforceProvider() as PCBuildingInstance) is { } building && building != RootFunction.BuildingInstance && building.ActiveFunction is IPCBuildingFunctionModuleStockProvider stockProvider && stockProvider.StockModule.SupplyManager.GetSupplyAmount(resource) > 0).Select(r => (r.RelatedWorkforce.GetWorkforceProvider() as PCBuildingInstance).ActiveFunction as IPCBuildingFunctionModuleStockProvider).ToList();
			availableAmount = stocksToUse.Sum(s => s.StockModule.SupplyManager.GetSupplyAmount(resource));
		}
		return availableAmount >= count || (allowPartialAmount && availableAmount > 0);
	}
	private void RequestIncreaseResource(PCResourceAsset resource) => RequestIncreaseResource(ResourceManager.GetResource(resource.Data.ID));
	/// <summary>
	/// forceIncrease skips both the availability check and clamping, and leaves stocksToUse null,
	/// so it always takes the warehouse path.
	/// </summary>
	public void RequestIncreaseResource(PCResource resource, int count = 1, bool forceIncrease = false){
		List<IPCBuildingFunctionModuleStockProvider> stocksToUse = null;
		int availableAmount = 0;
		if(!forceIncrease && !CanIncreaseResource(resource, count, out stocksToUse, out availableAmount, true))
			return;
		if(!forceIncrease && availableAmount < count)
			count = availableAmount;
		// Warehouse path: ensures a supply exists, then asks the structure to move count from its
		// heaps into that supply.
		if(stocksToUse == null){
			if(!SupplyManager.GetSupplyByResource(resource))
				SupplyManager.AddSupply(resource, 0, true, true);
			ValueByResourceData valueByResourceData = new ValueByResourceData();
			valueByResourceData.AddResource(resource, count, 1);
			StructureResourceManager.TryToTransferFromHeapsToSupply(valueByResourceData);
		}
		// The bool result is ignored; tribe itself is tested below to tell human resources apart.
		ResourceManager.IsHumanResource(resource, out PCCitizenTribe tribe);
		// Human resources drawn from other stocks go through TransferResourcesToSupplies, which
		// fills the supply directly. Other cases add supply with the last flag set only on the
		// warehouse path.
		if(stocksToUse == null || !tribe)
			SupplyManager.AddSupply(resource, count, true, stocksToUse == null);
		else
			TransferResourcesToSupplies(resource, count);
		if(stocksToUse != null){
			// Drains stocks holding the most first. For a request of 7 with stocks holding 5 and
			// 4, it takes 5 and then 2. Each decrease is forced, so it bypasses the source's own
			// warehouse check.
			IOrderedEnumerable<IPCBuildingFunctionModuleStockProvider> stocksByAmount = stocksToUse.OrderByDescending(s => s.StockModule.SupplyManager.GetSupplyAmount(resource));
			int remainingCount = count;
			foreach(IPCBuildingFunctionModuleStockProvider stock in stocksByAmount){
				int amount = Mathf.Min(remainingCount, stock.StockModule.SupplyManager.GetSupplyAmount(resource));
				stock.StockModule.DecreaseResource(resource, amount, true);
				remainingCount -= amount;
				if(remainingCount <= 0)
					break;
			}
			if(tribe)
				EventTransferredHumanResourcesFromOtherStock?.Invoke(tribe, count);
		}
	}
	/// <summary>
	/// Needs a positive supply here and a warehouse in the cluster to receive it.
	/// </summary>
	public bool CanDecreaseResource(PCResource resource) => SupplyManager.GetSupplyAmount(resource) > 0 && RequestManager.Receivers.Any(r => RequestManager.GetReceiverCluster(r) == RootFunction.BuildingInstance.ClusterInfo.Cluster && (r.RelatedWorkforce.GetWorkforceProvider() as PCBuildingInstance) is { } building && building.ActiveFunction is PCBuildingFunctionResourceWarehouse);
	private void DecreaseResource(PCResourceAsset resource) => DecreaseResource(ResourceManager.GetResource(resource.Data.ID));
	public void DecreaseResource(PCResource resource, int count = 1, bool forceDecrease = false){
		if(!forceDecrease && !CanDecreaseResource(resource))
			return;
		// Never removes more than the supply currently holds.
		count = Mathf.Min(count, SupplyManager.GetSupplyAmount(resource));
		ValueByResourceData valueByResourceData = new ValueByResourceData();
		valueByResourceData.AddResource(resource, count, 1);
		if(ResourceManager.IsHumanResource(resource, out PCCitizenTribe tribe)){
			SupplyManager.TryUseSupplies(valueByResourceData, true);
			EventDecreasedHumanResource?.Invoke(tribe, count);
		} else
			StructureResourceManager.TransferSuppliesToHeaps(valueByResourceData);
	}
	/// <summary>
	/// For each heap, the unassigned requests are cancelled and the heap amount not covered by
	/// assigned ones is re-requested with force. For example, a heap of 10 with 4 executable by
	/// assigned requests re-requests 6. For each supply, capacity shrinks to the held amount plus
	/// what non-waiting requests are already carrying, and waiting requests are cancelled. Both
	/// loops iterate copied lists rather than the live collections.
	/// </summary>
	public void CancelWaitingRequests(){
		foreach(PCResourceHeap heap in HeapManager.Heaps.ToList()){
			List<PCLogisticRequestResourceFromHeap> allRequests = HeapManager.GetProvider().Requests.Where(r => r is PCLogisticRequestResourceFromHeap h && h.Resource == heap.Resource).Cast<PCLogisticRequestResourceFromHeap>().ToList();
			List<PCLogisticRequestResourceFromHeap> waitingRequests = allRequests.Where(r => r.Executor == null).ToList();
			int remainingAmount = allRequests.Except(waitingRequests).Sum(r => r.CalculateExecutableAmount());
			int resourceToReRequest = heap.HeapAmount - remainingAmount;
			if(resourceToReRequest > 0)
				RequestIncreaseResource(heap.Resource, resourceToReRequest, true);
			foreach(PCLogisticRequestResourceFromHeap requestToCancel in waitingRequests)
				requestToCancel.Cancel();
		}
		foreach(PCResourceSupply supply in SupplyManager.Supplies.ToList()){
			List<PCLogisticRequestResourceToSupply> allRequests = SupplyManager.RequestProvider.Requests.Where(r => r is PCLogisticRequestResourceToSupply s && s.Resource == supply.Resource).Cast<PCLogisticRequestResourceToSupply>().ToList();
			List<PCLogisticRequestResourceToSupply> waitingRequests = allRequests.Where(r => r.State == ELogisticRequestState.Waiting).ToList();
			int readyToExecuteAmount = allRequests.Except(waitingRequests).Sum(r => r.ExecutingAmount);
			supply.SetCapacity(supply.SupplyAmount + readyToExecuteAmount, false);
			foreach(PCLogisticRequestResourceToSupply requestToCancel in waitingRequests)
				requestToCancel.Cancel();
		}
	}
	/// <summary>
	/// Creates an empty supply if none exists, adds value to its amount and, when extendCapacity is
	/// set, also raises its capacity by value.
	/// </summary>
	public void TransferResourcesToSupplies(PCResource resource, int value, bool extendCapacity = true){
		PCResourceSupply supply = SupplyManager.GetSupplyByResource(resource);
		if(!supply){
			SupplyManager.AddSupply(resource, 0, true, true);
			supply = SupplyManager.GetSupplyByResource(resource);
		}
		supply.AddResource(value);
		if(extendCapacity)
			SupplyManager.AddSupply(resource, value, true, false);
	}
	/// <summary>
	/// A null or empty set is ignored.
	/// </summary>
	public void TransferResourcesToSupplies(PCResourceSet resourceSet){
		if(!resourceSet || resourceSet.IsEmpty())
			return;
		foreach(KeyValuePair<PCResource, int> pair in resourceSet.ValueByResource)
			TransferResourcesToSupplies(pair.Key, pair.Value);
	}
	/// <summary>
	/// Adds the whole stock to global resources, tagged as Scavenge with this building's asset ID,
	/// then empties the supplies. The temporary set object is destroyed afterwards.
	/// </summary>
	public void TransferStockToGlobalResources(){
		PCResourceSet stockSet = SupplyManager.GetAllSuppliesAsResourceSet();
		ResourceManager.AddResources(stockSet, 1, new Tuple<string, string>(EResourceChangeSourceType.Scavenge.ToString(), RootFunction.BuildingInstance.GetAssetID()));
		SupplyManager.UseSupplies(stockSet, true, true);
		VMScriptableObject.DestroyImmediate(stockSet);
	}
	public bool CanGatherMoreTravelers(out int availableCount){
		// Floored at 0, so exceeding the limit yields 0 and false rather than a negative count.
		availableCount = Mathf.Max(0, Defaults.Data.SCTravellersLimit - ReservedTravelers);
		return availableCount > 0;
	}
	/// <summary>
	/// Globally accessible resources use the global limit, human resources use the travelers limit,
	/// and everything else uses the resources limit.
	/// </summary>
	public bool CanGatherMoreResource(PCResource resource, out int availableCount){
		if(resource.CheckGlobalAccessFromBuilding(RootFunction.BuildingInstance))
			return ResourceManager.CanGatherMoreResource(resource, out availableCount);
		if(ResourceManager.IsHumanResource(resource, out _))
			return CanGatherMoreTravelers(out availableCount);
		return CanGatherMoreResources(out availableCount);
	}
	public bool CanGatherMoreResources(out int availableCount){
		availableCount = Mathf.Max(0, Defaults.Data.SCResourcesLimit - ReservedResources);
		return availableCount > 0;
	}
	/// <summary>
	/// Follows the same three-way split as CanGatherMoreResource, except that both global paths add
	/// to the resource's IncomingValue. Unreserving passes a negative count through the same path.
	/// </summary>
	public void ReserveResource(PCResource resource, int count){
		if(resource.CheckGlobalAccessFromBuilding(RootFunction.BuildingInstance)){
			resource.IncomingValue += count;
			return;
		}
		if(ResourceManager.IsHumanResource(resource, out _))
			_ReservedTravelers += count;
		else
			_ReservedResources += count;
	}
	public void UnreserveResource(PCResource resource, int count) => ReserveResource(resource, -count);
	private void OnResourceChanged(PCResource resource){
		// Encampments skip all stock state updates.
		if(RootFunction is PCBuildingFunctionEncampment)
			return;
		RefreshRationsWarningStatus();
		RefreshLimitStatus(!CanGatherMoreTravelers(out _), PCStructureStateData.StructureState.StockTravelersLimit);
		RefreshLimitStatus(!CanGatherMoreResources(out _), PCStructureStateData.StructureState.StockResourcesLimit);
	}
	public void RefreshRationsWarningStatus(){
		if(RootFunction is PCBuildingFunctionEncampment)
			return;
		PCResourceSet stockSet = SupplyManager.GetAllSuppliesAsResourceSet();
		// The set is a temporary object, so it is destroyed right after use.
		DayRations = stockSet.CalculateDayRations();
		VMScriptableObject.DestroyImmediate(stockSet);
		int dayRationsPerCitizen = DayRations;
		// Scavenger camps compare rations per accommodated citizen, with a divisor of at least 1.
		// For example, 9 rations for 4 citizens gives 2 by integer division, and the warning
		// applies if 2 is at or below RationWarningAmount.
		if(RootFunction is PCBuildingFunctionScavengerCamp camp)
			dayRationsPerCitizen /= Mathf.Max(camp.CitizensHolderModule.AccommodatedCitizens.Count(), 1);
		if(dayRationsPerCitizen <= Defaults.Data.RationWarningAmount){
			RootFunction.BuildingInstance.GetStructureInstance().StatesManager.AddState(PCStructureStateData.StructureState.RationsWarning);
			return;
		}
		RootFunction.BuildingInstance.GetStructureInstance().StatesManager.RemoveState(PCStructureStateData.StructureState.RationsWarning);
	}
	private void RefreshLimitStatus(bool limitReached, PCStructureStateData.StructureState state){
		if(limitReached)
			RootFunction.BuildingInstance.GetStructureInstance().StatesManager.AddState(state);
		else
			RootFunction.BuildingInstance.GetStructureInstance().StatesManager.RemoveState(state);
	}
	/// <summary>
	/// Takes the given set out of supplies and places it in a new derelict structure on the nearest
	/// free tile. If the supplies can't be used, it logs and stops before any tile search.
	/// </summary>
	public void CreateResourceDerelict(PCResourceSet resourcesToLeave){
		if(!SupplyManager.TryUseSupplies(resourcesToLeave, true)){
			Debug.LogError("Resources set to leave from SC are not available");
			return;
		}
		PCTerrainGridTile scDistanceTile = null;
		int distance = 1;
		PCWorldObjectGridCoords baseCoords = RootFunction.BuildingInstance.GetStructureInstance().GridCoords;
		PCBuilding building = BuildingManager.GetState().BuildingById[BuildingManager.ScavengerCampResourcesDerelict.Data.ID];
		// Searches outward one distance step per pass, up to SCResourceDerelictRange, stopping at
		// the first tile where the derelict building fits. If none is found, it returns without
		// creating a structure, after the supplies were already used.
		while(scDistanceTile == null && distance <= Defaults.Data.SCResourceDerelictRange){
			IEnumerable<PCTerrainGridTile> availableTiles = PCTerrainGridController.Instance.GetTilesInRangeCollection(distance, baseCoords, distance - 1, null);
			foreach(PCTerrainGridTile tile in availableTiles){
				if(!PCTerrainGridController.Instance.IsAvailableAreaForNewObject(building, tile.CenterPosition))
					continue;
				scDistanceTile = tile;
				break;
			}
			distance++;
		}
		if(scDistanceTile == null)
			return;
		PCBuildingInstance resourceDerelict = PCTerrainGridController.Instance.WorldObjectController.CreateNewStructure(building, scDistanceTile.CenterPosition) as PCBuildingInstance;
		resourceDerelict.GetStructureInstance().GetResourceDepositInstance().AddResources(resourcesToLeave, 1);
	}
	public override void OnDestroy(){
		// Unsubscribes, clears the three states this module sets and returns the remaining stock
		// to global resources, only when the game controller allows OnDestroy work.
		if(PCGameController.CanExecuteOnDestroyMethod(this)){
			SupplyManager.EventSupplyResourceChanged -= OnResourceChanged;
			PCStructureStatesManager statesManager = RootFunction.BuildingInstance.GetStructureInstance().StatesManager;
			statesManager.RemoveState(PCStructureStateData.StructureState.RationsWarning);
			statesManager.RemoveState(PCStructureStateData.StructureState.StockTravelersLimit);
			statesManager.RemoveState(PCStructureStateData.StructureState.StockResourcesLimit);
			TransferStockToGlobalResources();
		}
		base.OnDestroy();
	}
	#region DEBUG
	/// <summary>
	/// Debug helpers run the check and request paths for the resource with ID "Food" at count 1,
	/// without forcing.
	/// </summary>
	private bool DEBUG_IncreaseCheck(){
		return CanIncreaseResource(ResourceManager.GetResource("Food"), 1, out _, out _);
	}
	private bool DEBUG_DecreaseCheck(){
		return CanDecreaseResource(ResourceManager.GetResource("Food"));
	}
	private void DEBUG_RequestFood(){
		RequestIncreaseResource(ResourceManager.GetResource("Food"));
	}
	private void DEBUG_RemoveFood(){
		DecreaseResource(ResourceManager.GetResource("Food"));
	}
	#endregion
}
}
