/*
 * Logistic request that sends a builder citizen to a structure under construction or
 * deconstruction and keeps them working there in timed chunks. On start, the executor joins the
 * structure's primary workforce and callbacks for early cancel or removal are bound. On completion
 * these are swapped for finish and cancel callbacks plus a tick-based chunk event. After each
 * chunk the citizen either carries on, or is removed and released when the work phase ends or
 * their workplace changes. On finish or cancel the next builder request is chosen, or the executor
 * returns to base.
 */
using System.Linq;
using PC.Citizens;
using PC.Logistics;
using Sirenix.Serialization;
using UnityEngine;
using Zenject;

namespace PC
{
    public class PCLogisticRequestConstruction : PCLogisticRequest
    {
        #region SerializeField
        [Inject]
        PCCitizenScheduleManager SchedulerManager;
        [Inject]
        PCDefaults Defaults;
        
        [SerializeField, OdinSerialize]
        PCTimeTickBasedEvent ConstructionChunkEvent;
        [SerializeField]
        PCCitizenWorkforce RequestReceiverWorkforce;
        [SerializeField]
        PCCitizenWorkforce ConstructionWorkforce;
        [SerializeField]
        IPCConstructionRequestsProvider ConstructionProvider;
        [SerializeField]
        int ConstructionChunk;
        /// <summary>
        /// Set by Dispose; the construction handlers check it so an event arriving after disposal
        /// does nothing.
        /// </summary>
        [SerializeField]
        bool IsDisposed;
        #endregion

        /// <summary>
        /// The executor keeps working after completion, so Dispose is called from the finish,
        /// cancel and chunk handlers instead.
        /// </summary>
        protected override bool DisposeOnComplete => false;

        public void Initialize()
        {
            Direction = ELogisticRequestDirection.ToProvider;
            base.Initialize(ERequestConstrain.Builder);
        }

        protected override void StartRequested()
        {
            base.StartRequested();

            var structureContent = GetProvider().LogisticPoint.StructureInstance.GetStructureContent();
            ConstructionWorkforce = (structureContent as IWorkforceProvider)?.GetPrimaryWorkforce();
            ConstructionProvider = structureContent as IPCConstructionRequestsProvider;
            // The workplace at start is kept so the chunk handler can detect a later change of
            // workplace.
            RequestReceiverWorkforce = Executor.Citizen.Workplace;

            // Any failure here cancels before callbacks are bound, so the unbind in the callbacks
            // never runs against null providers. The start runs again when the executor reaches
            // the first stop of its path; the citizen has joined by then.
            if (ConstructionProvider == null || ConstructionWorkforce == null || !ConstructionWorkforce.WorkingCitizens.Contains(Executor.Citizen) && !ConstructionWorkforce.TryToAddWorker(Executor.Citizen))
            {
                // C# binds && tighter than ||, so the join fails only when the citizen is neither
                // already working there nor accepted by TryToAddWorker.
                Cancel();
                return;
            }

            BindStartRequestedCallbacks();
        }

        /// <summary>
        /// Bound only between start and completion; a cancel in that window ends the request before
        /// the citizen takes a usage slot.
        /// </summary>
        void OnConstructionCanceledBeforeAssignWorker(IPCConstructionRequestsProvider provider)
        {
            UnbindStartRequestedCallbacks();
            Cancel();
        }

        /// <summary>
        /// Only unbinds; the request itself goes on, and TryToAddExecutorToConstruction later sees
        /// the missing membership and disposes it.
        /// </summary>
        void OnWorkerRemovedFromProvider(PCCitizenWorkforce providerWorkforce, PCCitizen citizen)
        {
            if (citizen == Executor.Citizen)
            {
                UnbindStartRequestedCallbacks();
            }
        }

        void BindStartRequestedCallbacks()
        {
            ConstructionProvider.EventConstructionCanceled += OnConstructionCanceledBeforeAssignWorker;
            ConstructionWorkforce.EventCitizenRemoved += OnWorkerRemovedFromProvider;
        }

        void UnbindStartRequestedCallbacks()
        {
            ConstructionProvider.EventConstructionCanceled -= OnConstructionCanceledBeforeAssignWorker;
            ConstructionWorkforce.EventCitizenRemoved -= OnWorkerRemovedFromProvider;
        }

        protected override void CompletedRequest()
        {
            base.CompletedRequest();

            TryToAddExecutorToConstruction();
        }

