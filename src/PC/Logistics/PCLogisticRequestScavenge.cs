/*
 * Models a request for a citizen to go to a resource deposit, gather a reserved set of resources
 * over a timed process and bring the loot to heaps. Initialize reserves the resources in the
 * deposit. Once an executor is set, the set is trimmed to what the receiving building's stock
 * limit allows, and that amount is reserved in stock. CompletedRequest schedules a tick-based
 * event whose length scales with the stack count; for a derelict building it also assigns tokens,
 * may schedule an incident and drives scavenge progress through OnTick. CollectResources moves the
 * loot into the deposit's heaps and either hands the executor a matching heap request or sends him
 * home, while Canceled undoes the reservations, events and workforce membership.
 */
using System;

using PC.Buildings;
using PC.Citizens;
using PC.Citizens.Needs;
using PC.TechTree;
using PC.TerrainGrid;
using PC.Tokens;
using PC.Utils;

using System.Collections.Generic;
using System.Linq;

using Sirenix.Serialization;

using UnityEngine;

using IXRANEX;

using Zenject;

namespace PC.Logistics
{
    public class PCLogisticRequestScavenge : PCLogisticRequest, ITimeClient
    {
        [Inject] private PCDefaults           Defaults;
        [Inject] private PCResourceManager    ResourceManager;
        [Inject] private PCTechTreeManager    TechTreeManager;
        [Inject] private PCCitizenNeedsDataManager NeedsDataManager;
        [Inject] private PCResourceSet.Factory ResourceSetFactory;
        [Inject] private PCCitizenScheduleManager SchedulerManager;

        /// <summary>
        /// The resources this request will carry off. Initialize makes the request its parent; it
        /// is later trimmed by the stock limit and by template conversion.
        /// </summary>
        [field: SerializeField] public PCResourceSet ResourcesToScavenge { get; private set; }
        [SerializeField] private PCResourceDepositInstance      DepositInstance;
        [SerializeField, OdinSerialize] private PCTimeTickBasedEvent ScavengeProcess;
        [SerializeField, OdinSerialize] private PCTimeTickBasedEvent IncidentActivationEvent;
        /// <summary>
        /// Set once the deposit reservation is released, so UnreserveResourcesInDeposit gives it
        /// back at most once even when both cancel and collect call it.
        /// </summary>
        [SerializeField] private bool                           Unreserved;
        [SerializeField] private bool                           ReservedAsIncoming;
        /// <summary>
        /// Cache for RelatedResourceLimitHandler. The getter returns it as is only when it is a
        /// live ScriptableObject or there is no executor; otherwise it looks the handler up again.
        /// </summary>
        [SerializeField] private IPCBuildingFunctionModuleResourceLimitHandlerProvider _RelatedResourceLimitHandler;
        /// <summary>
        /// Ratio of actual to base scavenge duration, written by GetScavengingDuration. OnTick
        /// divides tick progress by it, so a citizen at ratio 2 advances derelict progress at half
        /// speed.
        /// </summary>
        [SerializeField] private float                          ScavengeSpeedMod;
        /// <summary>
        /// Set only when the deposit's structure is a derelict building. Its presence turns on
        /// derelict durations, tokens, incidents and tick progress.
        /// </summary>
        [SerializeField] private PCBuildingDerelictModulesController ProviderDerelictModulesController;

        public PCResourceDepositInstance GetDepositInstance() { return DepositInstance; }
        public bool IsUnreserved => Unreserved;

        public override PCDataTilesTuple.EType TerrainRestrictions {
          get {
              PCDataTilesTuple.EType restrictions = base.TerrainRestrictions;
              // Adds the DeepWater flag to the base restrictions once the swimming perk is
              // unlocked.
              if(!TechTreeManager.GetState().ScavengerSwimmingPerk.IsLocked())
                  restrictions |= PCDataTilesTuple.EType.DeepWater;
              return restrictions;
          }
        }

        public PCBuildingDerelictModulesController GetProviderDerelictModulesController() { return ProviderDerelictModulesController; }

        /// <summary>
        /// Kept alive after completion because the scavenge process still runs afterwards;
        /// CollectResources disposes it when the loot is gathered.
        /// </summary>
        protected override bool DisposeOnComplete => false;

