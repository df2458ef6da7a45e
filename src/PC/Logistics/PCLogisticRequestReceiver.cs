/*
 * Connects one logistic point and its pool of citizen executors to the resource, construction,
 * scavenge, explore and event request managers, and chooses which queued request each free
 * executor takes next. Initialize registers the receiver with every manager and subscribes to
 * resource and request events. Those events, newly freed executors and new executors all lead to a
 * redistribution pass, mostly through a short coalescing delay. A pass asks each manager for one
 * candidate, favours roles with few executors, then marks an executor busy and hands it the
 * request. On destruction the subscriptions are undone and, if requested, scavenge, deposit,
 * exploration and event tasks that no remaining building can reach are cancelled.
 */
using Newtonsoft.Json;
using PC.Buildings;
using PC.Citizens;
using PC.TechTree;
using PC.TerrainGrid;
using Sirenix.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Serialization;
using IXRANEX;
using Zenject;

namespace PC.Logistics
{
    public class PCLogisticRequestReceiver : VMSerializableScriptableObject, ILogisticPoint
    {
        [Inject]
        private PCLogisticManager LogisticManager;
        [Inject]
        private PCResourceManager ResourceManager;
        [Inject]
        private IResourceRequestManager ResourceRequestManager;
        [Inject]
        private PCConstructionsRequestsManager ConstructionsRequestManager;
        [Inject]
        private PCScavengeRequestsManager ScavengersRequestManager;
        [Inject]
        private PCExploreRequestsManager ExploreRequestManager;
        [Inject]
        private PCEventRequestsManager EventRequestManager;
        [Inject]
        private PCDefaults Defaults;
        [Inject]
        private ITimeManager TimeManager;
        [Inject]
        private PCCitizenScheduleManager ScheduleManager;
        [Inject]
        private PCDepositGroupManager DepositGroupManager;
        [Inject]
        private PCTechTreeManager TechTreeManager;

        /// <summary>
        /// Logistic point this receiver serves. ChangeLogisticPoint replaces it without touching
        /// the manager registrations.
        /// </summary>
        [field: SerializeField]
        public PCLogisticPoint LogisticPoint { get; private set; }
        /// <summary>
        /// Raised after executors are added, freed, removed or reassigned, after each
        /// redistribution pass, on completed requests and on resource increases.
        /// </summary>
        [field: SerializeField]
        public event Action<PCLogisticRequestReceiver> StateChangedEvent;

        /// <summary>
        /// Executors split into free and busy sides. An assignment needs a free one, and SetBusy
        /// and SetFree move executors between the two sides.
        /// </summary>
        [SerializeField] protected BusyQueue<PCLogisticRequestExecutor> Executors;
        /// <summary>
        /// True while a delayed redistribution is pending, so repeated triggers within the delay
        /// schedule only one callback.
        /// </summary>
        [SerializeField] private bool delayedDistributeQueued;

        public IReadOnlyCollection<PCLogisticRequestExecutor> GetExecutors() => Executors.All;
        public bool ContainsExecutor(PCLogisticRequestExecutor executor) => Executors.Contains(executor);
        /// <summary>
        /// Free and busy status come straight from the executor queue.
        /// </summary>
        public bool HasFreeExecutor => Executors.HasFree;
        public bool HasBusyExecutor => Executors.HasBusy;
        public bool HasAnyExecutor => Executors.HasAny;

        [SerializeField] private ERequestConstrain _RequestsConstrains;
        [SerializeField] private HashSet<ERequestConstrain> _WorksOnlyWithDedicatedProviders;

        public ERequestConstrain RequestsConstrains => _RequestsConstrains;
        /// <summary>
        /// None always passes. Otherwise this is true when any bit of the given flag is set in the
        /// receiver's constraints; for example, with Porter|Builder set, asking for Builder returns
        /// true.
        /// </summary>
        public bool HasRequestsConstrains(ERequestConstrain constrain) => 
            constrain == ERequestConstrain.None || (RequestsConstrains & constrain) != ERequestConstrain.None;

