/*
 * Tracks one accepted quest at runtime. Initialize copies condition instances and context bindings
 * (tribes, leaders, clusters, non-leader actors) from a PCQuest, and AcceptQuest then registers
 * the instance with the time manager so OnTick runs. Every few ticks the success and failure
 * conditions are evaluated, and the quest is ended as failed or succeeded. Ending unregisters from
 * ticking, records the state, notifies the PCQuest, then sends telemetry, raises a core event and
 * closes every condition instance. Condition checks run on a pooled context that is copied from
 * and back into this instance, so bindings chosen during a check persist in the dictionaries
 * exposed through the context interfaces.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;
using PC.Actors;
using PC.Citizens;
using PC.Conditions;
using PC.GameEvents;
using Zenject;
using Newtonsoft.Json;
using PC.Utils;

namespace PC.Quests {
    /// <summary>
    /// Implements the condition context interfaces so the condition manager can read and overwrite
    /// this quest's bindings through the Get/Set methods below.
    /// </summary>
    public class PCQuestInstance : VMSerializableScriptableObject, ITimeClient, IConditionQuestContext, IConditionContext, IConditionTribeContext, IConditionLeaderContext, IConditionActorContext, IConditionClusterContext {
        [SerializeField]
        private List<PCQuestConditionInstance> _SuccessConditions              = new List<PCQuestConditionInstance>();
        [SerializeField]
        private List<PCQuestConditionInstance> _FailureConditions              = new List<PCQuestConditionInstance>();
        [SerializeField]
        private Dictionary<int, PCCitizenTribe> ContextTribes                  = new Dictionary<int, PCCitizenTribe>();
        [SerializeField]
        private Dictionary<int, PCCitizenLeader> ContextLeaders                = new Dictionary<int, PCCitizenLeader>();
        [SerializeField]
        private Dictionary<int, PCCluster> ContextClusters                     = new Dictionary<int, PCCluster>();
        [SerializeField]
        internal Dictionary<int, PCActorInstance> ContextNonLeadersActors      = new Dictionary<int, PCActorInstance>();
        public enum EQuestInstanceState {
            Running,
            Succeed,
            Failed,
        }

        [field: SerializeField]
        public PCQuest Quest { get; private set; }
        [field: SerializeField]
        public EQuestInstanceState State { get; private set; }
        public IReadOnlyList<PCQuestConditionInstance> SuccessConditions => _SuccessConditions;
        public IReadOnlyList<PCQuestConditionInstance> FailureConditions => _FailureConditions;
        [field: SerializeField]
        public List<PCGameEventsLogEntry> EffectLogs { get; private set; } = new List<PCGameEventsLogEntry>();
        [field: SerializeField]
        public int TimePassed { get; private set; }
        [SerializeField]
        private bool _ShowOnQuestToolbar;
        public bool ShowOnQuestToolbar { get => _ShowOnQuestToolbar; set => _ShowOnQuestToolbar = value; }
        public bool IsSelectedInQuestWindow;

        /// <summary>
        /// Raised only when a periodic check ends without either failing or succeeding the quest.
        /// </summary>
        public event Action<PCQuestInstance> EventNonSerializedCheckPerformed;
        
        //=============== DEPENDENCY INJECTION ===============
        [Inject] protected PCGameEventsManager RuntimeEventManager;
        [Inject] private PCQuestManager QuestManager;
        [Inject] private ITimeManager TimeManager;
        [Inject] private PCConditionManager ConditionManager;
        [Inject] private PCDefaults Defaults;
        [Inject] private PCTelemetryManager TelemetryManager;
        [Inject(Id = "CoreEventQuestSucceeded")] private VMEventVoid CoreEventQuestSucceeded;
        [Inject(Id = "CoreEventQuestFailed")] private VMEventVoid CoreEventQuestFailed;


        /// <summary>
        /// Must run once, before AcceptQuest: Dictionary.Add throws on a key already present, so a
        /// second call with the same quest's context entries would throw.
        /// </summary>
        internal void Initialize(PCQuest quest) {
            Quest = quest;

            for (int idx = 0; idx < Quest.Asset.SuccessConditionDescriptions.Count; idx++) {
                var conditionDescription = Quest.Asset.SuccessConditionDescriptions[idx];
                var questCondition = GenericFactory.Create<PCQuestConditionInstance>(this, nameof(SuccessConditions));
                questCondition.Initialize(this, true, conditionDescription.Id, conditionDescription);
                _SuccessConditions.Add(questCondition);
            }
            for (int idx = 0; idx < Quest.Asset.FailtureConditionDescriptions.Count; idx++) {
                var conditionDescription = Quest.Asset.FailtureConditionDescriptions[idx];
                var questCondition = GenericFactory.Create<PCQuestConditionInstance>(this, nameof(FailureConditions));
                questCondition.Initialize(this, false, conditionDescription.Id, conditionDescription);
                _FailureConditions.Add(questCondition);
            }

            foreach (var t in Quest.ContextTribes) {
                ContextTribes.Add(t.Key, t.Value);
            }
            foreach (var t in Quest.ContextLeaders) {
                ContextLeaders.Add(t.Key, t.Value);
            }
            foreach (var t in Quest.ContextNonLeadersActors) {
                ContextNonLeadersActors.Add(t.Key, t.Value);
            }
            foreach (var t in Quest.ContextClusters) {
                ContextClusters.Add(t.Key, t.Value);
            }
        }

        /// <summary>
        /// Telemetry sent here reports Result as Running.
        /// </summary>
        internal void AcceptQuest() {
            State = EQuestInstanceState.Running;
            TimeManager.RegisterClient(this);
            CallQuestEventInTelemetry();
        }

        /// <summary>
        /// State is set before FinishCloseQuest because that method reads it to choose which core
        /// event to raise.
        /// </summary>
        public void FailQuest() {
            TimeManager.UnregisterClient(this);
            State = EQuestInstanceState.Failed;
            Quest.QuestFailed();
            FinishCloseQuest();
        }

        public void SucceedQuest() {
            TimeManager.UnregisterClient(this);
            State = EQuestInstanceState.Succeed;
            Quest.QuestSucceeded();
            FinishCloseQuest();
        }

        private void FinishCloseQuest() {
            // ToList takes a snapshot, so later changes to the events manager's log list do not
            // alter this quest's record.
            EffectLogs = RuntimeEventManager.GetState().LastChoiceEffectLogs.ToList();
            CallQuestEventInTelemetry();
            if (State == EQuestInstanceState.Failed) {
                CoreEventQuestFailed.Invoke();
            }
            else {
                CoreEventQuestSucceeded.Invoke();
            }
            ShowOnQuestToolbar = false;
            // Restarts the quest manager's count of ticks since any quest ended.
            QuestManager.GetState().TicksSinceLastQuestEnded = 0;
            foreach (var successCondition in _SuccessConditions) {
                successCondition.Close();
            }
            foreach (var failureCondition in _FailureConditions) {
                failureCondition.Close();
            }
        }

        /// <summary>
        /// Example with QuestConditionsCheckTicks 5 and TimeLimit 100: ticks 5, 10, … evaluate
        /// conditions. On every other tick, or when a check ends nothing, the time limit is tested,
        /// and the quest fails at TimePassed 100. While quests are blocked, time still advances, so
        /// a quest past its limit fails on the first unblocked tick because of the &gt;= test.
        /// </summary>
        public void OnTick(int tickFrequency) {
            TimePassed++;
            if (QuestManager.GetState().QuestsBlocked)
                return;
            // Short-circuit means TrySucceedOrFail runs only on multiples of the check interval;
            // if it ends the quest, the time-limit branch is skipped.
            if (TimePassed % Defaults.Data.QuestConditionsCheckTicks != 0 || !TrySucceedOrFail()) {
                if (Quest.IsTimed() && TimePassed >= Quest.TimeLimit) {
                    FailQuest();
                    return;
                }
                // Guards against overflow: the counter wraps to 0, and a timed quest is failed at
                // that point.
                if (TimePassed == int.MaxValue) {
                    TimePassed = 0;
                    if (Quest.IsTimed()) {
                        FailQuest();
                    }
                }
            }
        }

        /// <summary>
        /// Only quests whose asset sets PlayerFinalization can be returned by the player.
        /// Evaluating success here also updates the context bindings as a side effect.
        /// </summary>
        public bool CanManuallyReturnQuest => Quest.Asset.Data.PlayerFinalization && CheckSuccessConditions();

        public void ReturnQuestManually() {
            if (CanManuallyReturnQuest)
                SucceedQuest();
        }

        /// <summary>
        /// Failure takes precedence over success. Success is applied automatically only when the
        /// player is not required to finalize. Returns true only if the quest was ended.
        /// </summary>
        private bool TrySucceedOrFail() {
            if (CheckFailureConditions())
                FailQuest();
            else if (CheckSuccessConditions() && !Quest.Asset.Data.PlayerFinalization)
                SucceedQuest();
            else {
                EventNonSerializedCheckPerformed?.Invoke(this);
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Runs both checks purely for their side effect of binding context slots; the results are
        /// discarded.
        /// </summary>
        public void SetSuccessAndFailureConditionsContexts() {
            CheckSuccessConditions();
            CheckFailureConditions();
        }

        public bool CheckSuccessConditions() {
            var conditions = Quest.Asset.SuccessConditionDescriptions;
            // A null or empty description list yields false, so a quest with no success conditions
            // never succeeds.
            return !conditions.IsNullOrEmpty() && CheckConditionWithPresetContext(conditions, Quest.Asset.Data.SuccessDependencies);
        }
        public bool CheckFailureConditions() {
            var conditions = Quest.Asset.FailtureConditionDescriptions;
            // && binds tighter than ||, so the promise-quest test runs first, and the description
            // check applies only when that test is false.
            return IsPromiseQuestFailed() || !conditions.IsNullOrEmpty() && CheckConditionWithPresetContext(conditions, Quest.Asset.Data.FailureDependencies);
        }

        /// <summary>
        /// The pooled context is filled from this instance (true flag), checked by the condition
        /// manager, and then copied back (false flag). The bindings the manager picks therefore
        /// land in the dictionaries. The context is returned to the pool on every call.
        /// </summary>
        private bool CheckConditionWithPresetContext(IReadOnlyCollection<PCConditionDescription> conditions, string dependencies) {
            var pooledContext = PoolingManager.Create<PCConditionDefaultContext>(this);
            EConditionContext.CopyContextFrom(pooledContext, this, true);
            var passes = ConditionManager.CheckConditionsAndSetContextAndActor(conditions, dependencies, this, out var _, pooledContext);
            if (pooledContext != null) {
                EConditionContext.CopyContextFrom(this, pooledContext, false);
            }
            PoolingManager.ReturnToPool(pooledContext);
            return passes;
        }

        /// <summary>
        /// A promise quest fails once its requesting leader is no longer a tribe leader, or that
        /// leader's tribe is no longer active.
        /// </summary>
        private bool IsPromiseQuestFailed() => Quest.IsPromiseQuest && (HasRequestingLeaderChanged() || IsRequestingLeadersTribeNoLongerInCity());
        private bool HasRequestingLeaderChanged() => !Quest.RequestingLeader.IsTribeLeader;
        private bool IsRequestingLeadersTribeNoLongerInCity() => !Quest.RequestingLeader.Tribe.IsActive();
        #region IConditionQuestContext

        /// <summary>
        /// Each key getter returns a new list, so callers may change it without affecting the
        /// dictionary.
        /// </summary>
        public List<int> GetTribeKeys() => ContextTribes.Keys.ToList();
        public PCCitizenTribe GetTribe(int id) => ContextTribes.Get(id);
        /// <summary>
        /// The indexer adds a missing slot or replaces an existing one.
        /// </summary>
        public void SetTribe(int id, PCCitizenTribe tribe) => ContextTribes[id] = tribe;

        public List<int> GetLeaderKeys() => ContextLeaders.Keys.ToList();
        public PCCitizenLeader GetLeader(int id) => ContextLeaders.Get(id);
        public void SetLeader(int id, PCCitizenLeader leader) => ContextLeaders[id] = leader;

        public List<int> GetClusterKeys() => ContextClusters.Keys.ToList();
        public PCCluster GetCluster(int id) => ContextClusters.Get(id);
        public void SetCluster(int id, PCCluster cluster) => ContextClusters[id] = cluster;

        public List<int> GetActorKeys() => ContextNonLeadersActors.Keys.ToList();
        public PCActorInstance GetActor(int id) => ContextNonLeadersActors.Get(id);
        public void SetActor(int id, PCActorInstance actor) => ContextNonLeadersActors[id] = actor;

        public bool IsAnyActorAssigned() => !ContextNonLeadersActors.IsNullOrEmpty();

        /// <summary>
        /// Skipped entirely until the telemetry host is initialized. Promise quests are reported as
        /// Side and all others as Main.
        /// </summary>
        public void CallQuestEventInTelemetry() {
            if (!TelemetryManager.HostIsInitialized)
                return;
            var serializedQuest = new {
                Day = TelemetryManager.Telemetry_Daytime,
                Side = Quest.IsPromiseQuest ? "Side" : "Main",
                Timed = Quest.IsTimed(),
                DaysLeft = DaysLeft(),
                ID = Quest.GetId(),
                Quest.Name,
                Occurances = Quest.OccurrencesCount,
                Result = State.ToString(),
                Tick = TimeManager.CurrentTick
            };
            TelemetryManager.TrySetEvent("quest", serializedQuest);
        }

        /// <summary>
        /// Returns -1 for untimed quests. Example: TimeLimit 300, TimePassed 75 and
        /// BaseTicksPerCycle 100 give 225 / 100 = 2.25, which rounds away from zero to 2.3. A quest
        /// past its limit yields a negative value.
        /// </summary>
        private decimal DaysLeft() {
            if (!Quest.IsTimed())
                return -1;
            var timeLeft = Quest.TimeLimit - TimePassed;
            return decimal.Round((decimal) timeLeft / Defaults.Data.BaseTicksPerCycle, 1, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Empties every binding, so later condition checks start with no preset context.
        /// </summary>
        public void ClearConditionContext() {
            ContextLeaders.Clear();
            ContextTribes.Clear();
            ContextClusters.Clear();
            ContextNonLeadersActors.Clear();
        }

        /// <summary>
        /// Returns whichever actor the dictionary enumerates first, or null when none are bound.
        /// </summary>
        public PCActorInstance GetAssignActor() {
            if (!ContextNonLeadersActors.IsNullOrEmpty()) {
                return ContextNonLeadersActors.Values.First();
            }
            return null;
        }
        #endregion

        /// <summary>
        /// The condition context id is the quest's id.
        /// </summary>
        public string GetContextId() => Quest.GetId();
        public PCQuest GetQuest() => Quest;
        public IReadOnlyCollection<PCConditionDescription> QuestConditionDescriptions => Quest.QuestConditionDescriptions;
        public string QuestConditionDependencies => Quest.QuestConditionDependencies;
    }

    /// <summary>
    /// Plain holder pairing a quest with a leader; it is marked to be ignored by JSON
    /// serialization.
    /// </summary>
    [JsonIgnoreSerialization, Serializable]
    public class PromiseQuestData {
        public PCQuest Quest;
        public PCCitizenLeader Leader;
        public PromiseQuestData(PCQuest quest, PCCitizenLeader leader) {
            Quest = quest;
            Leader = leader;
        }
    }
}