        /// <summary>
        /// The direction and constraint are set before the deposit reserves the resources. The
        /// resources stay held from here until cancel or collect releases them.
        /// </summary>
        public void Initialize(PCResourceSet resourcesToScavenge, PCResourceDepositInstance depositInstance)
        {
            Direction = ELogisticRequestDirection.ToProvider;

            ResourcesToScavenge = resourcesToScavenge;
            ResourcesToScavenge.SetParent(this);

            base.Initialize(ERequestConstrain.Scavenger);
            
            DepositInstance = depositInstance;
            DepositInstance.ReserveResources(ResourcesToScavenge);
            
            // The provider is checked here once for a derelict building; any other structure
            // content leaves the controller null.
            PCBuildingInstance providerBuildingInstance = DepositInstance.GetStructureInstance().GetStructureContent() as PCBuildingInstance;
            
            if (providerBuildingInstance != null 
                && providerBuildingInstance.Building.IsDerelict)
            {
                ProviderDerelictModulesController = providerBuildingInstance.DerelictModulesController;
            }
        }
        
        protected override void OnExecutorSet()
        {
            base.OnExecutorSet();
            // Trimming waits for the executor, because the limit handler is found through the
            // executor's base building.
            ReduceResourcesToReceiverResourceLimit();
        }

        protected override void StartRequested()
        {
            base.StartRequested();
            IWorkforceProvider workforceProvider = DepositInstance.GetStructureInstance()
                                                                  .GetStructureContent() as IWorkforceProvider;
            // The request cancels if the deposit has no workforce, nothing is left after trimming,
            // or the executor's citizen cannot join the deposit's primary workforce. The start
            // runs again when the executor reaches the deposit; the citizen has joined by then.
            if (workforceProvider == null || ResourcesToScavenge.IsEmpty() || !workforceProvider.GetPrimaryWorkforce().WorkingCitizens.Contains(Executor.Citizen) && !workforceProvider.GetPrimaryWorkforce().TryToAddWorker(Executor.Citizen))
                Cancel();
        }

        /// <summary>
        /// Finds the stock-limit handler of the executor's building. It tries the workforce
        /// provider first, then the building at the logistic point, then the building being
        /// constructed there.
        /// </summary>
        private IPCBuildingFunctionModuleResourceLimitHandlerProvider RelatedResourceLimitHandler
        {
            get
            {
                if((_RelatedResourceLimitHandler as ScriptableObject) != null
                    || Executor == null
                    || Executor.ExecutorBase == null)
                    return _RelatedResourceLimitHandler;
                
                PCBuildingInstance buildingInstance = null;
                
                if (Executor.ExecutorBase.RelatedWorkforce.GetWorkforceProvider() is PCBuildingInstance workforceBuilding)
                {
                    buildingInstance = workforceBuilding;
                }
                else if (Executor.ExecutorBase.LogisticPoint.StructureInstance != null)
                {
                    if (Executor.ExecutorBase.LogisticPoint.StructureInstance.GetStructureContent() is PCBuildingInstance pointBuilding)
                    {
                        buildingInstance = pointBuilding;
                    }
                    else if (Executor.ExecutorBase.LogisticPoint.StructureInstance.GetStructureContent() is PCConstructionCommand constructionCommand
                             && constructionCommand.ExistitngInstance is PCBuildingInstance constructedBuilding)
                    {
                        buildingInstance = constructedBuilding;
                    }
                }
                
                // The result is null when the active function has no resource limit; the cache
                // then stays unset and the lookup repeats on the next read.
                if(buildingInstance != null)
                    _RelatedResourceLimitHandler = buildingInstance.ActiveFunction as IPCBuildingFunctionModuleResourceLimitHandlerProvider;

                return _RelatedResourceLimitHandler;
            }
        }