        [field: SerializeField] public PCCitizenWorkforce RelatedWorkforce{ get; private set; }
        [field: SerializeField] public PCStructureWorkloadStateController StructureWorkloadStateController { get; private set; }
        public IReadOnlyCollection<ERequestConstrain> WorksOnlyWithDedicatedProviders => _WorksOnlyWithDedicatedProviders;
        /// <summary>
        /// Optional ordering functions keyed by request type. They stay null unless passed to
        /// Initialize.
        /// </summary>
        [field:SerializeField] public Dictionary<Type, Func<IEnumerable<PCLogisticRequest>, IOrderedEnumerable<PCLogisticRequest>>> RequestSortByRequestType { get; private set; }
        /// <summary>
        /// Set by PrepareToCancelRequestsWhenDestroyed. OnDestroy then cancels venture tasks that
        /// no other building can still handle.
        /// </summary>
        [SerializeField] private bool ShouldCancelRequestsWhenDestroyed;

        public void PrepareToCancelRequestsWhenDestroyed()
        {
            ShouldCancelRequestsWhenDestroyed = true;
        }

        public void Initialize(
            PCLogisticPoint logisticPoint, 
            ERequestConstrain requestsConstrains, 
            PCCitizenWorkforce workforce, 
            HashSet<ERequestConstrain> worksOnlyWithDedicatedProviders = null, 
            Dictionary<Type, Func<IEnumerable<PCLogisticRequest>, IOrderedEnumerable<PCLogisticRequest>>> requestSortByRequestType = null)
        {
            // A null set becomes an empty one, so WorksOnlyWithDedicatedProviders is not null
            // after Initialize.
            _WorksOnlyWithDedicatedProviders = worksOnlyWithDedicatedProviders ?? new HashSet<ERequestConstrain>();
            SetConstrains(requestsConstrains);
            RequestSortByRequestType = requestSortByRequestType;
            name = logisticPoint.ToString();
            LogisticPoint = logisticPoint;
            // Initialize starts with an empty executor queue; executors join later through
            // AddExecutor.
            Executors = new BusyQueue<PCLogisticRequestExecutor>();
            RelatedWorkforce = workforce;
            // Any resource increase schedules a delayed redistribution, because requests waiting
            // on stock may become assignable. OnDestroy removes this handler again.
            ResourceManager.GetState().ResourceValueIncreased += OnResourceAdded;
            RegisterReceiver();

            // Both events go to the one-argument overload, which only schedules the delayed pass
            // instead of redistributing inline.
            ResourceRequestManager.PointCached += TryToRedistributeQueuedRequests;
            ResourceRequestManager.RequestAdded += TryToRedistributeQueuedRequests;

            // Only a building whose active function is a resource warehouse gets a workload state
            // controller; on other receivers it stays null.
            if (RelatedWorkforce.GetWorkforceProvider() is PCBuildingInstance building && building.ActiveFunction is PCBuildingFunctionResourceWarehouse)
                StructureWorkloadStateController = GenericFactory.Create<PCStructureWorkloadStateController>(this).Initialize(this);
        }

        /// <summary>
        /// Replaces the constraint flags outright; no re-registration or redistribution follows.
        /// </summary>
        public void SetConstrains(ERequestConstrain requestsConstrains)
        {
            _RequestsConstrains = requestsConstrains;
        }

        public void ChangeLogisticPoint(PCLogisticPoint logisticPoint)
        {
            LogisticPoint = logisticPoint;
        }

        public override void OnDestroy()
        {
            // Cleanup runs only when the game controller allows OnDestroy logic for this object;
            // the base OnDestroy runs either way.
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                ResourceManager.GetState().ResourceValueIncreased -= OnResourceAdded;
                ResourceRequestManager.PointCached -= TryToRedistributeQueuedRequests;
                ResourceRequestManager.RequestAdded -= TryToRedistributeQueuedRequests;
                LogisticManager.RemoveRequestReceiver(this);
                UnregisterReceiver();
                if (ShouldCancelRequestsWhenDestroyed)
                {
                    // Cancellation runs after this receiver has unregistered from every manager.
                    CancelVentureTasksThatCanNotBeHandled();
                }
            }

            base.OnDestroy();
        }

