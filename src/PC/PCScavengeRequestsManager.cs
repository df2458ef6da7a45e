/*
 * Keeps scavenge logistic requests for buildings that belong to deposit groups and offers them to
 * scavenger receivers. When a group appears, each of its selected buildings is recorded in
 * BuildingsInDepositGroups and the group's events are subscribed. Requests are built from the
 * building's resource deposit and queued per building in BuildingInstancesRequests. A building's
 * logistic priority is kept equal to the highest priority among its groups. Receivers get requests
 * through the base class's weighting helpers, filtered by the receiver building's resource limits.
 * Groups added before OnInitialize subscribes are not seen by this manager.
 */
using PC.Buildings;
using PC.Citizens;
using PC.Logistics;
using PC.TechTree;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zenject;

namespace PC
{
    public class PCScavengeRequestsManager : PCAbstractRequestsManager
    {
        /// <summary>
        /// Maps each registered building to the groups that select it. A building stays a key only
        /// while its list is non-empty, which SetMaxPriorityForBuilding relies on when it takes the
        /// maximum.
        /// </summary>
        [SerializeField]
        private Dictionary<PCBuildingInstance, List<IDepositGroup>> BuildingsInDepositGroups = new Dictionary<PCBuildingInstance, List<IDepositGroup>>();
        /// <summary>
        /// Scavenge requests this manager created for each building, in creation order.
        /// CreateScavengeRequest appends to the end, and the selection helpers read these lists.
        /// </summary>
        [SerializeField]
        private Dictionary<PCBuildingInstance, LinkedList<PCLogisticRequestScavenge>> BuildingInstancesRequests = new Dictionary<PCBuildingInstance, LinkedList<PCLogisticRequestScavenge>>();

        [Inject] private PCDepositGroupManager DepositGroupManager;
        [Inject] private PCTechTreeManager TechTreeManager;

        /// <summary>
        /// Only scavenger receivers are offered these requests.
        /// </summary>
        protected override ERequestConstrain AllowedReceivers => ERequestConstrain.Scavenger;
        public override bool IgnoreTerrainRestrictions
        {
            get
            { 
                // Terrain restrictions stop applying once the swimming perk is unlocked in the
                // tech tree.
                return !TechTreeManager.GetState().ScavengerSwimmingPerk.IsLocked();
            } 
        }
        [field: SerializeField]
        public event Action<PCLogisticRequestScavenge> EventRequestAdded;

        protected override void OnInitialize()
        {
            // These subscriptions are undone in OnDestroy.
            DepositGroupManager.GetState().EventGroupAdded += OnGroupAdded;
            DepositGroupManager.GetState().EventGroupRemoved += OnGroupRemoved;
        }

        private void OnGroupAdded(IDepositGroup group)
        {
            // Buildings already selected when the group arrives are registered here, so they get
            // requests without waiting for an EventBuildingAdded.
            foreach (var building in group.SelectedBuildings)
            {
                RegisterBuildingInstance(group, building);
            }
            // Each subscription here is mirrored in OnGroupRemoved. Keep the two in step so
            // handlers are neither doubled nor left attached to removed groups.
            group.EventBuildingAdded += RegisterBuildingInstance;
            group.EventBuildingRemoved += UnregisterBuildingInstance;
            group.EventResourceActivated += OnResourceActivatedInDepositGroup;
            group.EventResourceDeactivated += OnResourceDeactivatedInDepositGroup;
            group.LogisticPriority.EventPriorityChanged += OnPriorityChanged;
        }

        private void OnGroupRemoved(IDepositGroup group)
        {
            // Buildings are unregistered before the handlers are detached, so a building that is
            // in no other group loses its requests.
            foreach (var building in group.SelectedBuildings)
            {
                UnregisterBuildingInstance(group, building);
            }
            group.EventBuildingAdded -= RegisterBuildingInstance;
            group.EventBuildingRemoved -= UnregisterBuildingInstance;
            group.EventResourceActivated -= OnResourceActivatedInDepositGroup;
            group.EventResourceDeactivated -= OnResourceDeactivatedInDepositGroup;
            group.LogisticPriority.EventPriorityChanged -= OnPriorityChanged;
        }

