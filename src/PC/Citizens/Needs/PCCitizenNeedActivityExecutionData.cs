/*
 * Tracks one citizen carrying out one activity at one structure, from usage-slot assignment
 * through a timed finalization to completion or interruption. Initialize stores the activity,
 * fulfillment, target and executor and resolves which usage slots apply. Execute reserves
 * resources and either has the slots move the citizen, with StartActivity as the arrival callback,
 * or starts at once. StartActivity computes the duration and schedules a tick-based event whose
 * callback, FinalizeActivity, consumes resources, applies need changes and raises
 * EventActivityCompleted. Interrupt, phase changes and service-speed changes lead to
 * InterruptActivity, which releases the reservation and raises EventActivityInterrupted, while the
 * lock flag defers this. Instances are pooled: Dispose returns them to the pool and OnReturnToPool
 * unsubscribes and resets every field.
 */
using Sirenix.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;
using VM.Pathfinding;
using PC.Buildings;
using PC.Positions;

namespace PC.Citizens.Needs
{
    public class PCCitizenNeedActivityExecutionData : VMSerializableScriptableObject, IDisposable, ICitizenNeedActivityExecuteCommand, IVMPoolable
    {
        private PCBuildingManager BuildingManager => PCManagerWithState<PCBuildingManagerState>.Instance as PCBuildingManager;

        private PCCitizenNeedsDataManager NeedsDataManager => PCManagerWithState<PCCitizenNeedsDataManagerState>.Instance as PCCitizenNeedsDataManager;

        // serialized fields required to have consistency between serialization and pooling
        [SerializeField] private PCCitizen Executor;

        [SerializeField] private bool IsExecutionStarted;

        [SerializeField] private PCCitizenWorkforce RelatedWorkforce;

        [SerializeField] private PCBuildingModeInstance RelatedBuildingMode;

        [SerializeField] private bool _IsLocked;

        /// <summary>
        /// Orders created by AssignCitizen are tracked so their StartActivity callback can be
        /// unsubscribed on reset; an order removes itself from this list through its
        /// EventDestroyed.
        /// </summary>
        [SerializeField] private List<PCCitizenPositionChangeOrder> OrdersInvokedByAssignCitizen = new List<PCCitizenPositionChangeOrder>();

        [OdinSerialize] [SerializeField] private PCTimeTickBasedEvent ActivityFinalizationEvent;

        [SerializeField] private PCStructureContentUsageSlots _RelatedUsageSlots;

        [field: SerializeField] public PCCitizenActivityInstance ActivityInstance { get; set; }

        [field: SerializeField] public PCCitizenFulfillmentInstance FulfillmentInstance { get; private set; }

        [field: SerializeField] public PCStructureInstance ActivityStructureTarget { get; private set; }

        public PCCitizen GetExecutor => Executor;

        [field: SerializeField] public bool IsCompleted { get; private set; }

        [field: SerializeField] public bool IsInterrupted { get; private set; }

        /// <summary>
        /// A change of the lock in either direction marks a not-yet-completed activity as
        /// interrupted if the executor is already an active user of the slots; on unlocking, a
        /// pending interruption is carried out immediately.
        /// </summary>
        public bool IsLocked
        {
            get => _IsLocked;
            set
            {
                // Setting the same value is a no-op, so repeated assignments cannot re-trigger the
                // interruption check.
                if (value == _IsLocked)
                {
                    return;
                }

                _IsLocked = value;

                if (IsCompleted == false && _RelatedUsageSlots != null && _RelatedUsageSlots.ContainsActiveUser(Executor))
                {
                    IsInterrupted = true;
                }

                if (_IsLocked == false && IsInterrupted)
                {
                    InterruptStartedActivity();
                }
            }
        }

        public PCStructureContentUsageSlots RelatedUsageSlots => _RelatedUsageSlots;

        [SerializeField] private bool WasDisposed;

        /// <summary>
        /// Counts Phase_Rest phases seen during this activity; not serialized, and reset by
        /// TryToFixUnlock and OnReturnToPool.
        /// </summary>
        private int PhasesCounter;

        [field: SerializeField] public event Action EventActivityCompleted;