        private void CancelVentureTasksThatCanNotBeHandled()
        {
            // Only receivers whose workforce provider is a building count as able to reach a task.
            var viableReceivers = LogisticManager.GetState().RequestReceivers
                .Where(r => r.RelatedWorkforce.GetWorkforceProvider() is PCBuildingInstance).ToList();
            
            // The perk state is read once and passed to every cancellation check.
            bool isSwimmingUnlocked = TechTreeManager.IsPerkUnlocked("ScavengerSwimming_Node");

            CancelBuildingScavengeRequests(viableReceivers, isSwimmingUnlocked);
            CancelRemainingDepositGroups(viableReceivers, isSwimmingUnlocked);
            CancelExplorationFlags(viableReceivers, isSwimmingUnlocked);
            CancelEventApproachRequests(viableReceivers, isSwimmingUnlocked);
        }

        private void CancelBuildingScavengeRequests(List<PCLogisticRequestReceiver> viableReceivers, bool isSwimmingUnlocked)
        {
            // Loops over a copy, so the loop does not enumerate the manager's own collection while
            // scavenges are cancelled.
            var scavengeRequests = ScavengersRequestManager.GetAllRequests().ToList();
            foreach (var request in scavengeRequests)
            {
                var scavengeRequest = request as PCLogisticRequestScavenge;
                
                var derelicController = scavengeRequest.GetProviderDerelictModulesController();
                var destinationPoint = scavengeRequest.GetProvider();

                // Requests without a derelict modules controller or a provider are skipped.
                if (derelicController == null || destinationPoint == null)
                    continue;

                // The scavenge is cancelled at its provider when the provider's logistic point is
                // judged unreachable.
                if(ShouldVentureTaskBeCanceled(viableReceivers, isSwimmingUnlocked, destinationPoint.LogisticPoint))
                    derelicController.CancelScavenge();
            }
        }

        private void CancelRemainingDepositGroups(List<PCLogisticRequestReceiver> viableReceivers, bool isSwimmingUnlocked)
        {
            var depositGroups = DepositGroupManager.Groups.ToList();
            foreach (var depositGroup in depositGroups)
            {
                var group = depositGroup as PCDepositGroup;
                    
                // Groups that cannot be deleted, or that already have a dedicated workforce, are
                // left alone.
                if (group == null || !group.CanBeDeleted() || group.DedicatedWorkforce != null)
                    continue;

                // The area's first tile supplies both the position and the tile for the check.
                if (ShouldVentureTaskBeCanceled(viableReceivers, isSwimmingUnlocked, group.SelectedArea.Tile1.GetLogisticPosition(), group.SelectedArea.Tile1))
                    group.Dispose();
            }
        }

        private void CancelExplorationFlags(List<PCLogisticRequestReceiver> viableReceivers, bool isSwimmingUnlocked)
        {
            var flags = ExploreRequestManager.GetExplorePoints().ToList();
            foreach (var flag in flags)
            {
                if (ShouldVentureTaskBeCanceled(viableReceivers, isSwimmingUnlocked, flag))
                    flag.Cancel();
            }   
        }

        private void CancelEventApproachRequests(List<PCLogisticRequestReceiver> viableReceivers, bool isSwimmingUnlocked)
        {
            // Controllers are collected first and cancelled after the loop, so cancelling does not
            // change the dictionary while it is being enumerated.
            var requestsToCancel = new List<PCBuildingDerelictModulesController>();
            foreach (var pair in EventRequestManager.GetProvidersAndRequestsDictionary())
            {
                var controller = pair.Key as PCBuildingDerelictModulesController;
                if (controller == null)
                {
                    // Providers of another type are logged and skipped, never cancelled.
                    Debug.LogError("Provider of PCLogisticRequestEvent is not PCBuildingDerelictModulesController type!");
                    continue;
                }

                if (ShouldVentureTaskBeCanceled(viableReceivers, isSwimmingUnlocked, controller.RequestProvider.LogisticPoint))
                    requestsToCancel.Add(controller);
            }

            foreach (var derelicController in requestsToCancel)
            {
                derelicController.CancelEvent();
            }
        }

        private bool ShouldVentureTaskBeCanceled(
            List<PCLogisticRequestReceiver> viableReceivers, 
            bool isSwimmingUnlocked,
            PCLogisticPoint logisticPoint)
        {
            // Forwards the point's tile index and tile to the position-based check.
            return ShouldVentureTaskBeCanceled(viableReceivers, isSwimmingUnlocked, logisticPoint.TilePosIndex, logisticPoint.Tile);
        }