        /// <summary>
        /// Caps each resource at what the receiver can still gather, gives the excess back to the
        /// deposit and reserves the rest in stock. Example: 10 wood wanted and room for 6, so 4 are
        /// unreserved in the deposit, the set drops to 6 and 6 are reserved.
        /// </summary>
        private void ReduceResourcesToReceiverResourceLimit()
        {
            if (RelatedResourceLimitHandler == null)
                return;
            ValueByResourceData resourcesToReturn = new ValueByResourceData();
            // The keys are copied because AddResource changes the dictionary while the loop walks
            // it.
            foreach (PCResource resource in ResourcesToScavenge.ValueByResource.Keys.ToList())
            {
                int resourceInDemand = ResourcesToScavenge.ValueByResource[resource];
                int maxResourcesToGather;
                RelatedResourceLimitHandler.ResourceLimitHandler.CanGatherMoreResource(resource, out maxResourcesToGather);
                
                maxResourcesToGather = Mathf.Min(maxResourcesToGather, resourceInDemand);
                if (maxResourcesToGather != resourceInDemand)
                {
                    int returnedAmount = resourceInDemand - maxResourcesToGather;
                    resourcesToReturn.AddResource(resource, returnedAmount);
                    ResourcesToScavenge.AddResource(resource, returnedAmount, -1);
                }
                RelatedResourceLimitHandler.ResourceLimitHandler.ReserveResource(resource, maxResourcesToGather);
            }
            if (resourcesToReturn.HaveSomeResources())
                DepositInstance.UnreserveResources(resourcesToReturn);
            // Drops resources trimmed to zero. This can leave the set empty, which makes
            // StartRequested cancel.
            ResourcesToScavenge.RemoveAllEmpty();
        }

        #region Cancel/Complete

        /// <summary>
        /// Unregisters the pending collect callback so it cannot fire after a cancel or dispose.
        /// </summary>
        private void ClearScavengeProcessEvent()
        {
            if (ScavengeProcess == null)
                return;
            ScavengeProcess.Unregister(CollectResources, true);
            ScavengeProcess = null;
        }
        
        /// <summary>
        /// Undoes the request's setup: its events, the tick registration, the deposit counter, the
        /// reservations, then the citizen's place in the deposit workforce.
        /// </summary>
        protected override void Canceled()
        {
            base.Canceled();
            // Only a request that reached CompletedRequest has a process. This is read first
            // because the next call nulls it.
            bool scavengeStarted = ScavengeProcess != null;
            ClearScavengeProcessEvent();
            if (IncidentActivationEvent != null)
            {
                IncidentActivationEvent.Unregister(RunIncident, true);
                IncidentActivationEvent = null;
            }
            // Covers the derelict case, where CompletedRequest registered this request for ticks.
            TimeManager.UnregisterClient(this);
            // Cancel after completion and collect both decrement the deposit's request counter, while completion
            // increments it, so each completed request is counted down exactly once.
            if (scavengeStarted)
                DepositInstance.DecrementScavengeRequestsCount();
            // Releases both the stock and the deposit reservations; the deposit part is guarded by
            // Unreserved.
            UnreserveResources();
            if (Executor && Executor.Citizen)
            {
                IWorkforceProvider workforceProvider = DepositInstance.GetStructureInstance().GetStructureContent() as IWorkforceProvider;
                if (workforceProvider != null && workforceProvider.GetPrimaryWorkforce() != null)
                {
                    workforceProvider.GetPrimaryWorkforce().RemoveWorker(Executor.Citizen, true);
                }
            }
        }

        /// <summary>
        /// Starts the gathering phase. It counts the request on the deposit, converts all of the
        /// deposit's scavenge templates, uncovers fog around the deposit and schedules
        /// CollectResources after the computed duration.
        /// </summary>
        protected override void CompletedRequest()
        {
            base.CompletedRequest();
            DepositInstance.IncrementScavengeRequestsCount();
            DepositInstance.ConvertTemplateResources(PCResourceManager.TribeTemplateRevealType.Scavenge, Int32.MaxValue);
            
            float resourcesCount = ResourcesToScavenge.StacksAmount;
            // Duration per stack times stack count, rounded up: 3 stacks at 40 ticks each give 120
            // ticks. The speed ratio is stored for OnTick.
            int dueAmount = Mathf.CeilToInt(GetScavengingDuration(out ScavengeSpeedMod) * resourcesCount);
            PCTerrainGridTileVisibilityController.RegisterVisibilityObserver(Defaults.Data.ScavengeObjectFoWUncovered, DepositInstance.GetStructureInstance().CenterTile.GetLogisticPosition(), null);
            
            if (ProviderDerelictModulesController)
            {
                // Derelict tokens go to the executor before gathering starts.
                PCTokensController.AssignDerelictTokens(Executor, ProviderDerelictModulesController);
                
                PCBuildingDerelictModule incident;
                if (ProviderDerelictModulesController.HasAnyIncidentReadyToActivate(out incident))
                {
                    // The incident fires at a random point between 10% and 90% of the duration,
                    // floored; with 120 ticks that is tick 12 to 108.
                    IncidentActivationEvent = PoolingManager.Create<PCTimeTickBasedEvent>()
                                                            .Initialize(Mathf.FloorToInt(UnityEngine.Random.Range(0.1f, 0.9f) * dueAmount), RunIncident);
                }
                
                // Tick updates serve only derelict progress, so a request at a non-derelict
                // deposit is never registered.
                TimeManager.RegisterClient(this);
            }
            ScavengeProcess = PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(dueAmount, CollectResources);
        }