        [field: SerializeField] public event Action EventActivityInterrupted;

        /// <summary>
        /// Expects a non-null activity, target and executor, since the executor and target are
        /// dereferenced below. RelatedBuildingMode is set only when the target provides a building
        /// instance; otherwise it keeps the value left by the pool reset.
        /// </summary>
        public void Initialize(PCCitizenActivityInstance activity, PCCitizenFulfillmentInstance fulfillmentInstance, PCStructureInstance activityTargetBuilding, PCCitizen executor)
        {
            WasDisposed = false;

            ActivityInstance = activity;
            FulfillmentInstance = fulfillmentInstance;
            ActivityStructureTarget = activityTargetBuilding;

            if (ProvidedBuildingInstance)
            {
                RelatedBuildingMode = ProvidedBuildingInstance.ActiveFunction.Function.RelatedBuildingMode;
            }

            Executor = executor;

            _RelatedUsageSlots = null;
            // Work activities use the executor's workplace slots. Other activities use the target
            // content's slots, or, for a construction command, the slots of the existing instance
            // it wraps. If none are found the slots stay null, and Execute starts the activity
            // without any move.
            if (ActivityInstance.Asset.Data.Type == PCDataCitizenActivitiesTuple.EType.Work)
            {
                //ensure that we wont access destroyed/disposed object
                if (Executor.Workplace != null)
                {
                    _RelatedUsageSlots = Executor.Workplace.GetUsageSlots();
                }
            }
            else
            {
                if (ActivityStructureTarget.GetStructureContent() is IPCUsageSlotsProvider slotsProvider)
                {
                    _RelatedUsageSlots = slotsProvider.GetUsageSlots();
                }
                else if (ActivityStructureTarget.GetStructureContent() is PCConstructionCommand constructionCommand)
                {
                    if (constructionCommand.ExistitngInstance is IPCUsageSlotsProvider exitingInstanceSlotsProvider)
                    {
                        _RelatedUsageSlots = exitingInstanceSlotsProvider.GetUsageSlots();
                    }
                }
            }
        }

        /// <summary>
        /// Unsubscribes itself first, then interrupts, so a speed change during the activity ends
        /// it exactly once.
        /// </summary>
        private void OnServiceSatisfactionSpeedChanged()
        {
            if (RelatedBuildingMode && RelatedBuildingMode.ModeTraitsManager)
            {
                RelatedBuildingMode.ModeTraitsManager.EventServiceSatisfactionSpeedChanged -= OnServiceSatisfactionSpeedChanged;
            }

            Interrupt();
        }

        public void Execute(PCCitizen executor)
        {
            if (WasDisposed)
            {
                Debug.LogError("execute on disposed data " + this);
            }

            // Removing before adding keeps a single subscription even if Execute runs more than
            // once.
            if (RelatedBuildingMode && RelatedBuildingMode.ModeTraitsManager && RelatedBuildingMode.FunctionType == PCDataBuildingsModesTuple.EFunctionType.AccessPoint)
            {
                RelatedBuildingMode.ModeTraitsManager.EventServiceSatisfactionSpeedChanged -= OnServiceSatisfactionSpeedChanged;
                RelatedBuildingMode.ModeTraitsManager.EventServiceSatisfactionSpeedChanged += OnServiceSatisfactionSpeedChanged;
            }

            IsExecutionStarted = true;
            // This reservation is released again in FinalizeActivity or InterruptActivity.
            FulfillmentInstance.ReserveResources(ActivityStructureTarget);
            // The workforce is stored so the emergency-shift subscription can still be removed
            // after the citizen's workplace changes.
            RelatedWorkforce = Executor.Workplace;

            Executor.NeedManager.InvokeEventActivityExecutionStatusChanged();

            if (_RelatedUsageSlots != null)
            {
                // The slots receive StartActivity as the callback, so the activity begins when the
                // assignment order completes rather than here; hence the return below.
                PCCitizenPositionChangeOrder createdOrder = _RelatedUsageSlots.AssignCitizen(Executor, StartActivity, true);

                if (createdOrder)
                {
                    AddOrderInvokedByAssignCitizen(createdOrder);
                }

                return;
            }

            StartActivity();
        }