        /// <summary>
        /// Returns true when the task should be cancelled. That happens first when no viable
        /// receiver lies within WarehouseRange by Euclidean tile distance; for example, a task at
        /// (0,0) and a warehouse at (3,4) are 5 apart and stay in reach only if WarehouseRange is
        /// at least 5. An empty viable list therefore always cancels.
        /// </summary>
        private bool ShouldVentureTaskBeCanceled(
            List<PCLogisticRequestReceiver> viableReceivers, 
            bool isSwimmingUnlocked, 
            Vector2Int logisticPosition, 
            PCTerrainGridTile tile)
        {
            var canBuildingAccessTask = false;

            foreach (var receiver in viableReceivers)
            {
                var warehouseDistance = Vector2Int.Distance(logisticPosition, receiver.LogisticPoint.TilePosIndex);
                if (warehouseDistance <= Defaults.Data.WarehouseRange)
                {
                    canBuildingAccessTask = true;
                    break;
                }
            }

            if (!canBuildingAccessTask)
                return true;

            var availableReceivers = ScavengersRequestManager.GetAvailableReceiversForTile(
                tile, 
                true, 
                false, 
                ERequestConstrain.None, 
                null, 
                false, 
                true);
            
            // A task within reach is cancelled only when the scavenge manager reports no available
            // receivers for the tile and swimming is locked.
            return availableReceivers.Count == 0 && !isSwimmingUnlocked;
        }

        public void RegisterReceiver()
        {
            // Registers with the logistic manager and all five request managers;
            // UnregisterReceiver undoes each of these.
            LogisticManager.AddRequestReceiver(this);
            ResourceRequestManager.RegisterReceiver(this);
            ConstructionsRequestManager.RegisterReceiver(this);
            ScavengersRequestManager.RegisterReceiver(this);
            ExploreRequestManager.RegisterReceiver(this);
            EventRequestManager.RegisterReceiver(this);
        }

        public void UnregisterReceiver()
        {
            LogisticManager.RemoveRequestReceiver(this);
            ResourceRequestManager.UnregisterReceiver(this);
            ConstructionsRequestManager.UnregisterReceiver(this);
            ScavengersRequestManager.UnregisterReceiver(this);
            ExploreRequestManager.UnregisterReceiver(this);
            EventRequestManager.UnregisterReceiver(this);
        }

        /// <summary>
        /// Duplicates are ignored. An executor added as busy triggers no redistribution, while a
        /// free one triggers either a delayed pass or an immediate one.
        /// </summary>
        public void AddExecutor(PCLogisticRequestExecutor executor, bool delayedRedistribute = false, bool addAsBusy = false)
        {
            if (Executors.Contains(executor))
                return;
            
            if (addAsBusy)
                Executors.AddNewBusy(executor);
            else
            {
                Executors.AddNewFree(executor);
                if (delayedRedistribute)
                    LazyRedistributeQueuedRequests();
                else
                    TryToRedistributeQueuedRequests();
            }
            StateChangedEvent?.Invoke(this);
        }

        /// <summary>
        /// Event-handler form of redistribution. It ignores the request and only schedules the
        /// delayed pass.
        /// </summary>
        private void TryToRedistributeQueuedRequests(PCLogisticRequest request)
        {
            LazyRedistributeQueuedRequests();
        }

        public bool IsExecutorFree(PCLogisticRequestExecutor executor)
        {
            // True only when this exact executor is currently on the free side.
            return Executors.TryGetFree(out var freeExecutor, requestExecutor => requestExecutor == executor);
        }