        void TryToAddExecutorToConstruction()
        {
            var newProvider = GetProvider();
            bool hasConstructionWorkforceAssigned = false;
            if (newProvider)
            {
                var structureContent = GetProvider().LogisticPoint.StructureInstance.GetStructureContent();
                var constructionWorkforce = (structureContent as IWorkforceProvider)?.GetPrimaryWorkforce();
                // Counts only when the structure's current primary workforce is the one joined at
                // start and still contains the executor.
                hasConstructionWorkforceAssigned = constructionWorkforce != null && constructionWorkforce == ConstructionWorkforce && constructionWorkforce.WorkingCitizens.Contains(Executor.Citizen);
                
                // Computed on every completion, since the chunk length depends on the executor's
                // current production points.
                ConstructionChunk = GetConstructionChunk(structureContent);
            }

            // Any failed check ends the request here: callbacks are unbound, the worker is
            // removed, and the request is disposed.
            if (!hasConstructionWorkforceAssigned || ConstructionProvider == null || !ConstructionProvider.IsConstructionRunning)
            {
                if (ConstructionProvider != null)
                {
                    UnbindStartRequestedCallbacks();
                }

                if (ConstructionWorkforce != null && ConstructionWorkforce.WorkingCitizens.Contains(Executor.Citizen))
                {
                    RemoveWorkerFromConstruction();
                }

                // While packing, the executor is not released here.
                if (ConstructionProvider == null || !ConstructionProvider.IsPackingProcess)
                {
                    Executor.Release(true);
                }

                Dispose();
            }
            else
            {
                UnbindStartRequestedCallbacks();
                // Takes a usage slot, then listens for finish and cancel for the rest of the work.
                ConstructionWorkforce.GetUsageSlots().AssignCitizen(Executor.Citizen);
                ConstructionProvider.EventConstructionFinished += OnConstructionFinished;
                ConstructionProvider.EventConstructionCanceled += OnConstructionCanceled;

                // Clears any earlier chunk event so only one event calls
                // OnConstructionChunkFinished.
                UnregisterConstructionChunkEvent();
                ConstructionChunkEvent = PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(ConstructionChunk, OnConstructionChunkFinished);
                Executor.AutoBaseReturn = false;
            }
        }

        void OnConstructionCanceled(IPCConstructionRequestsProvider provider)
        {
            if (IsDisposed)
            {
                return;
            }

            RemoveCallbacks();

            RemoveWorkerFromConstruction();

            // Cancelling a construction that needs deconstruction, or a deconstruction of a
            // construction command, puts the executor into the provider's waiting queue (passing
            // 0) instead of choosing a new request.
            if ((provider as PCConstructionProductionCycleCommand)?.NeedDeconstructionAfterCancel == true
                || (provider as PCDeconstructionProductionCycleCommand)?.GetInstanceToDeconstruct() is PCConstructionProductionCycleCommand)
            {
                // Place back in base, he will unpack construction and deconstruction process
                (provider as IPCLogisitcRequestWaitingExecutorsQueueProvider).WaitingExecutorsQueue.TryToAddExecutorReadyToWork(Executor, 0);
            }
            else
            {
                SelectNextRequestAfterConstruction(provider);
            }

            Dispose();
        }

        void OnConstructionChunkFinished(PCTimeTickBasedEvent timeTickBasedEvent)
        {
            // The event has already fired, so the reference is dropped and RemoveCallbacks below
            // will not unregister it again.
            ConstructionChunkEvent = null;

            if (IsDisposed)
            {
                return;
            }

            // Release is wanted outside Phase_Work, unless the workplace has an emergency shift
            // active or the base workforce ignores phases; for example, any other phase with an
            // emergency shift gives false, so work continues.
            bool needToReleaseConstruction = SchedulerManager.Phase != "Phase_Work";
            needToReleaseConstruction = Executor.Citizen.Workplace && Executor.Citizen.Workplace.IsEmergencyShiftActive
                ? false
                : needToReleaseConstruction;
            needToReleaseConstruction = Executor.ExecutorBase != null && Executor.ExecutorBase.RelatedWorkforce != null && Executor.ExecutorBase.RelatedWorkforce.IgnorePhases
                ? false
                : needToReleaseConstruction;

            // Stops when the workplace has changed or is gone, or when release is wanted and no
            // packing is under way.
            if (RequestReceiverWorkforce != Executor.Citizen.Workplace || Executor.Citizen.Workplace == null || (!ConstructionProvider.IsPackingProcess && needToReleaseConstruction))
            {
                RemoveCallbacks();

                RemoveWorkerFromConstruction();

                if (!ConstructionProvider.IsPackingProcess)
                {
                    Executor.Release(true);
                }

                Dispose();
            }
            else if (ConstructionProvider.IsConstructionRunning)
            {
                // A new chunk is scheduled only while construction runs; otherwise the request
                // waits for the finish or cancel callback.
                ConstructionChunkEvent = PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(ConstructionChunk, OnConstructionChunkFinished);
            }
        }