        private void AddOrderInvokedByAssignCitizen(PCAbstractPositionChangeOrder order)
        {
            OrdersInvokedByAssignCitizen.Add(order as PCCitizenPositionChangeOrder);
            order.EventDestroyed += RemoveOrderInvokedByAssignCitizen;
        }

        private void RemoveOrderInvokedByAssignCitizen(PCAbstractPositionChangeOrder order)
        {
            OrdersInvokedByAssignCitizen.Remove(order as PCCitizenPositionChangeOrder);
        }

        /// <summary>
        /// Each order is checked for liveness before unsubscribing, because destroyed orders can
        /// still be in the list.
        /// </summary>
        private void UnbindFromOrdersInvokedByAssignCitizen()
        {
            if (OrdersInvokedByAssignCitizen.IsNullOrEmpty())
            {
                return;
            }

            foreach (PCCitizenPositionChangeOrder order in OrdersInvokedByAssignCitizen)
            {
                if (order)
                {
                    order.UnsubscribeAdditionalActionOnCompleted(StartActivity);
                    order.EventDestroyed -= RemoveOrderInvokedByAssignCitizen;
                }
            }

            OrdersInvokedByAssignCitizen.Clear();
        }

        private void OnOrderCompleted(PCCitizenPositionChangeOrder order)
        {
            StartActivity();
        }

        /// <summary>
        /// Runs on arrival or directly from Execute. An interruption recorded earlier is applied
        /// here if the lock is off. Duration example: ActivityTime 100 with a building-mode
        /// modifier of 1.5 gives 150, and a traits modificator of 0.8 for this activity ID then
        /// gives 120. A modifier of zero or less is ignored.
        /// </summary>
        private void StartActivity()
        {
            if (WasDisposed)
            {
                Debug.LogError("We shouldn't start method on disposed PCCitizenNeedActivityExecutionData");
                return;
            }

            if (IsInterrupted && !IsLocked)
            {
                InterruptActivity();

                return;
            }

            Executor.NeedManager.InvokeEventActivityExecutionStatusChanged();

            int activityTime = ActivityInstance.Asset.Data.ActivityTime;
            if (RelatedBuildingMode)
            {
                if (RelatedBuildingMode.Asset.Data.ActivityTimeModifier > 0)
                {
                    activityTime = Mathf.RoundToInt(activityTime * RelatedBuildingMode.Asset.Data.ActivityTimeModifier);
                }

                if (RelatedBuildingMode.ModeTraitsManager && RelatedBuildingMode.ModeTraitsManager.ActivityTimeModificators.TryGetValue(ActivityInstance.Asset.Data.ID, out var modificator))
                {
                    activityTime = Mathf.RoundToInt(activityTime * modificator);
                }
            }

            // Drops any earlier timer so a repeated start never leaves two finalization events
            // pending.
            UnregisterActivityFinalizationEvent();
            ActivityFinalizationEvent = PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(activityTime, FinalizeActivity);
        }

        /// <summary>
        /// The reservation is released before anything else. If the executor is missing or dead,
        /// the method returns without setting the completion flags or raising the event.
        /// </summary>
        private void FinalizeActivity(PCTimeTickBasedEvent timeTickBasedEvent)
        {
            ActivityFinalizationEvent = null;

            FulfillmentInstance.ReserveResources(ActivityStructureTarget, false);

            if (Executor == null || Executor.IsAlive() == false)
            {
                return;
            }

            IsInterrupted = false;
            IsCompleted = true;

            // Need changes are applied only when the resources were actually consumed.
            if (FulfillmentInstance.ConsumeResources(ActivityStructureTarget))
            {
                ExecuteRelatedNeedsChanges(Executor);
            }

            // For health fulfillments, only the first HealthNeed entry in NeedsChange counts. An
            // entry of 20 means the need is fulfilled and no cure happens, while an entry of 0 or
            // no entry at all triggers Cure on the disease manager.
            if (FulfillmentInstance.GetCategory() == PCDataActivitiesFulfillmentsTuple.ECategory.HealthCategory)
            {
                bool healthNeedFulfilled = false;

                foreach (var needsChange in FulfillmentInstance.DataAsset.Data.NeedsChange)
                {
                    if (needsChange.Item1.Equals(PCCitizenNeedAsset.HealthNeedID))
                    {
                        if (needsChange.Item2 > 0)
                        {
                            healthNeedFulfilled = true;
                        }

                        break;
                    }
                }

                if (healthNeedFulfilled == false)
                {
                    Executor.CitizenDiseaseManager.Cure(false, true);
                }
            }

            EventActivityCompleted?.Invoke();
        }