        /// <summary>
        /// Fails on a null request or on one that already has an executor. Without an explicit
        /// executor, the first free one with a living citizen is used, and the method returns false
        /// if there is none.
        /// </summary>
        public bool TryToAssignRequest(PCLogisticRequest request, PCLogisticRequestExecutor executor = null)
        {
            if (request == null || request.Executor != null)
                return false;

            if (executor is not null || Executors.TryGetFree(out executor, freeExecutor => freeExecutor.Citizen && freeExecutor.Citizen.IsAlive()))
            {
                // An executor that is passed in skips the liveness filter, so a dead citizen is
                // only logged here, not rejected.
                if (!executor.Citizen.IsAlive())
                    Debug.LogError("Request on dead citizen " + executor.Citizen);

                // Every manager is told about the selection, whatever the request's type.
                ConstructionsRequestManager.SelectRequest(request);
                ScavengersRequestManager.SelectRequest(request);
                ResourceRequestManager.SelectRequest(request);
                ExploreRequestManager.SelectRequest(request);
                EventRequestManager.SelectRequest(request);

                // An executor outside this receiver's queue is still assigned but is not marked
                // busy here.
                if (Executors.Contains(executor))
                    Executors.SetBusy(executor);
                else if (IsExecutorFree(executor))
                    Debug.LogError("Executor is in free list but not in all list: " + executor.GetSerializationID());

                bool isResourceRequest = request is PCLogisticRequestResource;

                // Removing before adding keeps exactly one subscription of each handler when an
                // executor is assigned repeatedly.
                executor.EventRequestCompleted -= OnRequestCompleted;
                executor.EventRequestCompleted += OnRequestCompleted;
                
                executor.EventRequestCanceled -= OnRequestCanceled;
                executor.EventRequestCanceled += OnRequestCanceled;
                
                // The flag tells the executor whether this is a resource request.
                executor.SetRequest(request, isResourceRequest);

                return true;
            }

            return false;
        }

        public void TryToRedistributeQueuedRequests()
        {
            // Cleared so that later triggers can schedule a new delayed pass.
            delayedDistributeQueued = false;

            // Exits when the receiver has been destroyed, since a delayed callback or event can
            // still arrive after that.
            if (this == null || Equals(null))
                return;

            //while request is there and there are free executors
            while (Executors.HasFree)
            {
                var request = GetBestRequest();

                if (!TryToAssignRequest(request))
                    break;
            }
            
            StateChangedEvent?.Invoke(this);
        }
        
        /// <summary>
        /// Gets the most prioritized request, considering all types of requests that are there to assign. 
        /// </summary>
        public PCLogisticRequest GetBestRequest()
        {
            // At most one candidate is collected from each of the five managers.
            List<PCLogisticRequest> requests = new List<PCLogisticRequest>();
            
            if(ScavengersRequestManager.TryToGetRequest(this, out var scavengerReceiverRequest))
                requests.Add(scavengerReceiverRequest);

            if(ConstructionsRequestManager.TryToGetRequest(this, out var constructionReceiverRequest))
                requests.Add(constructionReceiverRequest);

            if(ResourceRequestManager.TryToGetRequest(this, out var resourceReceiverRequest))
                requests.Add(resourceReceiverRequest);

            if(ExploreRequestManager.TryToGetRequest(this, out var exploreReceiverRequest))
                requests.Add(exploreReceiverRequest);

            if(EventRequestManager.TryToGetRequest(this, out var eventReceiverRequest))
                requests.Add(eventReceiverRequest);
            
            // After the role filter, the highest Weight wins and ties go to the earliest
            // CreationTime. The result is null when no manager had a candidate.
            return FilterRequestsByPreferredTypes(requests)
                .OrderByDescending(r => r.Weight).ThenBy(r => r.CreationTime)
                .FirstOrDefault();
        }

