using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Logistics
{
    [CreateAssetMenu(fileName = "PCResourceRequestManager", menuName = "PC/Resource Request Manager")]
    public class PCResourceRequestManager : PCAbstractRequestsManager, IResourceRequestManager
    {
        #region Serialized Fields

        [SerializeField] private HashSet<PCLogisticRequestProvider> Providers = new HashSet<PCLogisticRequestProvider>();
        [JsonIgnore] private HashSet<PCLogisticRequestProvider> ProvidersWithRequests = new HashSet<PCLogisticRequestProvider>();
        [SerializeField] private IEnumerable<PCLogisticRequestResource> EmptyArrayOfRequests =
            new PCLogisticRequestResource[] { };

        #endregion

        #region Injects

        [Inject]
        private IGameManager GameManager;

        #endregion

        #region Properties

        public IReadOnlyCollection<PCLogisticRequestProvider> GetProviders => Providers;
        [field: SerializeField]
        public PCPathCache PathCache { get; private set; }

        #endregion

        #region Events

        [field: SerializeField]
        public event Action PointCached;
        [field: SerializeField]
        public new event Action<PCLogisticRequest> RequestAdded;

        #endregion


        protected override ERequestConstrain AllowedReceivers
        {
            get { return ERequestConstrain.Builder | ERequestConstrain.Porter; }
        }

        #region Initialize

        protected override void OnInitialize()
        {
            base.OnInitialize();

            // Replaces any serialized set, so providers must register again after initialization.
            Providers = new HashSet<PCLogisticRequestProvider>();

            PathCache = GenericFactory.Create<PCPathCache>(LogisticManager.GetState());
            PathCache.PointCached += OnPointCached;
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            PointCached = null;
            RequestAdded = null;

            Providers?.Clear();
            ProvidersWithRequests?.Clear();

            PathCache = null;
        }
        
        #endregion

        #region WarehousesManipulation

        protected override void OnReceiverRegistered(PCLogisticRequestReceiver receiver)
        {
            base.OnReceiverRegistered(receiver);
            PathCache.AddWarehouse(receiver);
        }

        protected override void OnReceiverUnregistered(PCLogisticRequestReceiver receiver)
        {
            base.OnReceiverUnregistered(receiver);
            PathCache.RemoveWarehouse(receiver);
        }
        #endregion

        #region Register/Unregister

        /// <summary>
        /// Registers provider, into logistics manager cache and to pathfinding cache.
        /// </summary>
        /// <param name="provider">Provider, who wants to register.</param>
        public void RegisterProvider(PCLogisticRequestProvider provider)
        {
            // A duplicate registration returns early, so the event handler and path point are
            // never added twice.
            if (!Providers.Add(provider)) { return; }

            if (provider.Requests.Count > 0) { RegisterProviderWithRequest(provider); }

            PathCache.AddPoint(provider);
            provider.RequestAdded += OnNewRequest;
        }

        /// <summary>
        /// Simple register provider, that provides requests.
        /// </summary>
        /// <param name="provider">Provider, who wants to register.</param>
        public void RegisterProviderWithRequest(PCLogisticRequestProvider provider)
        {
            ProvidersWithRequests.Add(provider);
        }

        /// <summary>
        /// Safe for providers that never had requests; set removal ignores missing items.
        /// </summary>
        public void UnregisterProvider(PCLogisticRequestProvider provider)
        {
            Providers.Remove(provider);
            UnregisterProviderWithRequest(provider);
            PathCache.RemovePoint(provider);
            provider.RequestAdded -= OnNewRequest;
        }

        public void UnregisterProviderWithRequest(PCLogisticRequestProvider provider)
        {
            ProvidersWithRequests.Remove(provider);
        }

        #endregion

        #region RequestGetting

        protected override PCLogisticRequest GetBestRequest(PCLogisticRequestReceiver receiver)
        {
            return GetFirstClosestRequest(receiver);
        }

        private PCLogisticRequest GetFirstClosestRequest(PCLogisticRequestReceiver receiver)
        {
            // Direct cast: a receiver that is not an ILogisticPoint throws here.
            ILogisticPoint receiverlogisticPoint = (ILogisticPoint)receiver;
            IEnumerable<PCLogisticRequest> requests = GetReceiverRequests(receiver);
            foreach (PCLogisticRequest request in requests)
            {
                // The receiver must hold every constraint flag the request carries, not just one
                // of them.
                if ((receiver.RequestsConstrains & request.RequestsConstrains) != request.RequestsConstrains)
                {
                    continue;
                }

                if (!request.CanBeExecuted())
                {
                    continue;
                }

                // holds path to the provider through warehouse.
                PCLogisticPath warehousePath = null;
                // holds the destination of the request. there would be no path to warehouse if supply request OR recipe request that has no providers. then we need to take a real destination.
                PCLogisticRequestResourceToSupply supplyRequest = request as PCLogisticRequestResourceToSupply;
                // For a supply request the path runs from this warehouse to the request's
                // provider.
                if (supplyRequest != null)
                {
                    // the most likely choice, supply request path = provider - warehouse.
                    warehousePath = PathCache.GetPathFromWarehouse(receiverlogisticPoint, supplyRequest.GetProvider());
                }
                else // recipe request that requests resources for a specific recipe, the definied provider is a RECIPE:
                {
                    PCLogisticRequestResourceFromHeap lookingRecipeRequestPresumebly = request as PCLogisticRequestResourceFromHeap;
                    // we assume the provider is RECIPE CONSTRUCTION!
                    if (lookingRecipeRequestPresumebly != null)
                    {
                        // Only logged; the null provider is still passed on to the path lookup
                        // below.
                        if (lookingRecipeRequestPresumebly.GetProvider() == null)
                        {
                            Debug.Log("Provider is null: " + lookingRecipeRequestPresumebly);
                        }
                        // construction path could be troubleish, it get it path with existsing structure, because the receiver has the same IT WONT FIND THE PTH TO IT!
                        warehousePath = PathCache.GetPathFromFromPoint(lookingRecipeRequestPresumebly.GetProvider(), receiverlogisticPoint);
                    }
                }
                
                // The path may still be null when the request is neither supply nor heap type; the
                // request is returned anyway.
                request.SetPath(warehousePath);
                return request;
            }

            // we tried to take a look if can take a request from remote provider for a-way request like - event or supply request, but failed
            return null;
        }
        
        private IEnumerable<PCLogisticRequest> GetReceiverRequests(PCLogisticRequestReceiver receiver, bool order = true)
        {
            // required for warning... to make sure if LogisticPoint is actually... nulling - so, papercuts on production.
            bool hasLogisticPointsWithoutStructureInstance = false;
            
            // Only providers within WarehouseRange tiles of this receiver count. Each is grouped
            // under the first entry of its sorted path costs that is a warehouse with workforce,
            // able to take the provider's first request, and passing the cluster check. Only the
            // group keyed by this receiver's own point is kept, so a provider is served by its
            // cheapest qualifying warehouse only.
            IGrouping<PCLogisticPoint, PCLogisticRequestProvider> groupedByClosest = ProvidersWithRequests
                .Where(p => Vector2Int.Distance(p.LogisticPoint.TilePosIndex, receiver.LogisticPoint.TilePosIndex) <=
                            Defaults.Data.WarehouseRange)
                .GroupBy(provider => PathCache.GetSortedCosts(provider).FirstOrDefault(storage =>
                {
                    // An entry whose point has no structure instance is skipped, and the warning
                    // below is logged once after the query.
                    if (!storage.Value.StructureInstance)
                    {
                        hasLogisticPointsWithoutStructureInstance = true;
                        return false;
                    }

                    PCBuildingInstance pcBuilding = null;
                    if (storage.Value.StructureInstance.GetStructureContent() is PCBuildingInstance)
                    {
                        pcBuilding = storage.Value.StructureInstance.GetStructureContent() as PCBuildingInstance;
                    }
                    else if (storage.Value.StructureInstance.GetStructureContent() is PCConstructionCommand)
                    {
                        PCConstructionCommand constructionCommand =
                            storage.Value.StructureInstance.GetStructureContent() as PCConstructionCommand;
                        // A construction command counts only when its existing instance is already
                        // a built warehouse; other construction sites are skipped.
                        if (constructionCommand.ExistitngInstance is PCBuildingInstance constructionCommandInstanceAlreadyBuilt)
                        {
                            if (constructionCommandInstanceAlreadyBuilt.ActiveFunction is
                                PCBuildingFunctionResourceWarehouse)
                            {
                                pcBuilding = constructionCommandInstanceAlreadyBuilt;
                            }
                        }
                    }

                    if (!pcBuilding) { return false; }

                    IPCBuildingFunctionModuleRequestHandlerProvider requestModuleProvider =
                        pcBuilding.ActiveFunction as IPCBuildingFunctionModuleRequestHandlerProvider;
                    if (requestModuleProvider == null) { return false; }

                    PCLogisticRequestReceiver warehouseReceiver = requestModuleProvider.RequestHandler.GetLogisticRequestReceiver();

                    // A warehouse with no assigned workforce cannot serve, so the next closest
                    // storage is tried.
                    if (warehouseReceiver.RelatedWorkforce.GetTotalWorkforceCount() <= 0) { return false; }

                    // first request is the request that is prioritized.
                    PCLogisticRequest request = provider.Requests[0];
                    
                    if (!warehouseReceiver.HasRequestsConstrains(request.RequestsConstrains)) { return false; }

                    return CheckClustersConstrains(warehouseReceiver, request);
                }).Value)
                .Where(storages => storages.Key != null)
                .FirstOrDefault(storages => storages.Key == receiver.LogisticPoint);
            // now we have closest provider, lets get some requests if there are some:
            if (groupedByClosest == null)
            {
                // Returned when no provider has this receiver as its best storage.
                return EmptyArrayOfRequests;
            }
            // collect the requests from providers
            IEnumerable<PCLogisticRequest> requests =
                groupedByClosest.SelectMany(a => a.Requests)
                                .Where(r => r is PCLogisticRequestResource
                                            && r.GetProvider() != null
                                            && Vector2Int.Distance(receiver.LogisticPoint.TilePosIndex,
                                                r.GetProvider().LogisticPoint.TilePosIndex) <= Defaults.Data.WarehouseRange
                                            && CheckClustersConstrains(receiver, r));

            // This flag is set inside the GroupBy above, which runs when FirstOrDefault enumerates
            // it, so it is already final here.
            if (hasLogisticPointsWithoutStructureInstance)
            {
                Debug.LogWarning("Path cache not refreshed - null structure instance!");
            }
            
            if (order)
            {
                // Higher weight plus distance weight goes first; on a tie, the older request with
                // the lower CreationTime wins.
                return requests.OrderByDescending(r => r.Weight+GetDistanceWeight(receiver, r))
                    .ThenBy(r => r.CreationTime);
            }

            return requests;
        }

        private void OnPointCached()
        {
            PointCached?.Invoke();
        }

        private void OnNewRequest(PCLogisticRequest request)
        {
            // Only resource requests are forwarded to RequestAdded listeners.
            if (!(request is PCLogisticRequestResource)) { return; }

            PCLogisticRequestResource resourceRequest = request as PCLogisticRequestResource;
            if (resourceRequest != null)
            {
                RequestAdded?.Invoke(resourceRequest);
            }
        }

        #endregion

        #region Selecting and geting

        /// <summary>
        /// Intentionally empty override; selecting a request keeps no state in this manager.
        /// </summary>
        public override void SelectRequest(PCLogisticRequest request)
        {
        }

        public override IEnumerable<PCLogisticRequest> GetAllRequestForReceiver(PCLogisticRequestReceiver receiver)
        {
            // Unordered, because the caller only filters and does not need priority order.
            return GetReceiverRequests(receiver, false).Where(r => r.CanBeExecuted());
        }

        public override IEnumerable<PCLogisticRequest> GetAllRequestInRangeOfReceiver(
            PCLogisticRequestReceiver receiver)
        {
            return GetAllRequests()
                .Where(r => r.IsInRangeWithReceiver(receiver, Defaults.Data.WarehouseRange));
        }

        public override IEnumerable<PCLogisticRequest> GetAllRequests()
        {
            return ProvidersWithRequests.SelectMany(p => p.Requests);
        }
        #endregion

        protected override bool CheckClustersConstrains(PCLogisticRequestReceiver receiver, PCLogisticRequest request,
            PCCluster receiverCluster, PCCluster requestCluster)
        {
            // The stock rules apply only when the receiver's workforce provider is a building with
            // a stock module; all other receivers use the base cluster check.
            PCBuildingInstance receiverBuilding = receiver.RelatedWorkforce.GetWorkforceProvider() as PCBuildingInstance;
            if (receiverBuilding != null)
            {
                if (receiverBuilding.ActiveFunction is IPCBuildingFunctionModuleStockProvider stockProvider)
                {
                    PCLogisticRequestResourceFromHeap resourceRequest = request as PCLogisticRequestResourceFromHeap;
                    // A stocking building only takes heap requests; any other request type is
                    // refused.
                    if (resourceRequest == null)
                    {
                        // as temporary measure not all heap requests would be stopped and clusters would be ignored... RECIPE REQUESTS ARE TO CRITICAL TO BE STOPPED! VS WAREHOUSE REFILL IS NOT THAT IMPORANT.
                        return false;
                    }
                    PCResourceSupply supply = stockProvider.StockModule.SupplyManager.GetSupplyByResource(resourceRequest.Resource);
                    // Requires a supply for that resource that is below capacity, and a request in
                    // the receiver's own cluster.
                    if (supply && supply.SupplyAmount < supply.SupplyCapacity && receiverCluster == requestCluster)
                    {
                        PCBuildingInstance requestBuildingProvider =
                            request.GetProvider().LogisticPoint.StructureInstance.GetStructureContent() as
                                PCBuildingInstance;
                        if (requestBuildingProvider != null && receiverBuilding != requestBuildingProvider &&
                            requestBuildingProvider.ActiveFunction is IPCBuildingFunctionModuleStockProvider)
                        {
                            // PLAYER CONSTRAINT: if the structure has a function with supply and already does have the right resource for the job, we wait until it finishes its job, instead of taking it out!
                            return !Receivers.Any(r => GetReceiverCluster(r) == requestCluster
                                                       && r.RelatedWorkforce.GetWorkforceProvider() is PCBuildingInstance building
                                                       && building.ActiveFunction is PCBuildingFunctionResourceWarehouse);
                        }
                    }

                    // Every other case for a stocking building is refused, including not-full or
                    // out-of-cluster supplies.
                    return false;
                }
            }

            return base.CheckClustersConstrains(receiver, request, receiverCluster, requestCluster);
        }

        protected override void HandleDeserialization(StreamingContext context)
        {
            base.HandleDeserialization(context);
            // async made pontential data race!
            lock (GameManager)
            {
                GameManager.EventGameLoaded += OnGameLoaded;
            }
        }

        private void OnGameLoaded()
        {
            // release event handler because its not needed any more
            GameManager.EventGameLoaded -= OnGameLoaded;
            // we have to load all logistic providers and process it once.
            // Data race because of async load in the builder!
            ProvidersWithRequests = new HashSet<PCLogisticRequestProvider>(Providers.Where(p => p.Requests.Count > 0));
        }
    }
}