        /// <summary>
        /// Clears the field before activating, so Canceled does not unregister an event that has
        /// already fired.
        /// </summary>
        private void RunIncident(PCTimeTickBasedEvent timeTickBasedEvent)
        {
            IncidentActivationEvent = null;
            ProviderDerelictModulesController.TryToActivateIncident(Executor);
        }
        
        /// <summary>
        /// Picks the derelict or normal base duration and uses the citizen's own speed duration
        /// when a citizen exists. It scales that by the base's execution speed modifier, raises it
        /// to at least 1, and returns the ratio to the base through speedMod. Example: base 50,
        /// citizen 60 and modifier 0.5 give 30 and a ratio of 0.6.
        /// </summary>
        private int GetScavengingDuration(out float speedMod)
        {
            int scavengeDuration = 0;
            int baseScavengeDurationByProviderType = 0;
            
            if (ProviderDerelictModulesController)
            {
                baseScavengeDurationByProviderType = Defaults.Data.ScavengingDerelictDuration;
                scavengeDuration = Executor && Executor.Citizen 
                    ? Executor.Citizen.GetDerelictScavengeSpeedDuration() 
                    : baseScavengeDurationByProviderType;
            }
            else
            {
                baseScavengeDurationByProviderType = Defaults.Data.ScavengingDuration;
                scavengeDuration = Executor && Executor.Citizen 
                    ? Executor.Citizen.GetScavengeSpeedDuration() 
                    : baseScavengeDurationByProviderType;
            }
            
            if (Executor && Executor.ExecutorBase)
                scavengeDuration = (int) (scavengeDuration * Executor.ExecutorBase.RequestExecutionSpeedModifier);
            //Time to scavange can not be a 0, potential division by 0 will cause Que hang (NaN seconds until request executoin)  
            scavengeDuration = scavengeDuration > 0 ? scavengeDuration : 1;
            // A zero base gives a ratio of 0, which OnTick treats as progress of 1 per tick.
            speedMod = baseScavengeDurationByProviderType > 0 ? (scavengeDuration / (float) baseScavengeDurationByProviderType) : 0;
            return scavengeDuration;
        }
        