        private List<PCLogisticRequest> FilterRequestsByPreferredTypes(List<PCLogisticRequest> requests)
        {
           
            // Maps a request to the role that handles it; scavenge, explore and event requests
            // share the Scavenger role.
            ERequestConstrain ConvertRequestTypeToConstrain(PCLogisticRequest request) => request switch
            {
                PCLogisticRequestScavenge or PCLogisticRequestExplore or PCLogisticRequestEvent => ERequestConstrain.Scavenger,
                PCLogisticRequestResource => ERequestConstrain.Porter,
                PCLogisticRequestConstruction => ERequestConstrain.Builder,
                _ => ERequestConstrain.None
            };

          
            // Inverse mapping, used to pick the request types of a preferred role.
            HashSet<Type> ConvertConstrainToRequestTypes(ERequestConstrain constrain) => constrain switch
            {
                ERequestConstrain.Scavenger => new HashSet<Type>() { typeof(PCLogisticRequestScavenge), typeof(PCLogisticRequestExplore), typeof(PCLogisticRequestEvent) },
                ERequestConstrain.Builder => new HashSet<Type>() { typeof(PCLogisticRequestConstruction) },
                ERequestConstrain.Porter => new HashSet<Type>() { typeof(PCLogisticRequestResource) },
                _ => new HashSet<Type>()
            };
            
            List<PCLogisticRequest> preferredRequests = null;
            // Dictionary to count requests per role
            var requestsExecutions = new Dictionary<ERequestConstrain, int>()
            {
                { ERequestConstrain.Scavenger, 0 },
                { ERequestConstrain.Builder, 0 },
                { ERequestConstrain.Porter, 0 }
            };

            var executors = GetExecutors(); 

            // Count requests by role
            foreach (var requestExecutor in executors)
            {
                // Only executors holding a request that is neither completed nor canceled count
                // toward its role.
                if (requestExecutor.RequestExecuteCommand)
                {
                    var request = requestExecutor.RequestExecuteCommand.GetRequest();
                    if (request && request.State != ELogisticRequestState.Completed && request.State != ELogisticRequestState.Canceled)
                    {
                        requestsExecutions[ConvertRequestTypeToConstrain(request)]++;
                    }
                }
                // A deposit scavenge completes its request on arrival; its executor stays busy on
                // site until CollectResources releases it.
                else if (requestExecutor.AnimationType == PCLogisticRequestExecutor.EAnimationType.ResourceScavenge && !IsExecutorFree(requestExecutor))
                {
                    requestsExecutions[ERequestConstrain.Scavenger]++;
                }
            }

            // Determine which roles are "empty"
            foreach (var execution in requestsExecutions)
            {
                // Example: 4 executors with 1 running a scavenge give 0.25 for Scavenger; if
                // ScavengersSlots is 0.5, Scavenger counts as under-staffed and its requests are
                // preferred. With no executors the ratio is NaN, the comparison fails and no role
                // is preferred.
                var executionRatio = (float)execution.Value / (float)executors.Count;
                var slotsRatio = 0f;

                switch (execution.Key)
                {
                    case ERequestConstrain.Scavenger:
                        slotsRatio = Defaults.Data.ScavengersSlots;
                        break;
                    case ERequestConstrain.Porter:
                        slotsRatio = Defaults.Data.PortersSlots;
                        break;
                    case ERequestConstrain.Builder:
                        slotsRatio = Defaults.Data.BuildersSlots;
                        break;
                }

                // The first role in the dictionary's enumeration order that is at or below its
                // slot ratio and has matching candidates decides; only its requests are returned.
                if (executionRatio <= slotsRatio )
                {
                    var preferredTypes = ConvertConstrainToRequestTypes(execution.Key);
                
                    preferredRequests = requests
                        .Where(r => preferredTypes.Any(t => t.IsInstanceOfType(r)))
                        .ToList();

                    if (preferredRequests.Count > 0)
                    {
                        return preferredRequests; 
                    }
                }
            }
            
            // No under-staffed role had candidates, so all candidates compete.
            return requests;
        }

        /// <summary>
        /// Unsubscribes both handlers, so completion is handled once per assignment.
        /// </summary>
        private void OnRequestCompleted(PCLogisticRequestExecutor executor)
        {
            executor.EventRequestCompleted -= OnRequestCompleted;
            executor.EventRequestCanceled -= OnRequestCanceled;
            
            StateChangedEvent?.Invoke(this);
        }
        
        /// <summary>
        /// Cancellation only unsubscribes and raises no state change.
        /// </summary>
        private void OnRequestCanceled(PCLogisticRequestExecutor executor)
        {
            executor.EventRequestCompleted -= OnRequestCompleted;
            executor.EventRequestCanceled -= OnRequestCanceled;
        }
        
        /// <summary>
        /// The freed executor picks up work at the next delayed pass rather than immediately.
        /// </summary>
        public void SetExecutorAsFree(PCLogisticRequestExecutor executor)
        {
            Executors.SetFree(executor);

            DelayedRedistribute();
            StateChangedEvent?.Invoke(this);
        }