        /// <summary>
        /// The bonus comes from the fulfillment's per-building-mode table and stays 0 when the
        /// target is not a building, directly or through a construction command, or when its mode
        /// has no entry. A social encounter is registered after the needs change.
        /// </summary>
        private void ExecuteRelatedNeedsChanges(PCCitizen target)
        {
            int bonus = 0;

            if (ActivityStructureTarget == null)
            {
                return;
            }

            PCBuildingInstance building = ActivityStructureTarget.GetStructureContent() as PCBuildingInstance;
            if (building == null)
            {
                building = (ActivityStructureTarget.GetStructureContent() as PCConstructionCommand)?.ExistitngInstance as PCBuildingInstance;
            }

            if (building != null)
            {
                FulfillmentInstance.BuildingModeToBonus.TryGetValue(building.ActiveFunction.Function.RelatedBuildingMode, out bonus);
            }

            FulfillmentInstance.ExecuteNeedsChanges(target, bonus);

            BuildingManager.GetState().RegisterSocialEncounter(ActivityStructureTarget, Executor);
        }

        /// <summary>
        /// Returns false without acting for hospital activities, for pier residents still expected
        /// on a transfer without transport, for workers of a moving building that is in motion, and
        /// for travelers without residence or workplace. Otherwise it resets the day counter, asks
        /// the citizen to unlock itself and returns true.
        /// </summary>
        private bool TryToFixUnlock()
        {
            if (ActivityInstance.Asset == NeedsDataManager.ActivityAssetSet.HospitalActivityAsset)
            {
                return false;
            }

            if (Executor.Residence != null && Executor.Residence.RootFunction is IPCBuildingFunctionModulePierHandlerProvider && BuildingManager.GetState().CreatedStructures.PiersTransfers.Any(pierTransfer => pierTransfer.TransportInstance == null && pierTransfer.ContainsIncomingCitizen(Executor)))
            {
                return false;
            }

            if (Executor.Workplace)
            {
                if (Executor.Workplace.GetWorkforceProvider() is PCMovingBuildingInstance movingBuilding && movingBuilding.PositionManager.PositionChangeCommand.IsRunning)
                {
                    return false;
                }

            }

            if (Executor.Residence == null && Executor.Workplace == null && Executor.IsTraveler)
            {
                return false;
            }

            Debug.LogError("Citizen [" + Executor.ID + "] autofix try!");
            PhasesCounter = 0;
            Executor.TryToFixUnlock();
            return true;
        }