        /// <summary>
        /// Runs when the scavenge event fires. The deposit reservation is released before the
        /// resources are removed, the counter raised in CompletedRequest is lowered, and crime can
        /// take part of the loot before the rest goes to heaps.
        /// </summary>
        private void CollectResources(PCTimeTickBasedEvent timeTickBasedEvent)
        {
            // Nulled before Dispose so that Dispose does not log the uncleared-process error.
            ScavengeProcess = null;
            TimeManager.UnregisterClient(this);
            Dispose();
            UnreserveResourcesInDeposit();
            DepositInstance.DecrementScavengeRequestsCount();
            DepositInstance.RemoveResourcesFromDeposit(ResourcesToScavenge, false);
            // The heaps belong to the deposit's structure, so the loot lands at the deposit for
            // later carrying.
            PCResourceHeapManager heapManager = DepositInstance.GetStructureInstance().GetStructureResourceManager().HeapManager;
            PCClusterCitizenManager manager = Executor && Executor.Citizen ? Executor.Citizen.ClusterCitizenManager : null;
            // The loot goes into a new set, so stealing acts on that set rather than on
            // ResourcesToScavenge, which the stock unreserve at the end still reads.
            PCResourceSet totalResource = ResourceSetFactory.Create(this);
            totalResource.AddFromAnother(ResourcesToScavenge, 1, false);
            if(manager)
            {
                manager.ClusterCrimeManager.StealResources(totalResource);
            }
            // A deposit has no heaps; only with the capacity ignored are they made for the loot.
            heapManager.AddResourcesToHeaps(totalResource, ignoreHeapCapacity: true);

            // The citizen leaves the deposit's workforce now that gathering is over, which frees
            // the slot CanBeExecuted counts.
            IWorkforceProvider provider = DepositInstance.GetStructureInstance().GetStructureContent() as IWorkforceProvider;
            if(provider != null && provider.GetPrimaryWorkforce() != null)
            {
                provider.GetPrimaryWorkforce().RemoveWorker(Executor.Citizen, true);
            }

            // Looks for a waiting, unassigned heap request for the first resource still present in
            // the loot after stealing, so the same citizen can carry it on.
            PCLogisticRequest requestToExecute = heapManager.GetProvider().Requests.FirstOrDefault(request => request.State == ELogisticRequestState.Waiting && request.Executor == null && request is PCLogisticRequestResourceFromHeap 
                && ((PCLogisticRequestResourceFromHeap) request).Resource == totalResource.ValueByResource.FirstOrDefault(r => r.Value > 0).Key);

            if (requestToExecute)
            {
                PCLogisticRequestResourceFromHeap request = requestToExecute as PCLogisticRequestResourceFromHeap;
                
                // The source is scavenge production when the executor's workforce building has a
                // resource-gathering function, and plain scavenge otherwise.
                request.SourceType = Executor.ExecutorBase.RelatedWorkforce.GetWorkforceProvider() is PCBuildingInstance buildingInstance 
                                     && buildingInstance.Building.ContainsFunctionOfType(PCDataBuildingsModesTuple.EFunctionType.ResourceGathering)
                    ? PCLogisticRequestResourceFromHeap.ESourceType.ScavengeProduction
                    : PCLogisticRequestResourceFromHeap.ESourceType.Scavenge;
                // Outside the work shift he is released and the heap, with room in stock held for his
                // loot, waits for the next shift's porters; a derelict's loot is still his to carry, as
                // its tokens resolve on delivery.
                if (!ProviderDerelictModulesController && SchedulerManager.Phase != "Phase_Work"
                    && !Executor.ExecutorBase.RelatedWorkforce.IsEmergencyShiftActive && !Executor.ExecutorBase.RelatedWorkforce.IgnorePhases)
                {
                    Executor.Release();
                    // Room is held only when a stock limit handler exists.
                    if (RelatedResourceLimitHandler != null)
                    {
                        request.HoldRoomForLoot(RelatedResourceLimitHandler, totalResource.ValueByResource[request.Resource]);
                    }
                }
                else
                {
                    // Otherwise the executor stays on the job and is given the heap request at
                    // once.
                    Executor.Release(false, false);
                    Executor.ExecutorBase.TryToAssignRequest(requestToExecute, Executor);
                }
            }
            else
            {
                // With no matching heap request, the executor goes back to base.
                Executor.ReturnToBase();
            }
            DepositInstance.OnGatheringCycleFinished();
            // Stock reservations are released last, after the heap request may have held room for
            // the loot.
            UnreserveResourcesInStock();
        }

        /// <summary>
        /// Releases the stock reservation made when the executor was set and the deposit
        /// reservation made in Initialize.
        /// </summary>
        public void UnreserveResources()
        {
            UnreserveResourcesInStock();
            UnreserveResourcesInDeposit();
        }
        private void UnreserveResourcesInDeposit()
        {
            if (!Unreserved)
            {
                Unreserved = true;
                DepositInstance.UnreserveResources(ResourcesToScavenge);
            }
        }
        private void UnreserveResourcesInStock()
        {
            // Nothing was reserved in stock when no handler was found, so there is nothing to
            // release.
            if (RelatedResourceLimitHandler == null)
                return;
            foreach (KeyValuePair<PCResource, int> resource in ResourcesToScavenge.ValueByResource)
            {
                RelatedResourceLimitHandler.ResourceLimitHandler.UnreserveResource(resource.Key, resource.Value);
            }
        }
        #endregion