        void OnConstructionFinished(IPCConstructionRequestsProvider provider)
        {
            if (IsDisposed)
            {
                return;
            }

            RemoveCallbacks();

            RemoveWorkerFromConstruction();

            SelectNextRequestAfterConstruction(provider);

            Dispose();
        }

        void SelectNextRequestAfterConstruction(IPCConstructionRequestsProvider provider)
        {
            // When packing, the executor is released with false and no next request is sought.
            if (provider.IsPackingProcess)
            {
                Executor.Release(false);
                return;
            }

            bool returnToBaseAfterRelease = true;

            PCLogisticRequest nextRequest = null;
            if (provider is PCDeconstructionProductionCycleCommand deconstruction)
            {
                // After a deconstruction, a waiting, unassigned builder request to fetch resources
                // from the structure's heap is preferred.
                nextRequest = deconstruction.GetStructureInstance().GetHeapManager().GetProvider().Requests
                    .FirstOrDefault(request => request.State == ELogisticRequestState.Waiting
                        && request.Executor == null
                        && request.RequestsConstrains == ERequestConstrain.Builder
                        && request is PCLogisticRequestResourceFromHeap);
            }

            if (!nextRequest)
            {
                // Otherwise the base's best request is taken only if it is another construction
                // request.
                var possibleNewRequest = Executor.ExecutorBase.GetBestRequest();
                nextRequest = possibleNewRequest is PCLogisticRequestConstruction ? possibleNewRequest : nextRequest;
            }
            
            if (nextRequest)
            {
                Executor.Release(false, false); // Executor still needed
                // Trying to assign new construction request
                if (Executor.ExecutorBase.TryToAssignRequest(nextRequest, Executor))
                {
                    returnToBaseAfterRelease = false;
                }
                else
                {
                    // On failure the executor stays released without a return to base, and only
                    // the current activity is unlocked.
                    Debug.LogError("Next request not assigned!");
                    Executor.Citizen.NeedManager.UnlockCurrentActivity();
                    return;
                }
            }

            // Return to base
            if (returnToBaseAfterRelease)
            {
                Executor.ReturnToBase();
            }
        }

        public override void Dispose()
        {
            // Set before base.Dispose runs, so any handler fired from here on returns early.
            IsDisposed = true;
            base.Dispose();
        }

        void RemoveWorkerFromConstruction()
        {
            ConstructionWorkforce.RemoveWorker(Executor.Citizen, true);
        }

        void RemoveCallbacks()
        {
            ConstructionProvider.EventConstructionCanceled -= OnConstructionCanceled;
            ConstructionProvider.EventConstructionFinished -= OnConstructionFinished;
            UnregisterConstructionChunkEvent();
        }

        void UnregisterConstructionChunkEvent()
        {
            if (!ConstructionChunkEvent)
            {
                return;
            }

            ConstructionChunkEvent.Unregister(OnConstructionChunkFinished);

            ConstructionChunkEvent = null;
        }

        int GetConstructionChunk(PCStructureContent structureContent)
        {
            if (structureContent is IProductionClient ProductionClient)
            {
                // Cycle points times the default chunk factor, divided by the citizen's production
                // points, rounded up; for example 120 × 2 / 48 = 5 ticks. Contents that are not
                // production clients give 0.
                return Mathf.CeilToInt(
                            (ProductionClient.GetProductionCyclePoints()
                                * Defaults.Data.ConstructionChunk)
                            / Executor.Citizen.CalculateProductionPoints());
            }

            return 0;
        }

        public override float Weight
        {
            get
            {
                var pcObject = GetProvider().LogisticPoint.StructureInstance.GetStructureContent();
                int priority = 0;
                if (pcObject is IPCLogisticPriorityProvider logisticPriorityProvider)
                {
                    // Centres the priority on zero: with 5 priority levels, floor(2.5) = 2 is
                    // subtracted, so priority 4 gives 2; construction commands then add
                    // ConstructionBase.
                    priority = logisticPriorityProvider.LogisticPriority.GetPriority(true)
                               - Mathf.FloorToInt(Defaults.WorkforcePrioritiesCount / 2f);
                }
                else
                {
                    Debug.LogError(pcObject + " has not implemented IPCLogisticPriorityProvider");
                }
                if (pcObject is PCConstructionCommand)
                {
                    priority += Defaults.Data.ConstructionBase;
                }

                // Cached in LastCalculatedWeight as well as returned.
                LastCalculatedWeight = priority;
                return priority;
            }
        }
    }
}
