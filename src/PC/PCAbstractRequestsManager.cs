/*
 * Chooses which registered receiver should serve a logistic request, and which request a receiver
 * should take next. Subclasses store the requests and pick the best one; this base class registers
 * receivers and filters them by cluster, terrain region, workforce, work shift and warehouse
 * range. Most lookups go through GetAvailableReceiversForTile, which builds its result in one
 * static list shared by every instance and clears it on each call. As a result,
 * GetClosestReceiver, GetDistanceWeight, the request filters and TryToAssignRequest all reuse that
 * list. OnInitialize runs only after Initialize has set the parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Buildings;
using PC.Citizens;
using PC.Logistics;
using PC.TerrainGrid;
using Sirenix.OdinInspector;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    /// <summary>
    /// The dependencies are field-injected by Zenject, so any member that reads Defaults,
    /// ScheduleManager, ClusterManager or LogisticManager works only after injection has run.
    /// </summary>
    public abstract class PCAbstractRequestsManager : VMSerializableScriptableObject
    {
        [Inject] protected PCDefaults Defaults;
        [Inject] protected PCCitizenScheduleManager ScheduleManager;
        [Inject] protected PCClusterManager ClusterManager;
        [Inject] protected PCLogisticManager LogisticManager;

        /// <summary>
        /// Only receivers that pass AllowedReceivers at registration are added here, and each is
        /// added at most once. List order decides ties in GetBestItemByDistance, where the earlier
        /// receiver wins.
        /// </summary>
        [SerializeField] private List<PCLogisticRequestReceiver> _Receivers = new();

        public abstract void SelectRequest(PCLogisticRequest request);

        public IReadOnlyList<PCLogisticRequestReceiver> Receivers => _Receivers;

        /// <summary>
        /// This constraint is checked twice: once in RegisterReceiver and again on every
        /// TryToGetRequest.
        /// </summary>
        protected abstract ERequestConstrain AllowedReceivers { get; }
        /// <summary>
        /// When true, IsReachable accepts any tile without looking at region IDs or running the
        /// reachability query.
        /// </summary>
        public virtual bool IgnoreTerrainRestrictions => false;
        /// <summary>
        /// Passed as the last argument to RegionsController.IsTileReachable in IsReachable.
        /// </summary>
        protected virtual bool AllowReachingTargetFromNeighborTiles => true;

        /// <summary>
        /// Called only from TryToGetRequest, after the receiver has passed the constraint and
        /// work-shift checks. Returning null means there is no request for this receiver.
        /// </summary>
        protected abstract PCLogisticRequest GetBestRequest(PCLogisticRequestReceiver receiver);
        public abstract IEnumerable<PCLogisticRequest> GetAllRequestForReceiver(PCLogisticRequestReceiver receiver);
        public abstract IEnumerable<PCLogisticRequest> GetAllRequests();

        protected override bool CanHaveChildren => false;

        /// <summary>
        /// One list shared by all managers. GetAvailableReceiversForTile clears and refills it on
        /// each call and returns it directly, so a list a caller got earlier changes on the next
        /// lookup.
        /// </summary>
        private static List<PCLogisticRequestReceiver> AvailableReceiverForTilePool = new();
        
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticFieldsOnGameStart()
        {
            // Starts each run with an empty pool, even if static state survives between play
            // sessions.
            AvailableReceiverForTilePool = new List<PCLogisticRequestReceiver>();
        }
        
        public void Initialize(VMRoot root)
        {
            // Parents the manager under the root's "RequestsManagers" group before the subclass
            // hook runs.
            SetParent(root, "RequestsManagers");
            OnInitialize();
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            // The pool is shared, so destroying any one manager also empties the list that any
            // other manager returned most recently.
            _Receivers?.Clear();
            AvailableReceiverForTilePool?.Clear();
        }

        /// <summary>
        /// A receiver that fails AllowedReceivers is ignored without an error, and so is a
        /// duplicate. OnReceiverRegistered fires only when the receiver is actually added.
        /// </summary>
        public void RegisterReceiver(PCLogisticRequestReceiver receiver)
        {
            if (CheckReceiverConstrains(receiver))
            {
                if (!_Receivers.Contains(receiver))
                {
                    _Receivers.Add(receiver);
                    OnReceiverRegistered(receiver);
                }
            }
        }

        public void UnregisterReceiver(PCLogisticRequestReceiver receiver)
        {
            // OnReceiverUnregistered fires even if the receiver was never in the list.
            _Receivers.Remove(receiver);
            OnReceiverUnregistered(receiver);
        }

        private bool CheckReceiverConstrains(PCLogisticRequestReceiver receiver)
        {
            return receiver.HasRequestsConstrains(AllowedReceivers);
        }

        /// <summary>
        /// A receiver whose workforce has IgnorePhases set always passes this check. Any other
        /// receiver passes only during "Phase_Work" or while an emergency shift is active.
        /// </summary>
        private bool CheckWorkShift(PCLogisticRequestReceiver receiver)
        {
            // Receivers without a workforce, or whose workforce follows phases, only accept work
            // during "Phase_Work" or an emergency shift. A null workforce counts as having no
            // emergency shift.
            if (receiver.RelatedWorkforce == null || !receiver.RelatedWorkforce.IgnorePhases)
            {
                if (ScheduleManager.Phase != "Phase_Work" && (receiver.RelatedWorkforce == null || !receiver.RelatedWorkforce.IsEmergencyShiftActive))
                {
                    return false;
                }
            }

            return true;
        }

        private bool IsReceiverAllowedForRequests(PCLogisticRequestReceiver receiver)
        {
            return CheckReceiverConstrains(receiver) && CheckWorkShift(receiver);
        }

        /// <summary>
        /// The request is null and the method returns false if the receiver fails its constraint,
        /// fails the shift check, or the subclass finds nothing.
        /// </summary>
        public bool TryToGetRequest(PCLogisticRequestReceiver receiver, out PCLogisticRequest request)
        {
            request = null;
            if (IsReceiverAllowedForRequests(receiver))
            {
                request = GetBestRequest(receiver);
            }

            return request != null;
        }

        /// <summary>
        /// Removes the request from its provider's list and deletes the provider key once that list
        /// is empty, so the dictionary never keeps an empty list. The call does nothing for a null
        /// provider, a null request or an unknown provider.
        /// </summary>
        protected void SelectAndPrepareItemFromRequestsDictionary<Provider, Request>(Provider provider, Request request,
            Dictionary<Provider, LinkedList<Request>> requestsDictionary) where Request : PCLogisticRequest
        {
            if (provider != null && request != null && requestsDictionary.TryGetValue(provider, out LinkedList<Request> providerRequests))
            {
                providerRequests.Remove(request);
                if (providerRequests.Count == 0)
                {
                    requestsDictionary.Remove(provider);
                }
            }
        }

        /// <summary>
        /// With forceExecutor set, the executor's own base becomes the receiver and the
        /// closest-receiver and free-executor checks are skipped. Without it, the closest receiver
        /// must have a free executor. Next, the provider's tile must be reachable, and the work
        /// shift must pass unless ignoreWorkshift is set. Any failed step returns false.
        /// </summary>
        protected bool TryToAssignRequest<Request>(Request request, PCLogisticRequestExecutor forceExecutor = null, bool ignoreWorkshift = false) where Request : PCLogisticRequest
        {
            PCLogisticRequestReceiver bestReceiver = null;
            if (forceExecutor != null)
            {
                bestReceiver = forceExecutor.ExecutorBase;
            }
            else
            {
                bestReceiver = GetClosestReceiver(request);
                if (bestReceiver && !bestReceiver.HasFreeExecutor)
                {
                    bestReceiver = null;
                }
            }

            if (bestReceiver != null && IsReachable(GetLogisticPointTile(request.GetProvider().LogisticPoint), bestReceiver))
            {
                if (ignoreWorkshift || CheckWorkShift(bestReceiver))
                {
                    if (forceExecutor && !forceExecutor.ExecutorBase.IsExecutorFree(forceExecutor))
                    {
                        // A busy forced executor is released before the receiver tries to assign.
                        // If the receiver's TryToAssignRequest then returns false, the release is
                        // not undone.
                        forceExecutor.Release(false, false);
                    }

                    return bestReceiver.TryToAssignRequest(request, forceExecutor);
                }
            }

            return false;
        }

        /// <summary>
        /// Tries the cheapest checks first: the ignore flag, then matching region IDs, and only
        /// then the reachability query between the receiver's tile and the target tile.
        /// </summary>
        private bool IsReachable(PCTerrainGridTile tile, PCLogisticRequestReceiver receiver)
        {
            return IgnoreTerrainRestrictions ||
                   receiver.LogisticPoint.Tile.RegionAvailabilityID == tile.RegionAvailabilityID ||
                   LogisticManager.GetState().RegionsController.IsTileReachable(receiver.LogisticPoint.Tile, tile, false, AllowReachingTargetFromNeighborTiles);
        }

        /// <summary>
        /// Empty input returns null. Note that Count() enumerates the whole collection once before
        /// any filtering.
        /// </summary>
        protected Request GetBestRequestsByWeight<Provider, Request, CollectionValue>(IEnumerable<KeyValuePair<Provider, CollectionValue>> itemsCollection,
            PCLogisticRequestReceiver receiver, Func<KeyValuePair<Provider, CollectionValue>, Vector2Int> getItemTilePositionFunc, Func<PCLogisticRequestReceiver, KeyValuePair<Provider, CollectionValue>, Request> getRequestByProviderFunc,
            Func<PCLogisticRequestReceiver, IEnumerable<KeyValuePair<Provider, CollectionValue>>, IEnumerable<Request>> selectRequestFunc)
            where Request : PCLogisticRequest
        {
            if (itemsCollection.Count() == 0)
            {
                return null;
            }

            // If the receiver has its own sorter for this request type, it replaces the weight
            // ordering. Its first result is cast to Request, giving null if the cast fails.
            if (receiver.RequestSortByRequestType != null && receiver.RequestSortByRequestType.TryGetValue(typeof(Request), out Func<IEnumerable<PCLogisticRequest>, IOrderedEnumerable<PCLogisticRequest>> sortFunc))
            {
                return sortFunc.Invoke(GetAllRequestForReceiver(itemsCollection, receiver, getItemTilePositionFunc, getRequestByProviderFunc, selectRequestFunc)).FirstOrDefault() as Request;
            }

            // By default the request with the highest Weight plus distance weight wins, and a tie
            // goes to the request with the earliest CreationTime.
            return GetAllRequestForReceiver(itemsCollection, receiver,
                    getItemTilePositionFunc, getRequestByProviderFunc, selectRequestFunc).OrderByDescending(request => request.Weight + GetDistanceWeight(receiver, request))
                .ThenBy(request => request.CreationTime)
                .FirstOrDefault();
        }

        /// <summary>
        /// Returns 0 when this receiver is the request's closest receiver. Otherwise it returns
        /// minus the tile distance divided by DistanceWeightDivider. Example: provider at (0,0),
        /// receiver at (3,4), divider 2 gives -5/2 = -2.5. A null closest receiver never equals the
        /// receiver, so the penalty applies in that case.
        /// </summary>
        protected float GetDistanceWeight(PCLogisticRequestReceiver receiver, PCLogisticRequest request)
        {
            PCLogisticRequestReceiver closestReceiver = GetClosestReceiver(request);
            if (closestReceiver == receiver)
            {
                return 0f;
            }

            return -Vector2Int.Distance(request.GetProvider().LogisticPoint.TilePosIndex, receiver.LogisticPoint.TilePosIndex) / Defaults.Data.DistanceWeightDivider;
        }

        /// <summary>
        /// Keeps only items within WarehouseRange of the receiver whose request is non-null, can be
        /// executed, passes the cluster constraints and has this receiver as its closest receiver.
        /// selectRequestFunc then turns the surviving items into requests.
        /// </summary>
        protected IEnumerable<Request> GetAllRequestForReceiver<Provider, Request, CollectionValue>(IEnumerable<KeyValuePair<Provider, CollectionValue>> itemsCollection,
            PCLogisticRequestReceiver receiver, Func<KeyValuePair<Provider, CollectionValue>, Vector2Int> getItemTilePositionFunc, Func<PCLogisticRequestReceiver, KeyValuePair<Provider, CollectionValue>, Request> getRequestByProviderFunc,
            Func<PCLogisticRequestReceiver, IEnumerable<KeyValuePair<Provider, CollectionValue>>, IEnumerable<Request>> selectRequestFunc)
            where Request : PCLogisticRequest
        {
            // Where is deferred, so the filter runs each time the result is enumerated. The
            // GetClosestReceiver calls inside it reuse the shared pool at that moment.
            return selectRequestFunc.Invoke(receiver, itemsCollection.Where(item =>
            {
                if (Vector2Int.Distance(getItemTilePositionFunc.Invoke(item), receiver.LogisticPoint.TilePosIndex) <= Defaults.Data.WarehouseRange)
                {
                    Request request = getRequestByProviderFunc.Invoke(receiver, item);
                    if (request != null && request != null && request.CanBeExecuted() && CheckClustersConstrains(receiver, request))
                    {
                        return GetClosestReceiver(request) == receiver;
                    }
                }

                return false;
            }));
        }

        
        /// <summary>
        /// Uses the same checks as the filter in GetAllRequestForReceiver. The difference is that a
        /// request whose executor is already executing it is accepted even if it can no longer be
        /// executed, so work already in progress still counts as handled by this receiver.
        /// </summary>
        public bool CanReceiverHandleThisRequest(PCLogisticRequestReceiver receiver, PCLogisticRequest request)
        {
            if (request != null && request.GetProvider()
                && Vector2Int.Distance(request.GetProvider().LogisticPoint.TilePosIndex, receiver.LogisticPoint.TilePosIndex) <= Defaults.Data.WarehouseRange)
            {
                if (request.CanBeExecuted() || (request.Executor && request.Executor.IsExecutingRequest()))
                {
                    if (CheckClustersConstrains(receiver, request))
                    {
                        return GetClosestReceiver(request) == receiver;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The range test is done by the request itself against WarehouseRange. Subclasses may
        /// override this.
        /// </summary>
        public virtual IEnumerable<PCLogisticRequest> GetAllRequestInRangeOfReceiver(PCLogisticRequestReceiver receiver)
        {
            return GetAllRequests().Where(r => r.IsInRangeWithReceiver(receiver, Defaults.Data.WarehouseRange));
        }
        
        /// <summary>
        /// Linear scan for the smallest distance. Because the comparison is strict, the first
        /// receiver in list order wins a tie. The method returns null for an empty list, and also
        /// when even the nearest receiver is beyond WarehouseRange. Example: range 10 with the
        /// nearest receiver at 12 gives null.
        /// </summary>
        private PCLogisticRequestReceiver GetBestItemByDistance(List<PCLogisticRequestReceiver> itemsCollection, Vector2Int targetTilePosIndex,
            Func<PCLogisticRequestReceiver, Vector2Int> getItemTilePositionFunc)
        {
            int itemsCount = itemsCollection.Count();
            if (itemsCount == 0)
            {
                return null;
            }

            PCLogisticRequestReceiver closestReceiver = null;
            float closestDistance = float.MaxValue;
            for (int index = 0; index < itemsCount; index++)
            {
                PCLogisticRequestReceiver item = itemsCollection[index];
                float currentDistance = Vector2Int.Distance(getItemTilePositionFunc.Invoke(item), targetTilePosIndex);
                if (closestDistance > currentDistance)
                {
                    closestReceiver = item;
                    closestDistance = currentDistance;
                }
            }

            if (closestReceiver && closestDistance > Defaults.Data.WarehouseRange)
            {
                closestReceiver = null;
            }

            return closestReceiver;
        }

        /// <summary>
        /// Works in place on the list it is given, which here is the shared pool. It stores each
        /// distance on the receiver as LastCalculatedDistance, removes receivers beyond
        /// WarehouseRange while walking backwards so the indices stay valid, and sorts ascending.
        /// List.Sort is not stable, so receivers at equal distances may come out in any order.
        /// </summary>
        private List<PCLogisticRequestReceiver> OrderItemByDistance(List<PCLogisticRequestReceiver> itemsCollection, Vector2Int targetTilePosIndex,
            Func<PCLogisticRequestReceiver, Vector2Int> getItemTilePositionFunc)
        {
            int itemsCount = itemsCollection.Count();
            if (itemsCount == 0)
            {
                return itemsCollection;
            }

            for (int index = itemsCount - 1; index >= 0; index--)
            {
                PCLogisticRequestReceiver item = itemsCollection[index];
                float currentDistance = Vector2Int.Distance(getItemTilePositionFunc.Invoke(item), targetTilePosIndex);
                item.LastCalculatedDistance = currentDistance;
                if (currentDistance > Defaults.Data.WarehouseRange)
                {
                    itemsCollection.RemoveAt(index);
                }
            }

            itemsCollection.Sort((a, b) => a.LastCalculatedDistance.CompareTo(b.LastCalculatedDistance));
            return itemsCollection;
        }
        
        /// <summary>
        /// Searches from the provider's logistic point with the request's cluster-only flag and
        /// constraints, adding the subclass check IsReceiverMeetsRequestRequirements. Worker count,
        /// reachability and dedicated-provider handling keep their defaults.
        /// </summary>
        public PCLogisticRequestReceiver GetClosestReceiver(PCLogisticRequest request)
        {
            return GetClosestReceiverForLogisticPoint(request.GetProvider().LogisticPoint, request.CanBeExecutedOnlyInCluster, 
                requestConstrainFilter:request.RequestsConstrains,
                additionalReceiverCheck:receiver => IsReceiverMeetsRequestRequirements(receiver, request));
        }
        
        
        /// <summary>
        /// Distance is measured from the tile's logistic position to each receiver's TilePosIndex,
        /// so a result is always within WarehouseRange or null.
        /// </summary>
        public PCLogisticRequestReceiver GetClosestReceiverForLogisticPoint(ILogisticPointTile logisticPointTile, bool canBeExecutedOnlyInCluster,
            bool ignoreWorkersCount = false,
            ERequestConstrain requestConstrainFilter = ERequestConstrain.None,
            Func<PCLogisticRequestReceiver, bool> additionalReceiverCheck = null,
            bool ignoreCheckReachability = false,
            bool allowReceiversWithDedicatedProviders = true)
        {
            PCTerrainGridTile tile = logisticPointTile.Tile;
            List<PCLogisticRequestReceiver> receivers = GetAvailableReceiversForTile(tile, canBeExecutedOnlyInCluster, ignoreWorkersCount, requestConstrainFilter, 
                                                                                     additionalReceiverCheck, ignoreCheckReachability, allowReceiversWithDedicatedProviders); 
            
            return GetBestItemByDistance(receivers, tile.GetLogisticPosition(),
                receiver => receiver.LogisticPoint.TilePosIndex);
        }
        
        /// <summary>
        /// ToList copies the sorted pool, so the list returned here survives later lookups. The
        /// pool itself has already been filtered and reordered by OrderItemByDistance.
        /// </summary>
        public List<PCLogisticRequestReceiver> GetOrderedByDistanceAvailableReceiversForTile(ILogisticPointTile logisticPointTile, bool canBeExecutedOnlyInCluster,
            bool ignoreWorkersCount = false,
            ERequestConstrain requestConstrainFilter = ERequestConstrain.None,
            Func<PCLogisticRequestReceiver, bool> additionalReceiverCheck = null,
            bool ignoreCheckReachability = false,
            bool allowReceiversWithDedicatedProviders = true)
        {
            PCTerrainGridTile tile = logisticPointTile.Tile;
            List<PCLogisticRequestReceiver> receivers = GetAvailableReceiversForTile(tile, canBeExecutedOnlyInCluster, ignoreWorkersCount, requestConstrainFilter, 
                                                                                       additionalReceiverCheck, ignoreCheckReachability, allowReceiversWithDedicatedProviders); 
            
            receivers = OrderItemByDistance(receivers, tile.GetLogisticPosition(), receiver => receiver.LogisticPoint.TilePosIndex).ToList();
            return receivers;
        }
        
        /// <summary>
        /// Returns the shared pool itself, not a copy, so a caller must not keep it across another
        /// lookup.
        /// </summary>
        public List<PCLogisticRequestReceiver> GetAvailableReceiversForTile(PCTerrainGridTile forTile, bool canBeExecutedOnlyInCluster,
            bool ignoreWorkersCount = false,
            ERequestConstrain requestConstrainFilter = ERequestConstrain.None,
            Func<PCLogisticRequestReceiver, bool> additionalReceiverCheck = null,
            bool ignoreCheckReachability = false,
            bool allowReceiversWithDedicatedProviders = true
            )
        {
            //It's for optimisation purposes. Created the pool of receivers (lists) that are stored but not released after the call
            //because We are sure that they won't be referenced outside this function
            AvailableReceiverForTilePool.Clear();
            // The count is read once. The loops index _Receivers up to this count, so the receiver
            // list must not change while the lookup runs.
            int receiversCount = _Receivers.Count;
            // Tracks the pool length. The reduce steps use it as the start index for removing
            // backwards.
            int receiversPoolCount = 0;
            
            // Gathers cluster-based candidates. Nothing is added until the first cluster has been
            // activated.
            void FillReceiversForTilePool()
            {
                if (!ClusterManager.GetState().FirstClusterActivated)
                {
                    return;
                }
                
                PCCluster forTileCluster = forTile.GetClusterOnTile();
                // Neighbor clusters are used only for a tile with no cluster of its own, no
                // structure on it, and a platform being built on it. In that case the clusters of
                // its horizontal and vertical neighbors are collected.
                bool checkNeighbors = forTileCluster == null && !forTile.Content.IsStructure && forTile.IsPlatformDuringBuilding();
                HashSet<PCCluster> neighborClusters = null;
                bool hasNeighborClusters = false;
                if (checkNeighbors)
                {
                    foreach (PCTerrainGridTile neighborTile in forTile.GetHorizontalAndVerticalNeighborTilesWithoutThis())
                    {
                        if (neighborTile == null)
                        {
                            continue;
                        }

                        PCCluster currentCluster = neighborTile.GetClusterOnTile();
                        if (currentCluster)
                        {
                            if (!hasNeighborClusters)
                            {
                                hasNeighborClusters = true;
                                neighborClusters = new HashSet<PCCluster>();
                            }

                            neighborClusters.Add(currentCluster);
                        }
                    }
                }
                else if (forTileCluster)
                {
                    // A tile inside a cluster uses that cluster alone, and a tile that is neither
                    // in a cluster nor next to one gets no candidates from this step.
                    hasNeighborClusters = true;
                    neighborClusters = new HashSet<PCCluster> { forTileCluster };
                }

                if (!hasNeighborClusters)
                {
                    return;
                }

                for (int index = 0; index < receiversCount; index++)
                {
                    PCLogisticRequestReceiver receiver = _Receivers[index];
                    if (additionalReceiverCheck != null && !additionalReceiverCheck.Invoke(receiver))
                    {
                        continue;
                    }

                    if (!receiver.HasRequestsConstrains(requestConstrainFilter))
                    {
                        continue;
                    }

                    if (CheckReceiverForExpeditionInPreparationPhase(receiver))
                    {
                        continue;
                    }

                    if (CheckSkipForDedicatedReceiver(receiver))
                    {
                        continue;
                    }

                    PCLogisticPoint logisticPoint = receiver.LogisticPoint;
                    if (!logisticPoint)
                    {
                        // A receiver without a logistic point is logged and skipped, not added.
                        Debug.LogError("No LogisticPoint in Request Receiver!");
                        continue;
                    }
                    
                    // A receiver standing on the requested tile is accepted whatever its cluster.
                    // Any other receiver needs its own tile's cluster to be in the collected set.
                    if (forTile != logisticPoint.Tile)
                    {
                        if (neighborClusters.Contains(logisticPoint.Tile.GetClusterOnTile()))
                        {
                            AvailableReceiverForTilePool.Add(receiver);
                            receiversPoolCount++;
                        }
                    }
                    else
                    {
                        AvailableReceiverForTilePool.Add(receiver);
                        receiversPoolCount++;
                    }

                }
            }
            
            // The fallback that ignores clusters: it takes every receiver that has a logistic
            // point on a structure and passes the other checks. Unlike the fill step it does not
            // test request constraints, which ReduceReceiverPoolByRequestConstrainFilter does
            // afterwards.
            void RefillReceiversForTilePool()
            {
                for (int index = 0; index < receiversCount; index++)
                {
                    PCLogisticRequestReceiver receiver = _Receivers[index];
                    PCLogisticPoint logisticPoint = receiver.LogisticPoint;
                    if (!logisticPoint || !logisticPoint.StructureInstance)
                    {
                        continue;
                    }
                    
                    if (additionalReceiverCheck != null && !additionalReceiverCheck.Invoke(receiver))
                    {
                        continue;
                    }
                        
                    if (CheckReceiverForExpeditionInPreparationPhase(receiver))
                    {
                        continue;
                    }

                    if (CheckSkipForDedicatedReceiver(receiver))
                    {
                        continue;
                    }
                        
                    AvailableReceiverForTilePool.Add(receiver);
                    receiversPoolCount++;
                }
            }

            void ReduceReceiverPoolByReachability()
            {
                // Removes unreachable receivers, walking backwards so earlier indices stay valid
                // after RemoveAt.
                for (int index = receiversPoolCount - 1; index >= 0; index--)
                {
                    PCLogisticRequestReceiver receiver = AvailableReceiverForTilePool[index];
                    if (!IsReachable(forTile, receiver))
                    {
                        AvailableReceiverForTilePool.RemoveAt(index);
                        receiversPoolCount--;
                    }
                }
            }

            void ReduceReceiverPoolByRequestConstrainFilter()
            {
                for (int index = receiversPoolCount - 1; index >= 0; index--)
                {
                    if (!AvailableReceiverForTilePool[index].HasRequestsConstrains(requestConstrainFilter))
                    {
                        AvailableReceiverForTilePool.RemoveAt(index);
                        receiversPoolCount--;
                    }
                }
            }
            
            // Drops receivers whose workforce currently counts zero or fewer workers.
            void ReduceReceiverPoolByNoWorkers()
            {
                for (int index = receiversPoolCount - 1; index >= 0; index--)
                {
                    if (AvailableReceiverForTilePool[index].RelatedWorkforce.GetTotalWorkforceCount() <= 0)
                    {
                        AvailableReceiverForTilePool.RemoveAt(index);
                        receiversPoolCount--;
                    }
                }
            }

            // Applies only when dedicated providers are not allowed. It then skips a receiver
            // whose dedicated list contains the filter; with the filter None, it skips any
            // receiver that has a dedicated entry at all.
            bool CheckSkipForDedicatedReceiver(PCLogisticRequestReceiver receiver)
            {
                return !allowReceiversWithDedicatedProviders && (receiver.WorksOnlyWithDedicatedProviders.Contains(requestConstrainFilter)
                                                              || (requestConstrainFilter == ERequestConstrain.None && receiver.WorksOnlyWithDedicatedProviders.Count > 0));
            }

            // Order of steps: cluster-based fill first; the cluster-free refill only if that fill
            // found nothing and the request may run outside clusters; then the reachability,
            // constraint and worker reductions.
            FillReceiversForTilePool();
            //When neighborTiles doesn't contain receivers then search for receivers outside of clusters!
            if (receiversPoolCount == 0 && !canBeExecutedOnlyInCluster)
            {
                RefillReceiversForTilePool();
            }
            
            if (!ignoreCheckReachability)
            {
                ReduceReceiverPoolByReachability();
            }

            if (requestConstrainFilter != ERequestConstrain.None)
            {
                ReduceReceiverPoolByRequestConstrainFilter();
            }

            if (!ignoreWorkersCount)
            {
                ReduceReceiverPoolByNoWorkers();
            }
            return AvailableReceiverForTilePool;
        }

        /// <summary>
        /// Receivers whose workforce provider is a moving building in expedition preparation are
        /// excluded from every lookup and from the cluster comparison.
        /// </summary>
        private bool CheckReceiverForExpeditionInPreparationPhase(PCLogisticRequestReceiver receiver)
        {
            return receiver.RelatedWorkforce.GetWorkforceProvider() is PCMovingBuildingInstance { IsInExpeditionPreparationPhase: true };
        }

        /// <summary>
        /// Matching clusters pass, and that includes both being null. A cluster-only request fails
        /// across clusters. Otherwise the receiver loses if any receiver that is not preparing an
        /// expedition and that meets the request's constraints sits in the request's cluster. That
        /// loop does not check range, shift or workers.
        /// </summary>
        protected virtual bool CheckClustersConstrains(PCLogisticRequestReceiver receiver, PCLogisticRequest request, PCCluster receiverCluster, PCCluster requestCluster)
        {
            if (receiverCluster == requestCluster)
            {
                return true;
            }

            if (request.CanBeExecutedOnlyInCluster)
            {
                return false;
            }

            //In no-cluster case check if when exists better receiver that doesn't belong to any cluster
            foreach (PCLogisticRequestReceiver requestReceiver in _Receivers)
            {
                if (CheckReceiverForExpeditionInPreparationPhase(requestReceiver) || !requestReceiver.HasRequestsConstrains(request.RequestsConstrains))
                {
                    continue;
                }

                PCCluster receiverOutsideCluster = GetReceiverCluster(requestReceiver);
                if (receiverOutsideCluster == requestCluster)
                {
                    return false;
                }
            }

            return true;
        }

        protected bool CheckClustersConstrains(PCLogisticRequestReceiver receiver, PCLogisticRequest request)
        {
            // The receiver's cluster comes from its building when it has one. The request's
            // cluster is the one in range of the provider's logistic point tile.
            PCCluster receiverCluster = GetReceiverCluster(receiver);
            PCCluster requestCluster = GetLogisticPointCluster(request.GetProvider().LogisticPoint);
            return CheckClustersConstrains(receiver, request, receiverCluster, requestCluster);
        }

        /// <summary>
        /// A subclass hook used only through GetClosestReceiver. By default every receiver passes.
        /// </summary>
        protected virtual bool IsReceiverMeetsRequestRequirements(PCLogisticRequestReceiver receiver, PCLogisticRequest request)
        {
            return true;
        }

        /// <summary>
        /// Returns null without a logistic point or structure. A building returns its ClusterInfo
        /// cluster; any other structure falls back to the cluster in range of its logistic point
        /// tile.
        /// </summary>
        public PCCluster GetReceiverCluster(PCLogisticRequestReceiver requestReceiver)
        {
            PCLogisticPoint logisticPoint = requestReceiver.LogisticPoint;
            if (!logisticPoint)
            {
                return null;
            }

            PCStructureInstance structureInstance = logisticPoint.StructureInstance;
            if (!structureInstance)
            {
                return null;
            }

            if (structureInstance.GetStructureContent() is PCBuildingInstance buildingInstance)
            {
                return buildingInstance.ClusterInfo.Cluster;
            }
            
            return GetLogisticPointCluster(logisticPoint);
        }

        private PCCluster GetLogisticPointCluster(PCLogisticPoint logisticPoint)
        {
            return ClusterManager.GetClusterWithTileInRange(GetLogisticPointTile(logisticPoint));
        }

        /// <summary>
        /// Prefers the structure's center tile over the point's own tile. The reachability check in
        /// TryToAssignRequest uses the same tile.
        /// </summary>
        private PCTerrainGridTile GetLogisticPointTile(PCLogisticPoint logisticPoint)
        {
            if (logisticPoint.StructureInstance != null)
            {
                return logisticPoint.StructureInstance.CenterTile;
            }

            return logisticPoint.Tile;
        }

        /// <summary>
        /// An empty hook, run once at the end of Initialize.
        /// </summary>
        protected virtual void OnInitialize()
        {
        }

        /// <summary>
        /// An empty hook, run only when RegisterReceiver actually adds a receiver.
        /// </summary>
        protected virtual void OnReceiverRegistered(PCLogisticRequestReceiver receiver)
        {
        }

        /// <summary>
        /// An empty hook, run on every UnregisterReceiver call.
        /// </summary>
        protected virtual void OnReceiverUnregistered(PCLogisticRequestReceiver receiver)
        {
        }
    }
}