        /// <summary>
        /// Refuses when the base checks fail or the deposit's workforce is full. It also refuses
        /// while another scavenge for the same first resource, or a heap request for it at the
        /// deposit, is in progress. This keeps one carrier per resource at a time.
        /// </summary>
        public override bool CanBeExecuted(PCLogisticRequestExecutor potentialExecutor = null) {

            if (!base.CanBeExecuted(potentialExecutor))
                return false;

            // Only the first resource with a positive amount is checked; with none, the default
            // key is used.
            PCResource resourceToScavenge = ResourcesToScavenge.ValueByResource.FirstOrDefault(r => r.Value > 0).Key;
            PCResourceHeapManager ownHeapManager = DepositInstance.GetStructureInstance().GetStructureResourceManager().HeapManager;

            IWorkforceProvider provider = DepositInstance.GetStructureInstance().GetStructureContent() as IWorkforceProvider;
            if (provider != null)
            {
                // Counts only scavenge requests that already have an executor against the
                // provider's slots.
                IEnumerable<PCLogisticRequest> requests = GetProvider().Requests.Where(r => r is PCLogisticRequestScavenge && r.Executor != null);
                if (requests.Count() >= provider.GetWorkforceSlots() || !provider.GetPrimaryWorkforce().HasFreeSlot(out _))
                    return false;
            }

            if (GetProvider().Requests.Any(r => r is PCLogisticRequestScavenge request 
                                          && request.State == ELogisticRequestState.InProgress 
                                          && request.ResourcesToScavenge.ValueByResource.TryGetValue(resourceToScavenge, out int amount)
                                          && amount > 0) 
                || ownHeapManager.GetProvider().Requests.Any(r => r is PCLogisticRequestResourceFromHeap request 
                                                               && request.State == ELogisticRequestState.InProgress 
                                                               && request.Resource == resourceToScavenge))
                return false;
            
            return true;
        }

        /// <summary>
        /// Base weight plus the building's priority, centred on the middle of the priority range,
        /// plus bonuses for a primary need deficit and for missing warehouse stock. Example: with 5
        /// priorities, half floors to 2, so priority 4 adds 2 and priority 0 subtracts 2.
        /// </summary>
        public override float Weight
        {
            get
            {
                int weight = Defaults.Data.ScavengeBase;
                if (DepositInstance.GetStructureInstance().GetStructureContent() is PCBuildingInstance depositBuilding)
                    weight += depositBuilding.LogisticPriority.GetPriority(true) - Mathf.FloorToInt(Defaults.WorkforcePrioritiesCount / 2f);
                if (NeedsDataManager.GetState().HasPrimaryNeedsWithResourceDeficit(ResourcesToScavenge))
                    weight += Defaults.Data.ScavengeResourceNeed;
                if (!ResourceManager.HaveResources(ResourcesToScavenge))
                    weight += Defaults.Data.ScavengeWHResourceDepleated;

                LastCalculatedWeight = weight;

                return weight;
            }
        }

        /// <summary>
        /// Advances derelict progress by tickFrequency divided by the speed ratio: 10 ticks add 5
        /// at ratio 2 and 20 at ratio 0.5.
        /// </summary>
        public void OnTick(int tickFrequency)
        {
            if (ProviderDerelictModulesController)
            {
                ProviderDerelictModulesController.IncreaseCurrentScavengeProgress(ScavengeSpeedMod > 0 ? tickFrequency / ScavengeSpeedMod : 1);
            }
        }

        /// <summary>
        /// Moves the template's amount onto the converted resource and drops the emptied template
        /// entry. A template not in the set is ignored.
        /// </summary>
        public void ConvertTribeTemplate(PCResource template, PCResource convertedResource)
        {
            int amount;
            if (!ResourcesToScavenge.ValueByResource.TryGetValue(template, out amount))
                return;
            ResourcesToScavenge.AddResource(template, amount, -1);
            ResourcesToScavenge.AddResource(convertedResource, amount);
            ResourcesToScavenge.RemoveAllEmpty();
        }
        /// <summary>
        /// A live process here means collect never ran; it is logged and unregistered so the pooled
        /// event cannot call back into a disposed request.
        /// </summary>
        public override void Dispose()
        {
            if (ScavengeProcess != null)
            {
                Debug.LogError($"ScavengeProcess is not cleared but request was disposed!");
            }
            ClearScavengeProcessEvent();
            base.Dispose();
        }
    }
}