        /// <summary>
        /// On a building's first group, this also subscribes to its primary workforce's citizen
        /// removal, so a departing citizen triggers a new request. Priority is set before requests
        /// are created.
        /// </summary>
        private void RegisterBuildingInstance(IDepositGroup group, PCBuildingInstance buildingInstance)
        {
            if (!BuildingsInDepositGroups.TryGetValue(buildingInstance, out var list))
            {
                list = new List<IDepositGroup>();
                BuildingsInDepositGroups.Add(buildingInstance, list);
                buildingInstance.GetPrimaryWorkforce().EventCitizenRemoved += OnCitizenRemovedFromDeposit;
            }
            list.Add(group);
            SetMaxPriorityForBuilding(buildingInstance);
            CreateScavengeRequest(buildingInstance);
        }

        /// <summary>
        /// Unknown buildings are ignored. Removing the last group detaches the workforce handler,
        /// releases and disposes the building's requests, and drops the key. Otherwise the priority
        /// is recomputed from the remaining groups.
        /// </summary>
        private void UnregisterBuildingInstance(IDepositGroup group, PCBuildingInstance buildingInstance)
        {
            if (BuildingsInDepositGroups.TryGetValue(buildingInstance, out var list))
            {
                list.Remove(group);

                if (list.Count == 0)
                {
                    buildingInstance.GetPrimaryWorkforce().EventCitizenRemoved -= OnCitizenRemovedFromDeposit;
                    RemoveAllRequests(buildingInstance);
                    BuildingsInDepositGroups.Remove(buildingInstance);
                }
                else
                {
                    SetMaxPriorityForBuilding(buildingInstance);
                }
            }
        }

        /// <summary>
        /// Adds requests limited to the newly active resource for every selected building that is
        /// still registered.
        /// </summary>
        private void OnResourceActivatedInDepositGroup(IDepositGroup depositGroup, PCResource resource)
        {
            foreach (var building in depositGroup.SelectedBuildings)
            {
                if (BuildingsInDepositGroups.TryGetValue(building, out _))
                {
                    CreateScavengeRequest(building, resource);
                }
            }
        }

        /// <summary>
        /// Removes only requests that are reserved and still waiting, and whose scavenged resource
        /// is the deactivated one and comes from this group. A request that cannot be cancelled is
        /// disposed instead.
        /// </summary>
        private void OnResourceDeactivatedInDepositGroup(IDepositGroup depositGroup, PCResource resource)
        {
            foreach (var building in depositGroup.SelectedBuildings)
            {
                if (BuildingInstancesRequests.TryGetValue(building, out var requests))
                {
                    // The list is walked backwards by index so that removing the element at i
                    // leaves lower indexes unchanged. ElementAt walks the linked list on each
                    // call.
                    for (var i = requests.Count - 1; i >= 0; i--)
                    {
                        var request = requests.ElementAt(i);
                        if (!request.IsUnreserved && request.State == ELogisticRequestState.Waiting)
                        {
                            var scavengedResource = request.ResourcesToScavenge;
                            if (scavengedResource != null && scavengedResource.ParentResourceGatheringData.Resource == resource && scavengedResource.ParentResourceGatheringData.Groups.Contains(depositGroup))
                            {
                                requests.Remove(request);
                                if (!request.Cancel())
                                {
                                    request.Dispose();
                                }
                            }
                        }
                    }

                    // An emptied list is dropped so the dictionary holds no empty entries for this
                    // building.
                    if (requests.Count <= 0)
                    {
                        BuildingInstancesRequests.Remove(building);
                    }
                }
            }
        }