        public void RemoveExecutor(PCLogisticRequestExecutor executor, bool isDead)
        {
            // Executors flagged for removal in base are kept while they are away from base or
            // still executing.
            if (executor.RemoveInBase && (!executor.IsInBase || executor.IsExecutingRequest()))
                return;

            if (!Executors.Contains(executor))
                return;
            
            Executors.Remove(executor);

            StateChangedEvent?.Invoke(this);

            // An executor with an in-progress request leaves the queue now but is disposed only
            // when that request completes or is canceled.
            if (executor.RequestExecuteCommand?.GetRequest()?.State == ELogisticRequestState.InProgress)
            {
                executor.EventRequestCompleted += DisposeExecutor;
                executor.EventRequestCanceled += DisposeExecutor;
            }
            else
                DisposeExecutor(executor, isDead);
        }

        /// <summary>
        /// Event-handler form of disposal; it derives isDead from whether the citizen is still
        /// alive.
        /// </summary>
        private void DisposeExecutor(PCLogisticRequestExecutor requestExecutor)
        {
            DisposeExecutor(requestExecutor, !requestExecutor.Citizen.IsAlive());
        }

        /// <summary>
        /// Reassigns related workforce and executor task from this building to the other one
        /// </summary>
        /// <param name="executor"> Executor to reassign </param>
        /// <param name="newBase"> New base for the executor </param>
        /// <param name="addAsBusy">If true, then the citizen will immediately become busy</param>
        public void ReassignExecutorToNewBase(PCLogisticRequestExecutor executor, PCLogisticRequestReceiver newBase, bool addAsBusy)
        {
            // Drops every handler this receiver attached, including any pending deferred disposal,
            // before handing the executor over.
            executor.EventRequestCompleted -= OnRequestCompleted;
            executor.EventRequestCanceled -= OnRequestCanceled;
            executor.EventRequestCompleted -= DisposeExecutor;
            executor.EventRequestCanceled -= DisposeExecutor;
            
            if (Executors.Contains(executor))
            {
                Executors.Remove(executor);
                StateChangedEvent?.Invoke(this);
            }

            executor.ChangeExecutorBase(newBase);

            // With addAsBusy false, the new base redistributes immediately, so the executor may
            // receive a request there at once.
            newBase.AddExecutor(executor, false, addAsBusy);

            // The citizen takes a usage slot in the new base's workforce.
            newBase.RelatedWorkforce.GetUsageSlots().AssignCitizen(executor.Citizen);

            //This rebind should be done via any method but in duplicated usages slots
            //It's needed because we cannot wait until the executor is finished and set as free
            //otherwise, execution can be done from previous base which causes many errors 
            if (ReferenceEquals(executor.Citizen.NeedManager.CurrentExecutionCommand.RelatedUsageSlots, RelatedWorkforce.GetUsageSlots()))
                executor.Citizen.NeedManager.CurrentExecutionCommand.OverrideUsageSlots(newBase.RelatedWorkforce.GetUsageSlots());

            // From here on, completion and cancellation are reported to the new base's handlers.
            executor.EventRequestCompleted += newBase.OnRequestCompleted;
            executor.EventRequestCanceled += newBase.OnRequestCanceled;
        }

        /// <summary>
        /// Detaches this receiver's handlers, disposes the executor and destroys the object
        /// immediately; the executor must not be used afterwards.
        /// </summary>
        private void DisposeExecutor(PCLogisticRequestExecutor executor, bool isDead)
        {
            executor.EventRequestCompleted -= OnRequestCompleted;
            executor.EventRequestCanceled -= OnRequestCanceled;
            
            executor.Dispose(isDead);
            DestroyImmediate(executor);
        }

        private void OnResourceAdded(PCResource obj)
        {
            DelayedRedistribute();
            StateChangedEvent?.Invoke(this);
        }
        
        /// <summary>
        /// Coalesces triggers. The first call schedules one pass 0.05 seconds later in unscaled
        /// time, so the pass still runs when game time is paused or slowed; calls made before it
        /// fires return at once.
        /// </summary>
        private void DelayedRedistribute()
        {
            if (delayedDistributeQueued)
                return;
            
            delayedDistributeQueued = true;

            LeanTween.delayedCall(0.05f, () =>
            {
                delayedDistributeQueued = false;
                TryToRedistributeQueuedRequests();
            }).setIgnoreTimeScale(true);
        }