        /// <summary>
        /// Calls arriving after Dispose, or with references cleared, are ignored.
        /// </summary>
        public void HandlePhaseChange(string phaseName)
        {
            if (WasDisposed)
            {
                Debug.LogWarning("WasDisposed " + this);
                return;
            }

            if (!ActivityInstance)
            {
                Debug.LogError("there is no ActivityInstance in " + this);
                return;
            }

            if (!Executor)
            {
                Debug.LogError("there is no Executor in " + this);
                return;
            }

            if (phaseName == "Phase_Rest")
            {
                PhasesCounter++;

                // The counter is not reset here, so once it reaches 2, each further Phase_Rest
                // attempts the fix again.
                if (PhasesCounter >= 2) // problematic citizen triggers Phase_Rest every day, we dont want to fix non-problematic citizen too
                {
                    Debug.LogError("Citizen [" + Executor.ID + "] is stuck for " + PhasesCounter + " days. Activity: " + (ActivityInstance ? ActivityInstance.Asset.Data.ID : "null"));

                    if (TryToFixUnlock())
                    {
                        return;
                    }
                }
            }

            // A rest activity ends when the work phase starts or the workplace runs an emergency
            // shift. A work activity ends in any phase other than Phase_Work.
            if ((ActivityInstance.Asset == NeedsDataManager.ActivityAssetSet.RestActivityAsset &&
                (phaseName == "Phase_Work" || (Executor.Workplace != null && Executor.Workplace.IsEmergencyShiftActive))) ||
                (phaseName != "Phase_Work" && ActivityInstance.Asset.Data.Type == PCDataCitizenActivitiesTuple.EType.Work))
            {
                // During an emergency shift at the same workforce, a work activity is not
                // interrupted now but when the shift finishes.
                if (ActivityInstance.Asset.Data.Type == PCDataCitizenActivitiesTuple.EType.Work && Executor.Workplace != null && Executor.Workplace.IsEmergencyShiftActive && Executor.Workplace == RelatedWorkforce)
                {
                    // Removing before adding avoids duplicate handlers, because every later phase
                    // change during the shift reaches this point again.
                    RelatedWorkforce.EventEmergencyShiftFinished -= OnEmergencyShiftFinished;
                    RelatedWorkforce.EventEmergencyShiftFinished += OnEmergencyShiftFinished;

                    return;
                }

                Interrupt();
            }
        }

        /// <summary>
        /// One-shot handler: it unsubscribes itself, then interrupts.
        /// </summary>
        private void OnEmergencyShiftFinished(PCCitizenWorkforce workforce)
        {
            RelatedWorkforce.EventEmergencyShiftFinished -= OnEmergencyShiftFinished;
            Interrupt();
        }

        /// <summary>
        /// A completed activity ignores the call. The flag is recorded even while locked, so
        /// unlocking or a later StartActivity can apply it.
        /// </summary>
        public void Interrupt()
        {
            if (IsCompleted)
            {
                return;
            }

            IsInterrupted = true;

            if (IsLocked)
            {
                return;
            }

            InterruptStartedActivity();
        }

        /// <summary>
        /// If the timer is running, it is cancelled and the interruption happens at once. Otherwise
        /// the citizen is still on the way, and the method returns while a path is being
        /// calculated, there is no or a running position command, or its order is unfinished or has
        /// a path that is not NotValid; StartActivity then applies the flag if it runs later. With
        /// no order at all, the method falls through and interrupts immediately.
        /// </summary>
        private void InterruptStartedActivity()
        {
            if (ActivityFinalizationEvent != null)
            {
                UnregisterActivityFinalizationEvent();
                InterruptActivity();
                return;
            }

            if (WasDisposed)
            {
                return;
            }

            if (Executor.NeedManager.GetChooseActivityCommand.HasPotentialExecutionData && Executor.NeedManager.GetChooseActivityCommand.GetPathDuringCalculation)
            {
                return;
            }

            if (!Executor.PositionManager.PositionChangeCommand)
            {
                return;
            }

            if (Executor.PositionManager.PositionChangeCommand.IsRunning)
            {
                return;
            }

            if (Executor.PositionManager.PositionChangeCommand.Order != null)
            {
                if (!Executor.PositionManager.PositionChangeCommand.Order.IsCompleted)
                {
                    return;
                }

                if (!Executor.PositionManager.PositionChangeCommand.LogisticPath)
                {
                    return;
                }

                if (!Executor.PositionManager.PositionChangeCommand.LogisticPath.GetPathFindingData)
                {
                    return;
                }

                if (Executor.PositionManager.PositionChangeCommand.LogisticPath.GetPathFindingData.GetState() != EPathState.NotValid)
                {
                    return;
                }
            }

            // pathfinding has failed, perform interruption immediately
            InterruptActivity();
        }

        /// <summary>
        /// Shared end of every interruption path: it frees the resources reserved by Execute and
        /// notifies subscribers.
        /// </summary>
        private void InterruptActivity()
        {
            FulfillmentInstance.ReserveResources(ActivityStructureTarget, false);
            EventActivityInterrupted?.Invoke();
        }

        public PCCitizenFulfillmentInstance GetFulfillmentInstance => FulfillmentInstance;

