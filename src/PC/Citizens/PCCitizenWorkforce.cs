/*
 * Manages the workers assigned to one workplace: it splits the provider's slot capacity into one
 * group per skill plus a group for unskilled workers, and keeps the citizens, their slot groups
 * and the provider's usage slots in step. Adding and removing workers recomputes the cached
 * production points and raises change events. When the active building function or its traits
 * modifier changes, the number of unskilled slots is recounted. An emergency shift is armed from
 * the schedule's leisure phase and ended by a tick timer, by disabling it, or by disposal.
 * Initialize must run before other calls, and every later path refreshes the building's
 * NoWorkforce state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using PC.Achievements;
using PC.Buildings;
using PC.Traits;
using Sirenix.Serialization;
using Sirenix.Utilities;
using UnityEngine;
using IXRANEX;
using Zenject;
using Newtonsoft.Json;
using PC.Logistics;

namespace PC.Citizens
{
    public class PCCitizenWorkforce : VMSerializableScriptableObject, IProductionPointsProvider, IDisposable, IPCUsageSlotsProvider
    {
        /// <summary>
        /// Read-only view over the same list that Initialize fills, so callers see group changes as
        /// they happen.
        /// </summary>
        public IReadOnlyList<PCCitizenWorkforceSkillSlots> WorkforceSkillsSlots => _WorkforceSkillsSlots;
        /// <summary>
        /// Total capacity comes from the usage slots. It is 0 until Initialize has created them, or
        /// once they no longer exist.
        /// </summary>
        private int WorkforceSlots
        {
            get
            {
                if (!UsageSlots)
                    return 0;

                return UsageSlots.SlotsCount;
            }
        }

        /// <summary>
        /// True only when the provider is a VMSerializableScriptableObject that is not Unity-null,
        /// meaning not destroyed. Providers of other types report false.
        /// </summary>
        public bool HasWorkforceProvider => WorkforceProvider is VMSerializableScriptableObject && !(WorkforceProvider as VMSerializableScriptableObject).SafeIsUnityNull();

        [field: SerializeField, JsonProperty("WD")]
        public PCCitizenWorkforceDistributor WorkforceDistributor { get; private set; }
        [field: SerializeField, JsonProperty("F")]
        public PCBuildingFunctionAbstract CurrentFunction { get; private set; }

        [Inject] private PCDefaults Defaults;
        [Inject] PCCitizenScheduleManager ScheduleManager;
        [Inject] PCAchievementsManager AchievementsManager;
        [Inject, JsonIgnore] public PCTelemetryManager TelemetryManager;
        [Inject, JsonIgnore] public PCCitizenManager CitizenManager;

        [JsonProperty("C")]
        public List<PCCitizen> WorkingCitizens = new List<PCCitizen>();
        [SerializeField, JsonProperty("P")]
        private IWorkforceProvider WorkforceProvider;
        [SerializeField, JsonProperty("US")]
        private PCStructureContentUsageSlots UsageSlots;
        [JsonProperty("AS")]
        public bool AffectsOtherStructures;

        [field: SerializeField, JsonProperty("IM")]
        public bool IsMainCitizenWorkplaceAssigment { get; private set; }

        [field: SerializeField, JsonProperty("D")]
        public bool WasDisposed { get; private set; }
        [field: SerializeField, JsonProperty("IS")]
        public bool IsWorkStopped { get; private set; }

        [SerializeField, JsonProperty("ES")]
        private bool _EmergencyShift;
        /// <summary>
        /// Setting the flag always recalculates the production-point caches and notifies listeners.
        /// Turning it off also resets the streak used by the crunch-time achievement and ends any
        /// shift that is running.
        /// </summary>
        public bool IsEmergencyShiftEnabled
        {
            get => _EmergencyShift;
            set
            {
                _EmergencyShift = value;
                CalculateProductionPoints();
                EventNonSerializedEmergencyShiftEnabledChanged?.Invoke();

                if (!_EmergencyShift)
                {
                    EmergencyShiftsInARow = 0;
                    FinishEmergencyShift();
                }
            }
        }
        [field: SerializeField, JsonProperty("IE")]
        public bool IsEmergencyShiftActive { get; private set; }
        /// <summary>
        /// Count of consecutive leisure phases that ended with an active emergency shift and at
        /// least one worker. OnPrePhaseChanged updates it.
        /// </summary>
        [SerializeField, JsonProperty("ESC")]
        private int EmergencyShiftsInARow;

        /// <summary>
        /// Lazy caches: null means not computed yet. CalculateProductionPoints always overwrites
        /// both, and it runs after every add, remove or usage-slot change.
        /// </summary>
        public int? ProductionPointsCached = null;
        public int? ProductionPointsWithIncomingWorkersCached = null;

        [field: SerializeField, JsonProperty("ESF")] public event Action<PCCitizenWorkforce> EventEmergencyShiftFinished;
        public event Action<PCCitizenWorkforce> EventNonSerializedEmergencyShiftStarted;
        [field: SerializeField, JsonProperty("EVC")] public event Action<PCCitizenWorkforce> EventWorkforceValueChanged;
        [field: SerializeField, JsonProperty("ECA")] public event Action<PCCitizenWorkforce, PCCitizen> EventCitizenAdded;
        [field: SerializeField, JsonProperty("ECR")] public event Action<PCCitizenWorkforce, PCCitizen> EventCitizenRemoved;

        /// <summary>
        /// Pending timer that ends the current emergency shift. It is null when no shift is running
        /// or when the timer has already fired.
        /// </summary>
        [SerializeField, OdinSerialize, JsonProperty("ET")]
        private PCTimeTickBasedEvent EmergencyShifTimeOut;

        /// <summary>
        /// Unskilled capacity as set by Initialize, before any traits modifier.
        /// RecountUnskilledWorkSlots adds the modifier to this base value.
        /// </summary>
        [SerializeField, JsonProperty("DS")]
        private int DefaultUnskilledWorkSlots;
        [JsonProperty("IR")]
        public bool IsReopeningSlotAfterWorkerRemovedAllowed = true;

        public event Action EventNonSerializedUnskilledWorkSlotsChanged;
        public event Action EventNonSerializedEmergencyShiftEnabledChanged;
        public event Action EventNonSerializedStopProductionChanged;
        public event Action EventNonSerializedPreferredTribeChanged;

        [JsonProperty("T")]
        public PCCitizenTribe PreferredTribe;

        /// <summary>
        /// Treats EmergencyShiftTicks as a fraction and rounds it to a percentage. For example,
        /// 0.25 gives 25.
        /// </summary>
        public int GetEmergencyShiftPercent => Mathf.RoundToInt(Defaults.Data.EmergencyShiftTicks * 100);

        [SerializeField, OdinSerialize, JsonProperty("S")]
        private List<PCCitizenWorkforceSkillSlots> _WorkforceSkillsSlots = new List<PCCitizenWorkforceSkillSlots>();

        [field: SerializeField, JsonProperty("I")]
        public bool IgnorePhases { get; private set; } = false;

        /// <summary>
        /// Use this instead of assigning PreferredTribe directly when listeners must learn of the
        /// change.
        /// </summary>
        public void SetPreferredTribeAndInvokeEventChanged(PCCitizenTribe tribe)
        {
            PreferredTribe = tribe;
            EventNonSerializedPreferredTribeChanged?.Invoke();
        }

        /// <summary>
        /// Builds the usage slots and slot groups, attaches to the provider and subscribes to the
        /// schedule, so it must run once before the workforce is used. It also wires building pause
        /// and function events, but only when the provider is a building.
        /// </summary>
        public void Initialize(IWorkforceProvider workforceProvider, ILogisticPoint logisticPointProvider, Dictionary<PCCitizenSkill, int> productionSlotsBySkills, bool isMainCitizenWorkplaceAssigment = true, bool affectsOtherStructures = false, bool ignorePhases = false)
        {
            int slotsCount = workforceProvider.GetWorkforceSlots();

            IgnorePhases = ignorePhases;
            UsageSlots = GenericFactory.Create<PCStructureContentUsageSlots>(this);
            // The usage slots start with the provider's full slot count, which WorkforceSlots then
            // reports back.
            UsageSlots.Initialize(logisticPointProvider, slotsCount);
            UsageSlots.EventUserAddedAsActive += OnWorkerAddedAsActive;
            UsageSlots.EventUserRemoved += OnWorkerRemovedFromActive;

            IsMainCitizenWorkplaceAssigment = isMainCitizenWorkplaceAssigment;
            AffectsOtherStructures = affectsOtherStructures;

            int totalSpecialSlots = 0;

            // Skill groups are appended in dictionary order before the unskilled group. As a
            // result, HasFreeSlot fills skilled groups first.
            if (productionSlotsBySkills != null)
                foreach (var skillSlots in productionSlotsBySkills)
                {
                    totalSpecialSlots += skillSlots.Value;
                    var slot = GenericFactory.Create<PCCitizenWorkforceSkillSlots>(this);
                    slot.Initialize(skillSlots.Key, skillSlots.Value, this);
                    _WorkforceSkillsSlots.Add(slot);
                }

            // Whatever capacity the skill groups don't claim becomes unskilled. For example, 5
            // slots with {skill A: 2} gives 3 unskilled slots. With 0 or fewer left over, no
            // unskilled group is created.
            DefaultUnskilledWorkSlots = WorkforceSlots - totalSpecialSlots;
            if (DefaultUnskilledWorkSlots > 0)
            {
                var slot = GenericFactory.Create<PCCitizenWorkforceSkillSlots>(this);
                slot.Initialize(null, DefaultUnskilledWorkSlots, this);
                _WorkforceSkillsSlots.Add(slot);
            }

            // On a provider change, the old building's function-activation handler and the current
            // function's handlers are detached before switching. Then any workers above the new
            // capacity are trimmed.
            if (WorkforceProvider != workforceProvider)
            {
                if (WorkforceProvider is PCBuildingInstance building)
                {
                    building.EventFunctionActivated -= OnFunctionActivated;
                }
                ClearCurrentFunction();

                WorkforceProvider = workforceProvider;
                OnWorkforceProviderChanged();
            }

            RefreshNoWorkerState();

            if(WorkforceProvider is PCBuildingInstance buildingData)
            {
                buildingData.EventUnpaused += RefreshNoWorkerState;
                buildingData.EventPaused += RemoveNoWorkforceState;

                CurrentFunction = buildingData.ActiveFunction;

                // Function-change tracking is set up only for resource-production modes,
                // constructable buildings and warehouses. Scavenge functions are further excluded
                // from the deactivation hook.
                if (CurrentFunction.Function.RelatedBuildingMode.IsResourceProductionMode || buildingData.Building.IsConstructable() || buildingData.IsWarehouse())
                {
                    buildingData.EventFunctionActivated += OnFunctionActivated;

                    if (CanChangeUnskilledWorkSlotsCount(this.CurrentFunction))
                    {
                        CurrentFunction.EventDeactivated += OnFunctionDeactivated;
                    }
                }
            }

            // The emergency-shift cycle is driven by this subscription. OnDisposed removes it.
            ScheduleManager.EventPreChangingPhase += OnPrePhaseChanged;
        }

        /// <summary>
        /// Runs on the building's Paused event, so a paused building does not show NoWorkforce.
        /// </summary>
        private void RemoveNoWorkforceState()
        {
            WorkforceProvider.LogisticPoint.StructureInstance.StatesManager.RemoveState(PCStructureStateData.StructureState.NoWorkforce);
        }

        /// <summary>
        /// Input unskilled workers slot count is changed by content/technology, this recounts work slots increased/decreased
        /// </summary>
        private void RecountUnskilledWorkSlots()
        {
            // Extra unskilled slots granted or taken away by the active function mode's traits
            // manager. It stays 0 when the provider is not a building or has no active function.
            int trait = 0;

            if (WorkforceProvider is PCBuildingInstance bi && bi.ActiveFunction)
            {
                PCTraitsManagerMode traitsMode = bi.ActiveFunction.Function.RelatedBuildingMode.ModeTraitsManager;
                if (traitsMode)
                {
                    trait = traitsMode.UnskilledWorkSlotsModifier;
                }
            }

            PCCitizenWorkforceSkillSlots slotsWorkforce = _WorkforceSkillsSlots.FirstOrDefault(slot => slot.Skill == null);
            bool hasSlotsWorkforce = slotsWorkforce != null;

            int workSlotsCount = hasSlotsWorkforce ? slotsWorkforce.MaxSlotsCount : 0;
            int newSlotsCount = DefaultUnskilledWorkSlots + trait;
            // Nothing changes when the unskilled group already holds the target size. No event is
            // raised in that case.
            if (workSlotsCount == newSlotsCount)
            {
                return;
            }

            // A non-positive target is clamped. It becomes 1 if no skilled group has any capacity,
            // so the workplace keeps at least one slot, and 0 otherwise. For example, default 3
            // with modifier -4 gives -1, which becomes 1 in a purely unskilled workplace.
            if (newSlotsCount <= 0)
            {
                newSlotsCount = _WorkforceSkillsSlots
                    .Any(slots => slots.Skill && slots.MaxSlotsCount > 0) == false
                    ? 1 : 0;
            }

            if (hasSlotsWorkforce)
            {
                slotsWorkforce.ChangeSlotsCountToValue(newSlotsCount);
            }

            // Usage capacity is rebuilt as the skilled capacity plus the new unskilled count. For
            // example, skilled groups of 2 plus 3 unskilled gives 5. This happens even when no
            // unskilled group exists.
            int newUsageSlotsCount = _WorkforceSkillsSlots
                .Where(slots => slots.Skill)
                .Sum(slots => slots.MaxSlotsCount) + newSlotsCount;
            GetUsageSlots().ChangeUsageSlotsCount(newUsageSlotsCount);
            EventNonSerializedUnskilledWorkSlotsChanged?.Invoke();
        }

        /// <summary>
        /// Checks the schedule manager's Phase rather than the newPhase argument. Shifts are
        /// therefore armed only when that Phase is Phase_Leisure.
        /// </summary>
        private void OnPrePhaseChanged(string newPhase)
        {

            if (ScheduleManager.Phase == "Phase_Leisure")
            {
                ActivateEmergencyShifts();

                // The streak grows only if a shift actually became active and someone is assigned.
                // Otherwise it restarts from 0.
                if (IsEmergencyShiftActive && GetTotalWorkforceCount() > 0)
                {
                    EmergencyShiftsInARow++;
                    TryUnlockAchievement_CrunchTime();
                }
                else
                {
                    EmergencyShiftsInARow = 0;
                }
            }
        }
        private void TryUnlockAchievement_CrunchTime()
        {
            if (!IsEmergencyShiftEnabled)
                return;

            // Equality, not >=, so the achievement call happens once per streak, on the seventh
            // consecutive shift.
            if (EmergencyShiftsInARow == 7)
            {
                AchievementsManager.UnlockAchievement("ach_crunch_time");
            }
        }
        /// <summary>
        /// Applies the extra need changes to current workers (AddWorker applies them to later
        /// joiners), marks the shift active and starts a fresh timeout timer.
        /// </summary>
        private void ActivateEmergencyShifts()
        {
            if (!IsEmergencyShiftEnabled)
                return;

            foreach (var citizen in WorkingCitizens)
            {
                ActivateExtendedShiftEffectsOnWorker(citizen);
            }

            EventNonSerializedEmergencyShiftStarted?.Invoke(this);

            IsEmergencyShiftActive = true;

            // A timer left from an earlier shift is unregistered first, so only one timeout can
            // end the shift.
            if (EmergencyShifTimeOut != null)
                EmergencyShifTimeOut.Unregister(OnEmergencyShiftTimeout, true);

            // The shift length is the Phase_Rest duration scaled by EmergencyShiftTicks and
            // truncated. For example, 40 ticks × 0.5 gives 20 ticks. First throws if no Phase_Rest
            // entry exists.
            int tickCount = (int)(Defaults.Data.Phases.First(p => p.Item1 == "Phase_Rest").Item2 * Defaults.Data.EmergencyShiftTicks);
            EmergencyShifTimeOut = PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(tickCount, OnEmergencyShiftTimeout);
        }
        private void OnEmergencyShiftTimeout(PCTimeTickBasedEvent timeTickBasedEvent)
        {
            // The field is cleared before FinishEmergencyShift so that it does not try to
            // unregister the timer that just fired.
            EmergencyShifTimeOut = null;
            FinishEmergencyShift();
        }
        private void ActivateExtendedShiftEffectsOnWorker(PCCitizen worker)
        {
            // Each entry pairs a need ID with the amount added to that need's value.
            foreach (var effect in Defaults.Data.ExtendedShiftNeed)
            {
                worker.NeedManager.GetNeedInstanceByID(effect.Item1).ChangeValue(effect.Item2);
            }
        }

        /// <summary>
        /// Passing null first removes every worker, so the workforce is never left with workers and
        /// no distributor.
        /// </summary>
        public void SetWorkforceDistributor(PCCitizenWorkforceDistributor distributor)
        {
            if (distributor == null)
            {
                ClearWorkers();
            }

            WorkforceDistributor = distributor;
        }
        /// <summary>
        /// Returns the first group in list order that has room, or null and false when all groups
        /// are full.
        /// </summary>
        public bool HasFreeSlot(out PCCitizenWorkforceSkillSlots slotsWithSpace)
        {
            foreach (var slots in _WorkforceSkillsSlots)
            {
                if (slots.HasFreeSlots())
                {
                    slotsWithSpace = slots;
                    return true;
                }
            }

            slotsWithSpace = null;
            return false;
        }
        public bool HasCitizensFromTribe(PCCitizenTribe tribe)
        {
            return _WorkforceSkillsSlots.Any(s => s.AssignedCitizens.Any(c => c.Tribe == tribe));
        }
        public int GetCitizensFromTribeCount(PCCitizenTribe tribe)
        {
            return _WorkforceSkillsSlots.Sum(s => s.AssignedCitizens.Count(c => c.Tribe == tribe));
        }
        /// <summary>
        /// Returns the count of citizens that "not idle", "not on duty" and in the correct workforce or has unfinished logistic command
        /// this is used in needs execution to repeat execution for workers with last commands not finished
        /// </summary>
        public int GetWaitingForTaskWorkers()
        {
            int count = 0;
            foreach (var citizen in WorkingCitizens)
            {
                if (citizen.IsIdle() || !citizen.IsInWorkplace())
                    continue;

                bool forceRepeatDutyCount = false;
                // True only when a position-change command exists, is running and has an Order.
                // Such a citizen is already busy moving.
                bool hasRunningPositionChangeCommand = citizen.PositionManager.PositionChangeCommand && citizen.PositionManager.PositionChangeCommand.IsRunning && citizen.PositionManager.PositionChangeCommand.Order;
                PCProductionCycle pCycle = null;
                PCCitizenWorkforce currentWorkforce = citizen.GetCurrentWorkforce();
                // The provider comes from the citizen's current workforce when one is set, and
                // from its workplace otherwise.
                IWorkforceProvider workforceProvider = citizen.Workplace.GetWorkforceProvider();
                if (currentWorkforce != null)
                {
                    workforceProvider = currentWorkforce.GetWorkforceProvider();
                }

                if (workforceProvider is IProductionClient pClientM)
                {
                    pCycle = pClientM.GetProductionCycle();
                }
                else if (workforceProvider is PCBuildingInstance build)
                {
                    if (build.ActiveFunction is IProductionClient pClientF)
                    {
                        pCycle = pClientF.GetProductionCycle();
                    }
                    else if (build.ActiveFunction is IPCBuildingFunctionModuleProductionProvider pmodule)
                    {
                        pCycle = pmodule.GetProductionSubmodule().GetProductionCycle();
                    }
                    else if (build.ActiveFunction is PCBuildingFunctionResourceWarehouse warehouse)
                    {
                        // Warehouse workers are counted only when they are not moving and their
                        // current workforce is their workplace. Other workers are skipped.
                        forceRepeatDutyCount = true;
                        if (hasRunningPositionChangeCommand || currentWorkforce != citizen.Workplace)
                            continue;

                        count++;
                        continue;
                    }
                }

                // For other providers, a citizen counts only when no production cycle was found
                // and no move is running. Workers with a production cycle are never counted here.
                if (!forceRepeatDutyCount && pCycle == null && !hasRunningPositionChangeCommand)
                {
                    count++;
                }
            }

            return count;
        }
        /// <summary>
        /// Walks each group from the end so that, if unassigning shrinks AssignedCitizens, no entry
        /// is skipped. Per-worker events are suppressed, and one change event is raised at the end.
        /// </summary>
        public void ClearWorkers()
        {
            foreach (var slots in _WorkforceSkillsSlots)
            {
                for (int i = slots.AssignedCitizens.Count - 1; i >= 0; i--)
                {
                    RemoveWorker(slots.AssignedCitizens[i], false, slots);
                }
            }

            EventWorkforceValueChanged?.Invoke(this);
        }
        /// <summary>
        /// Requires a distributor. With none set, the call throws a NullReferenceException.
        /// </summary>
        public void FillWithWorkers()
        {
            WorkforceDistributor.RequestWorkers(this);
        }
        /// <summary>
        /// Fails when the provider cannot have workers or when the chosen group, or every group if
        /// none is given, is full. The citizen's skill is not checked against the group here.
        /// </summary>
        public bool TryToAddWorker(PCCitizen citizen, PCCitizenWorkforceSkillSlots skillSlots = null)
        {
            if (!WorkforceProvider.CanHaveWorkers)
            {
                return false;
            }

            if (skillSlots == null)
            {
                if (!HasFreeSlot(out skillSlots))
                {
                    return false;
                }
            }
            else if (!skillSlots.HasFreeSlots())
            {
                return false;
            }

            AddWorker(citizen, skillSlots);
            return true;
        }
        /// <summary>
        /// Assigns the citizen to the group and links it back to this workforce. For a main
        /// workplace it also becomes the citizen's workplace and the citizen is marked taken.
        /// </summary>
        private void AddWorker(PCCitizen citizen, PCCitizenWorkforceSkillSlots skillSlots, bool callEvent = true)
        {
            if (citizen == null)
            {
                return;
            }

            // Adding a worker clears a previous StopWork, so RefreshNoWorkerState below is not
            // skipped.
            IsWorkStopped = false;

            skillSlots.AssignCitizen(citizen);
            citizen.SetCurrentWorkforce(this);

            if (IsMainCitizenWorkplaceAssigment)
            {
                citizen.SetWorkplace(this);
                citizen.SetTaken();
            }

            WorkingCitizens.Add(citizen);
            // A worker joining during an active shift gets the same need effects as those present
            // when it started.
            if (IsEmergencyShiftActive)
            {
                ActivateExtendedShiftEffectsOnWorker(citizen);
            }

            EventCitizenAdded?.Invoke(this, citizen);
            CalculateProductionPoints();

            if (callEvent)
            {
                EventWorkforceValueChanged?.Invoke(this);
                RaiseEventResourceDailyProductionChanged();
            }

            citizen.NotifyCitizenStateChanged();
            RefreshNoWorkerState();
        }
        /// <summary>
        /// Active usage-slot users can change independently of AddWorker and RemoveWorker, so
        /// production points are recomputed here too.
        /// </summary>
        private void OnWorkerAddedAsActive(PCStructureContentUsageSlots usageSlots, PCCitizen citizen)
        {
            CalculateProductionPoints();
            EventWorkforceValueChanged?.Invoke(this);
        }

        private void OnWorkerRemovedFromActive(PCStructureContentUsageSlots usageSlots, PCCitizen citizen)
        {
            CalculateProductionPoints();
            EventWorkforceValueChanged?.Invoke(this);
        }

        /// <summary>
        /// Removes the most recently added citizen. OnWorkforceProviderChanged uses it to trim
        /// capacity.
        /// </summary>
        private void RemoveWorker()
        {
            if (WorkingCitizens.Count > 0)
            {
                RemoveWorker(WorkingCitizens[WorkingCitizens.Count - 1]);
            }
        }
        public void RemoveWorkers(IEnumerable<PCCitizen> citizens)
        {
            foreach (var citizen in citizens)
            {
                RemoveWorker(citizen, false);
            }

            EventWorkforceValueChanged?.Invoke(this);
        }
        /// <summary>
        /// Citizens not in WorkingCitizens are ignored. assignedSlots may be passed to skip the
        /// group lookup, reopenSlot requests extra capacity afterwards, and interruptActivity
        /// controls stopping the citizen's current command.
        /// </summary>
        public void RemoveWorker(PCCitizen citizen, bool callEvent = true, PCCitizenWorkforceSkillSlots assignedSlots = null, bool reopenSlot = false, bool interruptActivity = true)
        {
            if (!WorkingCitizens.Contains(citizen))
            {
                return;
            }

            if (assignedSlots == null)
            {
                assignedSlots = GetSkillSlotsAssigment(citizen);
            }

            assignedSlots.UnassignCitizen(citizen);
            // The citizen is also dropped from usage slots, so active and incoming counts no
            // longer include it.
            UsageSlots.RemoveSingleUser(citizen);

            citizen.SetCurrentWorkforce(null);

            if (IsMainCitizenWorkplaceAssigment)
            {
                citizen.UnsetWorkplace();
                citizen.SetFree();

                if (interruptActivity)
                {
                    // Only a command bound to this workforce's usage slots is interrupted.
                    // Activities elsewhere keep running.
                    var currentSlots = citizen.NeedManager.CurrentExecutionCommand?.RelatedUsageSlots;
                    var thisSl = GetUsageSlots();
                    if (currentSlots == thisSl)
                    {
                        citizen.NeedManager.CurrentExecutionCommand?.Interrupt();
                    }
                }
            }

            WorkingCitizens.Remove(citizen);

            EventCitizenRemoved?.Invoke(this, citizen);
            CalculateProductionPoints();

            if (callEvent)
            {
                EventWorkforceValueChanged?.Invoke(this);
                RaiseEventResourceDailyProductionChanged();
            }

            citizen.NotifyCitizenStateChanged();

            // Reopening needs both the instance flag and the argument. When OpenSlot returns
            // false, the group's opened-slots notification is raised instead.
            if (IsReopeningSlotAfterWorkerRemovedAllowed && reopenSlot)
            {
                // workers from this movingTruck cannot be directly extracted, thus we cannot allow to increase slot count
                var movingTruck = GetWorkforceProvider() as PCMovingBuildingInstance;
                if(movingTruck is null)
                {
                    if (!assignedSlots.OpenSlot())
                    {
                        assignedSlots.NotifyOpenedSlotsCountChanged();
                    }
                }

            }

            RefreshNoWorkerState();

        }
        /// <summary>
        /// Removes every assigned citizen whose tribe is missing from allowedTribes, scanning each
        /// group from the end, then raises one change event.
        /// </summary>
        public void RemoveNotAllowedWorkers(List<PCCitizenTribe> allowedTribes)
        {
            foreach (var slots in _WorkforceSkillsSlots)
            {
                for (int i = slots.AssignedCitizens.Count - 1; i >= 0; i--)
                {
                    var citizen = slots.AssignedCitizens[i];
                    if (!allowedTribes.Contains(citizen.Tribe))
                    {
                        RemoveWorker(citizen, false, slots);
                    }
                }
            }

            EventWorkforceValueChanged?.Invoke(this);
        }
        /// <summary>
        /// Moves each worker to the target's group with the same skill (null matches null for
        /// unskilled). If the target has no such group, or TryToAddWorker fails because it is full,
        /// the worker stays unassigned.
        /// </summary>
        public void TransferWorkforce(PCCitizenWorkforce target)
        {
            var currentSkillSlots = WorkforceSkillsSlots;
            foreach (var skillSlots in currentSkillSlots)
            {
                var targetSlots = target.WorkforceSkillsSlots.FirstOrDefault(s => s.Skill == skillSlots.Skill);

                for (int i = skillSlots.AssignedCitizens.Count - 1; i >= 0; i--)
                {
                    var worker = skillSlots.AssignedCitizens[i];
                    // Events fire per worker, but reopening is off and interruption is deferred to
                    // the check below.
                    RemoveWorker(worker, true, null, false, false);
                    if (targetSlots)
                    {
                        target.TryToAddWorker(worker, targetSlots);
                    }

                    var currentSlots = worker.NeedManager.CurrentExecutionCommand?.RelatedUsageSlots;
                    var thisSl = GetUsageSlots();
                    if (currentSlots == thisSl)
                    {
                        worker.NeedManager.CurrentExecutionCommand?.Interrupt();
                    }
                }
            }
        }

        /// <summary>
        /// Removes workers until active users fit the new capacity. For example, with 4 active and
        /// 2 slots, two are removed.
        /// </summary>
        private void OnWorkforceProviderChanged()
        {
            while (GetWorkingWorkforceCount() > 0 && GetWorkingWorkforceCount() > GetWorkforceSlots())
            {
                int workingCount = GetWorkingWorkforceCount();
                RemoveWorker();
                // If a removal did not lower the active count (the removed citizen was not an
                // active user), the loop stops instead of spinning.
                if (workingCount == GetWorkingWorkforceCount())
                {
                    Debug.LogError("We shouldn't be here!");
                    return;
                }
            }
        }

        /// <summary>
        /// Does nothing unless the provider is a building whose active function has a resource
        /// production module with potential products. Otherwise it raises the daily-production
        /// event on each resource that could be produced.
        /// </summary>
        public void RaiseEventResourceDailyProductionChanged()
        {
            var provider = GetWorkforceProvider() as PCBuildingInstance;
            if (provider?.ActiveFunction is not IPCBuildingFunctionModuleResourceProductionProvider withResProModule)
            {
                return;
            }

            var potentialProducts = withResProModule.GetResourceProductionModule().GetPotentialProducts;
            if (!potentialProducts)
            {
                return;
            }

            foreach (var res in potentialProducts.ValueByResource.Keys)
            {
                res.InvokeEventNonSerializedDailyProductionChanged();
            }
        }

        public int GetCalculatedProductionPoints()
        {
            return GetProductionPoints(false);
        }
        /// <summary>
        /// getIncoming selects the cache that also counts workers still on their way. A null cache
        /// is computed on demand.
        /// </summary>
        public int GetProductionPoints(bool getIncoming = false)
        {
            if (getIncoming)
            {
                if (!ProductionPointsWithIncomingWorkersCached.HasValue)
                {
                    CalculateProductionPoints();
                }
                return ProductionPointsWithIncomingWorkersCached.Value;
            }

            if (!ProductionPointsCached.HasValue)
            {
                CalculateProductionPoints();
            }
            return ProductionPointsCached.Value;
        }

        public void CalculateProductionPoints()
        {
            // Both caches are reset and rebuilt as the sum over all groups.
            ProductionPointsWithIncomingWorkersCached = 0;
            ProductionPointsCached = 0;

            int workforceSkillsSlotsCount = _WorkforceSkillsSlots.Count;
            for (int i = 0; i < workforceSkillsSlotsCount; i++)
            {
                PCCitizenWorkforceSkillSlots skillSlots = _WorkforceSkillsSlots[i];
                this.ProductionPointsCached += skillSlots.CalculateProductionPoints(false);
                this.ProductionPointsWithIncomingWorkersCached += skillSlots.CalculateProductionPoints(true);
            }
        }
        /// <summary>
        /// Returns 0 when the workforce has no unskilled group.
        /// </summary>
        public int CalculateUnskilledWorkersProductionPoints(bool calculateIncoming = false)
        {
            int productionPoints = 0;

            var unskilledSlots = _WorkforceSkillsSlots.FirstOrDefault(ss => ss.Skill == null);
            if (unskilledSlots != null)
            {
                productionPoints = unskilledSlots.CalculateProductionPoints(calculateIncoming);
            }

            return productionPoints;
        }
        public int CalculateSkilledWorkersProductionPoints(bool calculateIncoming = false)
        {
            int productionPoints = 0;

            foreach (var skillSlots in _WorkforceSkillsSlots.Where(ss => ss.Skill != null).ToList())
            {
                if (skillSlots != null)
                {
                    productionPoints += skillSlots.CalculateProductionPoints(calculateIncoming);
                }
            }

            return productionPoints;
        }
        /// <summary>
        /// Returns the base per-citizen productivity if an unskilled group exists, and 0 otherwise.
        /// </summary>
        public int GetSingleUnskilledWorkerProductionPoints()
        {
            int productionPoints = 0;

            var unskilledSlots = _WorkforceSkillsSlots.FirstOrDefault(ss => ss.Skill == null);
            if (unskilledSlots)
            {
                productionPoints = Defaults.ProductivityPerCitizen;
            }

            return productionPoints;
        }
        /// <summary>
        /// Returns base productivity plus the skill's bonus at that level. For example, base 10
        /// with bonuses [0, 5, 10] at level 2 gives 20. An unknown group or an out-of-range level
        /// gives 0.
        /// </summary>
        public int GetSingleSkilledWorkerProductionPoints(PCCitizenSkill skill, int skillLevel)
        {
            int productionPoints = 0;

            var skillSlots = _WorkforceSkillsSlots.FirstOrDefault(ss => ss.Skill == skill);
            if (skillSlots && skillLevel >= 0 && skillLevel < skill.Asset.Data.ProductivitySkilBonus.Length)
            {
                productionPoints = Defaults.ProductivityPerCitizen + skill.Asset.Data.ProductivitySkilBonus[skillLevel];
            }

            return productionPoints;
        }
        /// <summary>
        /// Same lookup as above but returns only the level bonus, without the base.
        /// </summary>
        public int GetSingleSkilledWorkerProductionPointsBonus(PCCitizenSkill skill, int skillLevel)
        {
            int productionPoints = 0;

            var skillSlots = _WorkforceSkillsSlots.FirstOrDefault(ss => ss.Skill == skill);
            if (skillSlots && skillLevel >= 0 && skillLevel < skill.Asset.Data.ProductivitySkilBonus.Length)
            {
                productionPoints = skill.Asset.Data.ProductivitySkilBonus[skillLevel];
            }

            return productionPoints;
        }

        /// <summary>
        /// skillSlots is set to the matching group even when the citizen is not in it.
        /// </summary>
        public bool IsAssignedToSkillSlots(PCCitizen citizen, PCCitizenSkill skill, out PCCitizenWorkforceSkillSlots skillSlots)
        {
            skillSlots = _WorkforceSkillsSlots.FirstOrDefault(s => s.Skill == skill);
            return skillSlots != null && skillSlots.ContainsCitizen(citizen);
        }
        public PCCitizenWorkforceSkillSlots GetSkillSlotsAssigment(PCCitizen citizen)
        {
            foreach (var skillSlots in _WorkforceSkillsSlots)
            {
                if (skillSlots.ContainsCitizen(citizen))
                {
                    return skillSlots;
                }
            }

            return null;
        }

        /// <summary>
        /// Current points as a percentage of full staffing at base productivity. For example, 20
        /// points with 3 slots at 10 each gives 100×20/30 = 66.7, rounded to 67. Zero slots give 0.
        /// </summary>
        public int GetProductivity()
        {
            return Mathf.RoundToInt(GetWorkforceSlots() > 0 ? (float)(100f * GetCalculatedProductionPoints()) / (float)(Defaults.ProductivityPerCitizen * GetWorkforceSlots()) : 0f);
        }

        /// <summary>
        /// Moves the hooks to the newly active function, removing before adding so a handler is
        /// never attached twice. Then it recounts unskilled slots for the new traits modifier.
        /// </summary>
        private void OnFunctionActivated()
        {
            ClearCurrentFunction();

            if (WorkforceProvider is not PCBuildingInstance building)
            {
                return;
            }

            this.CurrentFunction = building.ActiveFunction;
            if (CanChangeUnskilledWorkSlotsCount(this.CurrentFunction))
            {
                CurrentFunction.EventDeactivated -= OnFunctionDeactivated;
                CurrentFunction.EventDeactivated += OnFunctionDeactivated;

                var trait = CurrentFunction.Function.RelatedBuildingMode.ModeTraitsManager;
                if (trait)
                {
                    trait.EventUnskilledWorkSlotsModifierChanged -= RecountUnskilledWorkSlots;
                    trait.EventUnskilledWorkSlotsModifierChanged += RecountUnskilledWorkSlots;
                }

                RecountUnskilledWorkSlots();
            }
        }

        /// <summary>
        /// Without a function the traits modifier counts as 0, so the recount falls back to the
        /// default unskilled count.
        /// </summary>
        private void OnFunctionDeactivated()
        {
            ClearCurrentFunction();

            RecountUnskilledWorkSlots();
        }

        /// <summary>
        /// Detaches the deactivation and traits-modifier handlers before forgetting the function,
        /// so an old function cannot trigger recounts.
        /// </summary>
        private void ClearCurrentFunction()
        {
            if (!CurrentFunction)
                return;

            CurrentFunction.EventDeactivated -= OnFunctionDeactivated;

            var trait = CurrentFunction.Function.RelatedBuildingMode.ModeTraitsManager;
            if (trait)
            {
                trait.EventUnskilledWorkSlotsModifierChanged -= RecountUnskilledWorkSlots;
            }

            CurrentFunction = null;
        }

        /// <summary>
        /// False for null and for scavenge or scavenger-camp functions, whose unskilled slot counts
        /// are never recounted.
        /// </summary>
        private bool CanChangeUnskilledWorkSlotsCount(PCBuildingFunctionAbstract function)
        {
            return function && function is not PCBuildingFunctionScavenge && function is not PCBuildingFunctionScavengerCamp;
        }

        public int GetIncomingWorkforceCount()
        {
            return UsageSlots.IncomingUsers.Count;
        }
        /// <summary>
        /// Counts active usage-slot users, which can differ from GetTotalWorkforceCount, since that
        /// counts every assigned citizen.
        /// </summary>
        public int GetWorkingWorkforceCount()
        {
            return UsageSlots.ActiveUsers.Count;
        }
        public int GetTotalWorkforceCount()
        {
            return WorkingCitizens.Count;
        }
        /// <summary>
        /// Capacity minus all assigned citizens, including those not yet active.
        /// </summary>
        public int GetFreeSlotsCount()
        {
            return GetWorkforceSlots() - GetTotalWorkforceCount();
        }
        public int GetEffectiveUnlockedSlots()
        {
            return 0;
        }
        /// <summary>
        /// Only a main workplace with capacity accepts manual assignment.
        /// </summary>
        public bool CanAssignWorkforceManually()
        {
            return IsMainCitizenWorkplaceAssigment && GetWorkforceSlots() > 0;
        }
        public IWorkforceProvider GetWorkforceProvider()
        {
            return WorkforceProvider;
        }
        public PCStructureContentUsageSlots GetUsageSlots()
        {
            return UsageSlots;
        }
        public int GetWorkforceSlots()
        {
            return WorkforceSlots;
        }

        #region IDisposable

        /// <summary>
        /// Disposes only when the game controller permits and disposal has not already happened.
        /// </summary>
        public override void OnDestroy()
        {
            if (PCGameController.CanExecuteOnDestroyMethod(this) && !WasDisposed) Dispose();
            base.OnDestroy();
        }

        public void Dispose()
        {
            OnDisposed();
        }

        /// <summary>
        /// Runs once thanks to WasDisposed. It unhooks building and function events, releases all
        /// workers, ends any shift, then leaves the schedule.
        /// </summary>
        public void OnDisposed()
        {
            if (WasDisposed)
            {
                return;
            }

            WasDisposed = true;
            ClearCurrentFunction();
            if (WorkforceProvider is PCBuildingInstance building)
            {
                building.EventFunctionActivated -= OnFunctionActivated;
                
                building.EventUnpaused -= RefreshNoWorkerState;
                building.EventPaused -= RemoveNoWorkforceState;
            }
            ClearWorkers();
            FinishEmergencyShift();
            ScheduleManager.EventPreChangingPhase -= OnPrePhaseChanged;
        }

        /// <summary>
        /// Skipped for non-building providers, disposed buildings and stopped work. StopWork relies
        /// on the last case so that clearing workers does not re-add the state.
        /// </summary>
        private void RefreshNoWorkerState()
        {
            if (WorkforceProvider is not PCBuildingInstance workforceBuilding || workforceBuilding.WasDisposed() || IsWorkStopped)
            {
                return;
            }

            IEnumerable<PCCitizenWorkforce> workforces = null;
            // NoWorkforce can only be raised for a main workplace whose structure exists, is not
            // marked as an empty deposit, and whose building has no resource deposit.
            if (IsMainCitizenWorkplaceAssigment && WorkforceProvider.LogisticPoint.StructureInstance && 
                !WorkforceProvider.LogisticPoint.StructureInstance.StatesManager
                .ContainsState(PCStructureStateData.StructureState.EmptyDeposit) &&
                !workforceBuilding.Building.ResourceDeposit)
            {
                workforces = workforceBuilding.GetWorkforces()
                    .Where(w => w.WorkforceSlots > 0)
                    .ToList();
                int zeroWorkforcesCount = workforces.Count();

                // True when at least one of the building's workforces has capacity and none of
                // them has an assigned citizen.
                bool allWorkersOut = zeroWorkforcesCount >= 1 && !workforces.Any(w => w.WorkingCitizens.Count > 0);
                // Covers a building whose listed workforces have no capacity while this one does
                // and is empty. This can only happen if this workforce is not among those listed.
                bool firstWorkforceOut = zeroWorkforcesCount == 0 && WorkforceSlots > 0 &&
                                         WorkingCitizens.Count == 0;
                bool shouldRaiseState = allWorkersOut || firstWorkforceOut;

                if (shouldRaiseState)
                {
                    WorkforceProvider.LogisticPoint.StructureInstance.StatesManager.AddState(
                        PCStructureStateData.StructureState.NoWorkforce);
                    return;
                }
            }

            // Every case that does not raise the state clears it.
            WorkforceProvider.LogisticPoint.StructureInstance.StatesManager.RemoveState(PCStructureStateData.StructureState.NoWorkforce);
            return;
        }

        /// <summary>
        /// Does nothing when no shift is active. Otherwise it cancels the pending timer and
        /// notifies listeners.
        /// </summary>
        private void FinishEmergencyShift()
        {
            if (!IsEmergencyShiftActive)
            {
                return;
            }

            if (EmergencyShifTimeOut != null)
            {
                EmergencyShifTimeOut.Unregister(OnEmergencyShiftTimeout, true);
                EmergencyShifTimeOut = null;
            }

            IsEmergencyShiftActive = false;
            EventEmergencyShiftFinished?.Invoke(this);
        }
        #endregion

        #region Debug

        /// <summary>
        /// Writes PreferredTribe through the out argument, so the tribe-changed event is not
        /// raised.
        /// </summary>
        private void DEBUG_SetPreferredTribeFromAsset(PCCitizenTribeAsset tribeAsset)
        {
            CitizenManager.TryGetTribeById(tribeAsset.Data.ID, out PreferredTribe);
        }

        /// <summary>
        /// Null entries in the loaded citizen list are removed and logged, so later loops never
        /// meet a null citizen.
        /// </summary>
        protected override void HandleDeserialization(StreamingContext context)
        {
            base.HandleDeserialization(context);

            lock (WorkingCitizens)
            {
                if (WorkingCitizens.RemoveAll(c => c == null) > 0)
                {
                    lock (Debug.unityLogger)
                    {
                        Debug.LogError(GameObjectName + " HandleDeserialization - WorkingCitizens has nulls");
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Sets IsWorkStopped before ClearWorkers so that the removals do not re-add NoWorkforce
        /// after it was cleared above.
        /// </summary>
        public void StopWork()
        {            
            if(WorkforceProvider.LogisticPoint.StructureInstance.StatesManager.ContainsState(PCStructureStateData.StructureState.NoWorkforce))
                WorkforceProvider.LogisticPoint.StructureInstance.StatesManager.RemoveState(PCStructureStateData.StructureState.NoWorkforce);

            IsWorkStopped = true;

            ClearWorkers();
            RaiseEventResourceDailyProductionChanged();
            EventNonSerializedStopProductionChanged?.Invoke();
        }

        /// <summary>
        /// Clears the stop flag first so that RefreshNoWorkerState can re-add NoWorkforce if the
        /// building is still unstaffed.
        /// </summary>
        public void StartWork()
        {
            IsWorkStopped = false;

            RefreshNoWorkerState();
            
            EventWorkforceValueChanged?.Invoke(this);
            RaiseEventResourceDailyProductionChanged();
            EventNonSerializedStopProductionChanged?.Invoke();
        }
    }
}