        /// <summary>
        /// Reservations are released before each request is disposed, and then the building's entry
        /// is removed.
        /// </summary>
        private void RemoveAllRequests(PCBuildingInstance buildingInstance)
        {
            if (BuildingInstancesRequests.TryGetValue(buildingInstance, out var list))
            {
                foreach (var request in list)
                {
                    request.UnreserveResources();
                    request.Dispose();
                }
                list.Clear();
                BuildingInstancesRequests.Remove(buildingInstance);
            }
        }

        private void OnCitizenRemovedFromDeposit(PCCitizenWorkforce workforce, PCCitizen citizen)
        {
            // If the workforce provider is not a building, the cast gives null and
            // CreateScavengeRequest returns at once.
            CreateScavengeRequest(workforce.GetWorkforceProvider() as PCBuildingInstance);
        }

        private void OnPriorityChanged(PCLogisticPriority priority)
        {
            // Only priority changes that come from deposit groups are handled.
            if (priority.PriorityProvider is IDepositGroup depositGroup)
            {
                SetMaxPriorityForBuildings(depositGroup.SelectedBuildings);
            }
        }

        private void SetMaxPriorityForBuildings(IReadOnlyCollection<PCBuildingInstance> buildings)
        {
            foreach (var building in buildings)
            {
                SetMaxPriorityForBuilding(building);
            }
        }

        private void SetMaxPriorityForBuilding(PCBuildingInstance building)
        {
            // Uses the indexer, so the building must be registered. Example: groups with
            // priorities 2 and 5 give the building 5. The setter is called only when the value
            // actually changes.
            var maxPriority = BuildingsInDepositGroups[building].Max(g => g.LogisticPriority.GetPriority(false));
            if (building.LogisticPriority.GetPriority(false) != maxPriority)
            {
                building.LogisticPriority.SetPriority(maxPriority);
            }
        }