        public PCTimeTickBasedEvent GetActivityFinalizationEvent => ActivityFinalizationEvent;

        private PCBuildingInstance ProvidedBuildingInstance => ActivityStructureTarget ? ActivityStructureTarget.ProvideBuildingInstance : null;

        /// <summary>
        /// The replacement slots are the ones Dispose later removes the executor from.
        /// </summary>
        public void OverrideUsageSlots(PCStructureContentUsageSlots slots)
        {
            if (_RelatedUsageSlots != slots)
            {
                _RelatedUsageSlots = slots;
            }
        }

        /// <summary>
        /// Clears the lock without going through the setter, so no interruption check or pending
        /// interruption runs.
        /// </summary>
        public void HardUnlock()
        {
            _IsLocked = false;
        }

        /// <summary>
        /// The executor is removed from the slots only if execution started and the activity was
        /// interrupted, the citizen's current command is absent or uses other slots, or the citizen
        /// is not at the slots' logistic point. A next command on the same slots at the same point
        /// therefore keeps the place. WasDisposed makes late callbacks bail out.
        /// </summary>
        public void Dispose()
        {
            if (IsExecutionStarted && _RelatedUsageSlots != null)
            {
                if (IsInterrupted || (Executor.NeedManager.CurrentExecutionCommand == null || (Executor.NeedManager.CurrentExecutionCommand as PCCitizenNeedActivityExecutionData).RelatedUsageSlots != RelatedUsageSlots) || (Executor.PositionManager.LogisticPoint != RelatedUsageSlots.LogisticPointProvider.LogisticPoint))
                {
                    _RelatedUsageSlots.RemoveSingleUser(Executor);
                }
            }

            WasDisposed = true;
            PoolingManager.ReturnToPool(this);
        }

        /// <summary>
        /// Marks the instance disposed first so callbacks during teardown bail out. It then applies
        /// the same reset as pooling.
        /// </summary>
        public override void OnDestroy()
        {
            WasDisposed = true;

            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                UnregisterActivityFinalizationEvent();
            }

            OnReturnToPool();

            base.OnDestroy();
        }

        private void UnbindFromOrders()
        {
            UnbindFromOrdersInvokedByAssignCitizen();
        }

        private void UnsubscribeEvents()
        {
            UnregisterActivityFinalizationEvent();

            if (RelatedBuildingMode && RelatedBuildingMode.ModeTraitsManager && RelatedBuildingMode.FunctionType == PCDataBuildingsModesTuple.EFunctionType.AccessPoint)
            {
                RelatedBuildingMode.ModeTraitsManager.EventServiceSatisfactionSpeedChanged -= OnServiceSatisfactionSpeedChanged;
            }

            if (RelatedWorkforce != null)
            {
                RelatedWorkforce.EventEmergencyShiftFinished -= OnEmergencyShiftFinished;
            }
        }

        /// <summary>
        /// Nulling the reference afterwards lets InterruptStartedActivity treat the activity as not
        /// timed.
        /// </summary>
        private void UnregisterActivityFinalizationEvent()
        {
            if (ActivityFinalizationEvent == null)
            {
                return;
            }

            ActivityFinalizationEvent.Unregister(FinalizeActivity, true);
            ActivityFinalizationEvent = null;
        }

        /// <summary>
        /// External events are unsubscribed before references are nulled, because the handlers need
        /// RelatedBuildingMode and RelatedWorkforce to unsubscribe. WasDisposed is left as is and
        /// is reset by Initialize.
        /// </summary>
        public void OnReturnToPool()
        {
            UnsubscribeEvents();
            UnbindFromOrders();

            EventActivityCompleted = null;
            EventActivityInterrupted = null;

            ActivityInstance = null;
            FulfillmentInstance = null;
            ActivityStructureTarget = null;
            Executor = null;
            RelatedWorkforce = null;
            RelatedBuildingMode = null;
            _RelatedUsageSlots = null;

            IsCompleted = false;
            IsInterrupted = false;
            IsExecutionStarted = false;
            _IsLocked = false;
            PhasesCounter = 0;
            OrdersInvokedByAssignCitizen.Clear();
        }
    }
}