        /// <summary>
        /// Tries to distribute queued requests with little delay. 
        /// [Informative] Requests can be queued in many cases, for example if there are no free executors.
        /// </summary>
        public void LazyRedistributeQueuedRequests()
        {
            // Public entry point to the coalesced delayed pass.
            DelayedRedistribute();
        }

        /// <summary>
        /// Gets current amount of request's weight that has to be completed based on new tuning.
        /// </summary>
        public float GetWorkloadFactor(int interruptMaxValue = 0)
        {
            // Requests from the five managers are merged with Union, so a request listed by
            // several of them counts once. For each request the sum adds a weight term and an age
            // term measured on a phase-aligned clock.
            var workloadFactor = 0f;

            // get all request types
            var requests = ScavengersRequestManager
                .GetAllRequestForReceiver(this)
                .Union(ConstructionsRequestManager.GetAllRequestForReceiver(this))
                .Union(ResourceRequestManager.GetAllRequestForReceiver(this))
                .Union(ExploreRequestManager.GetAllRequestForReceiver(this))
                .Union(EventRequestManager.GetAllRequestForReceiver(this));
            
            // get duration of work phase in ticks
            var workPhaseBeginTick = Defaults.Data.Phases
                .First(p => p.Item1 == nameof(PCGameFlowsSubterrain.Phase_Work))
                .Item2;
            // Ticks from the start of the work phase to the end of a cycle; for example, 100 ticks
            // per cycle with work starting at 40 gives 60.
            var cycleTickCount = Defaults.Data.BaseTicksPerCycle - workPhaseBeginTick;
            // Loop through all requests
            foreach (var request in requests)
            {
                // Position of the creation tick within its cycle.
                var tickOffSetFromPhaseBegin = request.CreationTime % Defaults.Data.BaseTicksPerCycle;
                // request moved to next day
                tickOffSetFromPhaseBegin = tickOffSetFromPhaseBegin > workPhaseBeginTick ? Defaults.Data.BaseTicksPerCycle : tickOffSetFromPhaseBegin;
                // Cycle index in which the request was created.
                var creationTickCycle = request.CreationTime / Defaults.Data.BaseTicksPerCycle;

                // days difference
                var ticksInBetween = (ScheduleManager.Cycle - (creationTickCycle + tickOffSetFromPhaseBegin / Defaults.Data.BaseTicksPerCycle)) * cycleTickCount + tickOffSetFromPhaseBegin;
                // Example with 100 ticks per cycle, work starting at 40, a request created at tick
                // 200 and current cycle 3: the offset is 0, the creation cycle is 2, ticks in
                // between are (3-2)*60+0 = 60, so the synchronized tick is 260.
                var creationTickSynchronizedToPhases = creationTickCycle * Defaults.Data.BaseTicksPerCycle + ticksInBetween;

                // Adds Weight times WorkloadFactorWeightMultiplier plus CurrentTick minus the
                // synchronized creation tick. Continuing the example at tick 300, that is Weight
                // times the multiplier plus 40.
                workloadFactor += request.Weight * Defaults.Data.WorkloadFactorWeightMultiplier + (TimeManager.CurrentTick - creationTickSynchronizedToPhases);

                // break when the maximum is crossed
                if (interruptMaxValue > 0 && workloadFactor >= interruptMaxValue)
                {
                    // A positive interruptMaxValue stops the sum once it is reached; zero or less
                    // sums every request.
                    return workloadFactor;
                }
            }
            return workloadFactor;
        }

        /// <summary>
        /// Starts at 1 and changes only by multiplication.
        /// </summary>
        [field: SerializeField] public float RequestExecutionSpeedModifier { get; private set; } = 1f;
        
        public void ApplyRequestExecutionSpeedModifier(float modifier)
        {
            // Modifiers stack multiplicatively: 1.5 applied twice gives 2.25, and a modifier of 0
            // keeps the value at 0 from then on.
            RequestExecutionSpeedModifier *= modifier;
        }

        [JsonIgnore]
        public float LastCalculatedDistance = float.MaxValue;

    }
}