        /// <summary>
        /// Acts only on derelict buildings, disposing every group that still selects them. The walk
        /// from the end keeps the loop valid if a disposal shrinks this list.
        /// </summary>
        private void DisposeDerelictGroup(PCBuildingInstance buildingInstance)
        {
            if (buildingInstance.Building.IsDerelict)
            {
                if (BuildingsInDepositGroups.TryGetValue(buildingInstance, out var groups))
                {
                    for (var i = groups.Count - 1; i >= 0; i--)
                    {
                        groups[i].Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Builds up to one request per deposit layer and then tries to assign the new requests.
        /// onlyForResource limits the calculation to one resource. Once it is set, it stays set for
        /// every later layer in the same call.
        /// </summary>
        private void CreateScavengeRequest(PCBuildingInstance buildingInstance, PCResource onlyForResource = null)
        {
            if (buildingInstance == null) return;
            BuildingInstancesRequests.TryGetValue(buildingInstance, out var currentBuildingRequests);
            var depositInstance = buildingInstance.GetStructureInstance().GetResourceDepositInstance();
            var depositLayersCount = depositInstance.ResourceDepositsCollection.ValueByResource.Count;
            // A deposit with no layers creates nothing, and no empty entry is added.
            if (depositLayersCount <= 0) return;
            if (currentBuildingRequests == null)
            {
                currentBuildingRequests = new LinkedList<PCLogisticRequestScavenge>();
                BuildingInstancesRequests.Add(buildingInstance, currentBuildingRequests);
            }
            var provider = (buildingInstance.ActiveFunction as PCBuildingFunctionScavenge).RequestProvider;
            // The old tail marks where the requests created in this call begin.
            var lastNode = currentBuildingRequests.Last;
            for (int i = 0; i < depositLayersCount; i++)
            {
                // With no resource given, the first human deposit resource is chosen only if no
                // waiting or in-progress scavenge request of the provider already covers a
                // positive amount of it. Otherwise the calculation stays unrestricted.
                if (onlyForResource is null)
                {
                    var depositData = depositInstance.GetHumanResourceDepositData();
                    if (!depositData.IsNullOrEmpty())
                    {
                        var resource = depositData.First().Resource;
                        if (!provider.Requests.Any(r =>
                                r is PCLogisticRequestScavenge scavengeRequest &&
                                (scavengeRequest.State == ELogisticRequestState.InProgress ||
                                 scavengeRequest.State == ELogisticRequestState.Waiting) &&
                                scavengeRequest.ResourcesToScavenge.ValueByResource.TryGetValue(resource, out var amount) &&
                                amount > 0))
                        {
                            onlyForResource = resource;
                        }
                    }
                }

                var calculatedProducts = depositInstance.CalculateProducts(null, false, onlyForResource:onlyForResource);
                // Nothing left to calculate ends the loop. If the building has no requests, its
                // deposit holds no reservations and its provider has no unfinished scavenge
                // request, derelict groups are disposed. The empty entry is removed in either
                // case.
                if (calculatedProducts is null || calculatedProducts.ValueByResource.Count == 0)
                {
                    if (currentBuildingRequests.Count == 0)
                    {
                        if (depositInstance.ReservedResources.IsEmpty())
                        {
                            if (!provider.Requests.Any(r =>
                                    r is PCLogisticRequestScavenge scavengeRequest &&
                                    scavengeRequest.State != ELogisticRequestState.Completed))
                            {
                                DisposeDerelictGroup(buildingInstance);
                            }
                        }

                        BuildingInstancesRequests.Remove(buildingInstance);
                    }

                    break;
                }

                // Each request is created through the factory with the group manager's state,
                // registered with the scavenge function's provider, and appended to the building's
                // list.
                var logisticRequest = GenericFactory.Create<PCLogisticRequestScavenge>(DepositGroupManager.GetState());
                logisticRequest.Initialize(calculatedProducts, depositInstance);
                provider.RegisterRequest(logisticRequest);
                currentBuildingRequests.AddLast(logisticRequest);
            }
            // Example: the list held A and this call added B and C, so the walk starts at B. If
            // nothing was added, A.Next is null and the walk falls back to First, so every request
            // of the building is retried.
            var node = lastNode?.Next ?? currentBuildingRequests.First;
            
            while (node is not null)
            {
                var nextNode = node;
                // The cursor moves on before the current request is tried.
                node = node.Next;
                if (nextNode.Value.CanBeExecuted())
                {
                    TryToAssignRequest(nextNode.Value);
                }
            }
        }

        public override void SelectRequest(PCLogisticRequest request)
        {
            if (request is PCLogisticRequestScavenge scavengeRequest)
            {
                // The building is found through the provider's logistic point, and the base helper
                // handles selection against this manager's dictionary.
                SelectAndPrepareItemFromRequestsDictionary(request.GetProvider().LogisticPoint.StructureInstance.GetStructureContent() as PCBuildingInstance, scavengeRequest,
                    BuildingInstancesRequests);
            }
        }

        private PCLogisticRequestScavenge GetRequestByProvider(PCLogisticRequestReceiver receiver, KeyValuePair<PCBuildingInstance, LinkedList<PCLogisticRequestScavenge>> provider)
        {
            // Returns the building's first request that the receiver's resource limits allow, or
            // null.
            return provider.Value.FirstOrDefault(r => CheckReceiverResourceLimits(receiver, r));
        }

        private Vector2Int ProviderTilePosition(KeyValuePair<PCBuildingInstance, LinkedList<PCLogisticRequestScavenge>> provider)
        {
            // The building's logistic point tile is the position the base weighting uses.
            return provider.Key.GetStructureInstance().LogisticPoint.TilePosIndex;
        }

        private IEnumerable<PCLogisticRequestScavenge> SelectRequestFromCollection(PCLogisticRequestReceiver receiver,
            IEnumerable<KeyValuePair<PCBuildingInstance, LinkedList<PCLogisticRequestScavenge>>> collection)
        {
            var limitHandlerProvider = GetResourceLimitHandlerProviderFromReceiver(receiver);
            // Flattens the requests of every building. Filtering applies only when the receiver
            // has a limit handler, and the result is evaluated lazily.
            var requests = collection.SelectMany(item => item.Value);
            if (limitHandlerProvider != null)
            {
                requests = requests.Where(item => CheckReceiverResourceLimits(receiver, item));
            }
            return requests;
        }

        protected override PCLogisticRequest GetBestRequest(PCLogisticRequestReceiver receiver)
        {
            // Hands the dictionary and the three helpers to the base weighting routine.
            return GetBestRequestsByWeight(BuildingInstancesRequests, receiver, ProviderTilePosition, GetRequestByProvider, SelectRequestFromCollection);
        }

        public override IEnumerable<PCLogisticRequest> GetAllRequestForReceiver(PCLogisticRequestReceiver receiver)
        {
            return GetAllRequestForReceiver(BuildingInstancesRequests, receiver, ProviderTilePosition, GetRequestByProvider, SelectRequestFromCollection);
        }

        public override IEnumerable<PCLogisticRequest> GetAllRequests()
        {
            return BuildingInstancesRequests.SelectMany(entry => entry.Value);
        }
        
        private IPCBuildingFunctionModuleResourceLimitHandlerProvider GetResourceLimitHandlerProviderFromReceiver(PCLogisticRequestReceiver receiver)
        {
            // A receiver without a building workforce provider, or whose active function handles
            // no limits, gets null, which means no limits.
            var receiverBuilding = receiver.RelatedWorkforce.GetWorkforceProvider() as PCBuildingInstance;

            if (receiverBuilding == null)
            {
                return null;
            }

            return receiverBuilding.ActiveFunction as IPCBuildingFunctionModuleResourceLimitHandlerProvider;
        }

        private bool CheckReceiverResourceLimits(PCLogisticRequestReceiver receiver, PCLogisticRequestScavenge scavengeRequest)
        {
            var limitHandlerProvider = GetResourceLimitHandlerProviderFromReceiver(receiver);
            return limitHandlerProvider == null ||
                   CheckReceiverResourceLimits(limitHandlerProvider, scavengeRequest);
        }

        /// <summary>
        /// Each resource in the request must still be gatherable, so one blocked resource rejects
        /// the whole request. A request with no resources passes.
        /// </summary>
        private bool CheckReceiverResourceLimits(IPCBuildingFunctionModuleResourceLimitHandlerProvider limitHandlerProvider, PCLogisticRequestScavenge scavengeRequest)
        {
            foreach (var resource in scavengeRequest.ResourcesToScavenge.GetValueByResourceData())
            {
                if (!limitHandlerProvider.ResourceLimitHandler.CanGatherMoreResource(resource.Key, out _))
                {
                    return false;
                }
            }

            return true;
        }

        protected override bool IsReceiverMeetsRequestRequirements(PCLogisticRequestReceiver receiver, PCLogisticRequest request)
        {
            // Cheap checks run first: the request type and the receiver's limits, then the base
            // rules, and finally whether any group of the deposit accepts this receiver.
            if (!(request is PCLogisticRequestScavenge scavengeRequest) || !CheckReceiverResourceLimits(receiver, scavengeRequest)) return false;
            if (!base.IsReceiverMeetsRequestRequirements(receiver, request)) return false;
            var deposit = scavengeRequest.GetDepositInstance();
            return DepositGroupManager.AnyGroupMeetsRequestReceiverRequirements(deposit, receiver);
        }

        public override void OnDestroy()
        {
            // Group events are detached only when the game controller allows OnDestroy work. The
            // collections and the event are cleared regardless.
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                DepositGroupManager.GetState().EventGroupAdded -= OnGroupAdded;
                DepositGroupManager.GetState().EventGroupRemoved -= OnGroupRemoved;
            }
            base.OnDestroy();
            BuildingsInDepositGroups?.Clear();
            BuildingInstancesRequests?.Clear();
            EventRequestAdded = null;
        }
    }
}
