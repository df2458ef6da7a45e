/*
 * Holds one quest's runtime record: its lifecycle state, the tribes, leaders, clusters and actors
 * bound to it by condition checks, and a cache of condition solvers. CanStartQuest requires the
 * Available state, runs the start conditions through the condition manager (which refills the
 * context dictionaries) and rejects a quest that is already active. StartQuest then moves the
 * quest to Shown and forces its starting event. AcceptQuest creates and registers a
 * PCQuestInstance. QuestSucceeded and QuestFailed record the outcome and activate the outcome
 * event, or call FinishQuest when that event is missing. FinishQuest returns the quest to
 * Inactive, and SetWhenRepeat plus RepeatAsActiveIfTime bring a repeatable quest back to
 * Available.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PC.Actors;
using PC.Citizens;
using PC.Conditions;
using PC.Effects;
using PC.Extensions;
using PC.GameEvents;
using PC.Laws;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Quests
{
    /// <summary>
    /// Implements the condition context interfaces so the condition manager can read and bind
    /// tribes, leaders, clusters and actors on this object through integer slot keys.
    /// </summary>
    public class PCQuest : VMAssetInstance<PCQuestAsset, PCDataQuestsTuple, PCQuest>, 
        IConditionTribeContext, IConditionContext, IConditionLeaderContext, IConditionQuestContext, IConditionActorContext, IConditionClusterContext, IConditionFullContext, ICanHashSolverContext
    {
        public enum EQuestState
        {
            Inactive,
            Available,
            Active,
            Shown
        }
        
        [field:SerializeField]
        public EQuestState State { get; private set; }

        public IReadOnlyCollection<PCConditionDescription> StartingConditions => Asset.StartingConditionDescriptions;


        /// <summary>
        /// Absolute tick set by SetWhenRepeat; RepeatAsActiveIfTime makes the quest Available once
        /// TimeManager.CurrentTick reaches it.
        /// </summary>
        [SerializeField] private int TickWhenReturnAsAvailable;
        
        /// <summary>
        /// Incremented once by each StartQuest call that finds its starting event.
        /// </summary>
        [field: SerializeField]
        public int OccurrencesCount { get; private set; }

        /// <summary>
        /// The four context dictionaries map a condition slot number to the object bound to it;
        /// GetConditionDescriptionText reads tribe slot 1, and SetRequestingLeader fills actor slot
        /// 1. CheckStartConditions empties and refills them.
        /// </summary>
        [SerializeField]
        internal Dictionary<int, PCCitizenTribe> ContextTribes = new Dictionary<int, PCCitizenTribe>();
        [SerializeField]
        internal Dictionary<int, PCCluster> ContextClusters = new Dictionary<int, PCCluster>();
        [SerializeField]
        internal Dictionary<int, PCCitizenLeader> ContextLeaders = new Dictionary<int, PCCitizenLeader>();
        [SerializeField]
        internal Dictionary<int, PCActorInstance> ContextNonLeadersActors = new Dictionary<int, PCActorInstance>();

        [Inject] private PCTimeManager TimeManager;
        [Inject] private PCQuestManager QuestManager;
        [Inject] private PCGameEventsManager GameEventsManager;
        [Inject] private PCConditionManager ConditionManager;

        
        /// <summary>
        /// Set by AcceptQuest and cleared by FinishQuest; QuestFailed and QuestSucceeded add it to
        /// the manager's outcome lists before the quest finishes.
        /// </summary>
        [SerializeField] private PCQuestInstance ActiveQuestInstance;
        
        /// <summary>
        /// Description of this quest's global context.
        /// </summary>
        [field:SerializeField]
        public PCConditionDefaultContext _FullContext { get; private set; }

        /// <summary>
        /// Every initialized quest starts out Available. A starting event id that has no matching
        /// event is only logged, and the quest stays Available.
        /// </summary>
        public override void Initialize(PCQuestAsset asset)
        {
            base.Initialize(asset);
            State = EQuestState.Available;

            _FullContext = PoolingManager.Create<PCConditionDefaultContext>(this);

            if (Asset.Data.StartingEvent.IsNullOrEmpty())
            {
                return;
            }
            
            var startingEvent = GetStartingEvent();
            if (startingEvent == null)
            {
                Debug.LogError($"Starting Event [{Asset.Data.StartingEvent}] in Quest [{Asset.Data.ID}] is not defined");
                return;
            }
        }

        public PCGameEventInstance GetStartingEvent() => GameEventsManager.GetState().GetEventByID(Asset.Data.StartingEvent);

        /// <summary>
        /// True only when the starting event exists and its hub asset names a StartChapter.
        /// </summary>
        public bool IsStartNewChapter()
        {
            var startingEvent = GetStartingEvent();
            if (startingEvent == null)
            {
                return false;
            }

            return startingEvent.HubAsset.Data.StartChapter.IsNullOrEmpty() == false;
        }

        /// <summary>
        /// A Timed value of -1 means untimed; any other value, including 0, counts as timed and is
        /// returned unchanged by TimeLimit.
        /// </summary>
        public bool IsTimed() => Asset.Data.Timed != -1;

        public int TimeLimit => Asset.Data.Timed;
        
        public string Name => Asset.Data.Name;
        
        public string ActorID => Asset.Data.ActorID;
        
        public bool IsPromiseQuest => Asset.Data.IsPromiseQuest;


        [field: SerializeField]
        public PCCitizenLeader RequestingLeader { get; private set; }
        
        [field: SerializeField]
        public PCLaw RequestedLaw { get; private set; }

        /// <summary>
        /// Only starts from the Available state; a quest already in Shown has to pass
        /// CanStartAlreadyShownQuest instead.
        /// </summary>
        public bool TryStartQuest()
        {
            if (!CanStartQuest(out _))
                return false;

            StartQuest();
            return true;
        }

        /// <summary>
        /// A Law promise is a promise quest that has a requested law, and a Need promise is one
        /// that has none. Any other PromiseQuestType matches every promise quest.
        /// </summary>
        public bool IsPromiseQuestOfType(PromiseQuestType promiseQuestType)
        {
            if (!IsPromiseQuest) return false;

            if (promiseQuestType == PromiseQuestType.Law && RequestedLaw == null) return false;
            if (promiseQuestType == PromiseQuestType.Need && RequestedLaw != null) return false;
            return true;
        }
        
        /// <summary>
        /// Uses the condition's own log when it has no translation key. Otherwise the key is
        /// translated with "Value" set to the required value (for example 5 gives "5") and, for
        /// promise quests, "Tribe 1" set to the name of the tribe bound to slot 1.
        /// </summary>
        public string GetConditionDescriptionText(PCConditionDescription condition)
        {
            var descriptionKey = GetConditionDescriptionKey(condition);
            if (descriptionKey.IsNullOrEmpty())
                return condition.GetLog(this);

            var arguments = new Dictionary<string, string>();
            arguments["Value"] = condition.GetRequiredValue(this).ToString();

            if (IsPromiseQuest)
            {
                arguments["Tribe 1"] = GetTribe(1).GetName();
            }


            return descriptionKey.GetTranslationFromId(arguments);
        }



        /// <summary>
        /// Keys are matched by position: the condition at index 2 of the success list uses
        /// SuccessConditionsKey[2], and a key array of length 2 yields "". The success list is
        /// searched first, and a condition found in neither list gets "".
        /// </summary>
        private string GetConditionDescriptionKey(PCConditionDescription condition)
        {
            var descriptionKey = ""; 
            
            if (Asset.SuccessConditionDescriptions.Contains(condition))
            {
                var index = Asset.SuccessConditionDescriptions.IndexOf(condition);
                descriptionKey = Asset.Data.SuccessConditionsKey.Length > index ?  Asset.Data.SuccessConditionsKey[index] : "";
            }
            else if (Asset.FailtureConditionDescriptions.Contains(condition))
            {
                var index = Asset.FailtureConditionDescriptions.IndexOf(condition);
                descriptionKey = Asset.Data.FailureConditionsKey.Length > index ? Asset.Data.FailureConditionsKey[index] : "";
            }

            return descriptionKey;
        }
        
        /// <summary>
        /// Three gates run in order: the state must equal the given state, the start conditions
        /// must pass, and the quest must not already be active. Only the first gate writes its own
        /// reason into the result dictionary. Because conditions run before the active check, the
        /// context is rebound even for an active quest.
        /// </summary>
        public bool CanStartQuestWithSpecificState(out IReadOnlyDictionary<string, object> conditionsResultsValues, EQuestState state)
        {
            if (State != state)
            {
                if (QuestManager.DebugMode)
                {
                    Debug.Log($"PCQuest.TryStartQuest[{GetId()}]: quest is not available [{State}]");
                }
                conditionsResultsValues = new Dictionary<string, object>
                    { { "Availability issue:", $"Quest is not available. Current state - {State}" } };
                return false;
            }

            if (!CheckStartConditions(out conditionsResultsValues))
            {
                if (QuestManager.DebugMode)
                {
                    Debug.Log($"PCQuest.TryStartQuest[{GetId()}]: quest condtitions are not fulfilled");
                }
                return false;
            }

            if (QuestManager.GetState().IsQuestAlreadyActive(this))
            {
                return false;
            }

            return true;
        }

        public void AssignActorIfNeeded()
        {
            ConditionManager.AssignActorIfNeeded(this);
        }

        public bool CanStartQuest(out IReadOnlyDictionary<string, object> conditionsResultsValues)
        {
            return CanStartQuestWithSpecificState(out conditionsResultsValues, EQuestState.Available);
        }

        public bool CanStartAlreadyShownQuest(out IReadOnlyDictionary<string, object> conditionsResultsValues)
        {
            return CanStartQuestWithSpecificState(out conditionsResultsValues, EQuestState.Shown);
        }

        /// <summary>
        /// Does not check conditions itself, so TryStartQuest or a Can* check is the gate. A
        /// missing starting event leaves the state and OccurrencesCount unchanged. Otherwise the
        /// event is flagged, linked to this quest and force-activated. When its hub is marked
        /// ForceWithoutMarker, the one-shot events also run at once.
        /// </summary>
        public void StartQuest(bool ignoreConditions = false)
        {
            var startingEvent = GameEventsManager.GetState().GetEventByID(Asset.Data.StartingEvent);
            if (startingEvent == null)
            {
                Debug.LogError($"PCQuest.StartQuest[{GetId()}]: cannot find StartingEvent[{Asset.Data.StartingEvent}]");
                return;
            }

            State = EQuestState.Shown;
            startingEvent.IgnoreConditions = ignoreConditions;
            startingEvent.SetStartingQuest(this);
            startingEvent.ForceRequestEventActivation();
            
            if (startingEvent.HubAsset.Data.ForceWithoutMarker)
            {
                startingEvent.CallOneShotEvents();
            }
            
            OccurrencesCount++;
            TriggerLags();
        }

        /// <summary>
        /// The first matching branch wins. Promise types are checked before the quest type, so a
        /// promise quest never triggers the major or minor lag.
        /// </summary>
        public void TriggerLags()
        {
            if (IsPromiseQuestOfType(PromiseQuestType.Law))
            {
                GameEventsManager.GetState().LagsController.TriggerLagByLawPromiseQuest();
            } 
            else if (IsPromiseQuestOfType(PromiseQuestType.Need)) 
            {
                GameEventsManager.GetState().LagsController.TriggerLagByNeedPromiseQuest();
            }
            else if (Asset.Data.Type == PCDataQuestsTuple.EType.Major)
            {
                GameEventsManager.GetState().LagsController.TriggerLagByMainQuest();
            }
            else if (Asset.Data.Type == PCDataQuestsTuple.EType.Minor)
            {
                GameEventsManager.GetState().LagsController.TriggerLagByMinorQuest();
            }
            else
            {
                Debug.LogError($"[{Asset.Data.ID}] Unknown quest type. Check column Type");
            }
        }

        /// <summary>
        /// Setting Inactive through this method also schedules a repeat when the quest is
        /// repeatable.
        /// </summary>
        public void SetState(EQuestState state)
        {
            State = state;
            SetWhenRepeat();
        }

        /// <summary>
        /// The instance is initialized and accepted before its success and failure contexts are set
        /// and it is registered with the manager.
        /// </summary>
        public void AcceptQuest()
        {
            ActiveQuestInstance = GenericFactory.Create<PCQuestInstance>(this);
            ActiveQuestInstance.Initialize(this);
            ActiveQuestInstance.AcceptQuest();
            ActiveQuestInstance.SetSuccessAndFailureConditionsContexts();
            QuestManager.GetState().RegisterNewActiveQuest(ActiveQuestInstance);
        }

        /// <summary>
        /// A declined promise quest goes straight back to Available. Any other quest becomes
        /// Inactive and may be scheduled to repeat.
        /// </summary>
        public void DeclineQuest()
        {
            State = IsPromiseQuest
                ? EQuestState.Available
                : EQuestState.Inactive;
            SetWhenRepeat();
        }

        /// <summary>
        /// Acts only on an Inactive quest whose Repeatable is zero or more. Dividing by 0.1 gives
        /// about ten ticks per unit, and the cast drops any fraction; Repeatable 0 makes the quest
        /// due at the current tick.
        /// </summary>
        public void SetWhenRepeat()
        {
            if (State != EQuestState.Inactive)
            {
                return;
            }

            if (Asset.Data.Repeatable < 0f)
            {
                return;
            }

            var ticks = (int)(Asset.Data.Repeatable / 0.1f);
            TickWhenReturnAsAvailable = TimeManager.CurrentTick + ticks;
            QuestManager.GetState().WaitingRepeatableQuests.Add(this);
        }

        /// <summary>
        /// Does not check the current state. A quest is due when its stored tick is at or before
        /// CurrentTick; it is then made Available and true is returned.
        /// </summary>
        public bool RepeatAsActiveIfTime()
        {
            if (Asset.Data.Repeatable < 0f)
            {
                return false;
            }

            if (TickWhenReturnAsAvailable > TimeManager.CurrentTick)
            {
                return false;
            }

            State = EQuestState.Available;
            return true;
        }

        /// <summary>
        /// The leader's actor is bound to actor slot 1 only if no actor is bound yet, so an earlier
        /// binding is kept.
        /// </summary>
        public void SetRequestingLeader(PCCitizenLeader requestingLeader)
        {
            RequestingLeader = requestingLeader;
            if (!IsAnyActorAssigned())
            {
                SetActor(1, requestingLeader.Actor);
            }
        }
        
        public void SetRequestedLaw(PCLaw requestedLaw) => RequestedLaw = requestedLaw;

        /// <summary>
        /// Returns the first value before the operator in the first success condition, or an empty
        /// string when there is none.
        /// </summary>
        public string GetMainSuccessTargetId()
        {
            if (Asset.SuccessConditionDescriptions.Count == 0 || Asset.SuccessConditionDescriptions[0].ValuesBeforeOperator.Length == 0)
            {
                return string.Empty;
            }

            return Asset.SuccessConditionDescriptions[0].ValuesBeforeOperator[0];
        }


        /// <summary>
        /// Clears all bound context first so that no binding from an earlier check carries into
        /// this one. For a promise quest with a requesting leader, a preset context for that leader
        /// is passed in. After the check it is copied into this quest and returned to the pool.
        /// </summary>
        public bool CheckStartConditions(out IReadOnlyDictionary<string, object> conditionsResultsValues)
        {
            ContextTribes.Clear();
            ContextLeaders.Clear();
            ContextClusters.Clear();
            ContextNonLeadersActors.Clear();
            _FullContext.ClearConditionContext();

            PCConditionDefaultContext context = null;
            if (IsPromiseQuest && RequestingLeader != null)
            {
                context = ConditionManager.CreatePresetContextForLeader(RequestingLeader);
            }

            var result = ConditionManager.CheckConditionsAndSetContextAndActor(StartingConditions, Asset.Data.StartingDependencies, this, out conditionsResultsValues, context);

            if (context != null)
            {
                EConditionContext.CopyContextFrom(this, context, false, true);
                PoolingManager.ReturnToPool(context);
            }

            return result;
        }

        /// <summary>
        /// The failure is recorded before any event runs. With no failure event the quest finishes
        /// here. Otherwise the failure effects are added to the event's hub and the event is linked
        /// and forced, and FinishQuest is not called in that case.
        /// </summary>
        internal void QuestFailed()
        {
            QuestManager.GetState().QuestsFailed.Add(Asset.Data.ID);
            QuestManager.GetState().FailedQuestInstances.Add(ActiveQuestInstance);
            
            var failureEvent = GameEventsManager.GetState().GetEventByID(Asset.Data.FailureEvent);
            if (failureEvent == null)
            {
                if (QuestManager.DebugMode)
                {
                    Debug.Log($"PCQuest.QuestFailed[{GetId()}]: cannot find FailureEvent[{Asset.Data.FailureEvent}]");
                }
                FinishQuest();
                return;
            }
            
            failureEvent.HubAsset.AddQuestEffects(Asset.FailureEffectsReadOnly);
            failureEvent.SetQuest(this);
            failureEvent.ForceRequestEventActivation();
        }

        /// <summary>
        /// Mirrors QuestFailed with the success lists, success event and success effects.
        /// </summary>
        internal void QuestSucceeded()
        {
            QuestManager.GetState().QuestsSucceed.Add(Asset.Data.ID);
            QuestManager.GetState().SucceededQuestInstances.Add(ActiveQuestInstance);
            
            var successEvent = GameEventsManager.GetState().GetEventByID(Asset.Data.SuccessEvent);
            if (successEvent == null)
            {
                if (QuestManager.DebugMode)
                {
                    Debug.Log($"PCQuest.QuestSucceeded[{GetId()}]: cannot find SuccessEvent[{Asset.Data.SuccessEvent}]");
                }
                FinishQuest();
                return;
            }
            
            successEvent.HubAsset.AddQuestEffects(Asset.SuccessEffectsReadOnly);
            successEvent.SetQuest(this);
            successEvent.ForceRequestEventActivation();
        }
        
        /// <summary>
        /// The instance is registered as finished before the reference is cleared. Only then does
        /// the state become Inactive, so SetWhenRepeat can schedule a repeat.
        /// </summary>
        public void FinishQuest()
        {
            QuestManager.GetState().RegisterQuestFinished(ActiveQuestInstance);
            ActiveQuestInstance = null;
            State = EQuestState.Inactive;
            SetWhenRepeat();
            GameEventsManager.GetState().LagsController.TriggerLagByQuestSuccessOrFail();
        }

        /// <summary>
        /// The setters overwrite any existing entry for a slot. The Get* accessors go through the
        /// Get extension rather than the indexer.
        /// </summary>
        public List<int> GetTribeKeys() => ContextTribes.Keys.ToList();
        public PCCitizenTribe GetTribe(int id) => ContextTribes.Get(id);
        public void SetTribe(int id, PCCitizenTribe tribe) => ContextTribes[id] = tribe;

        public List<int> GetLeaderKeys() => ContextLeaders.Keys.ToList();
        public PCCitizenLeader GetLeader(int id) => ContextLeaders.Get(id);
        public void SetLeader(int id, PCCitizenLeader leader) => ContextLeaders[id] = leader;
        
        public List<int> GetActorKeys() => ContextNonLeadersActors.Keys.ToList();
        public PCActorInstance GetActor(int id) => ContextNonLeadersActors.Get(id);
        public void SetActor(int id, PCActorInstance actor) => ContextNonLeadersActors[id] = actor;
        /// <summary>
        /// Returns the first actor in the dictionary's enumeration order, or null when none is
        /// bound.
        /// </summary>
        public PCActorInstance GetAssignActor() => ContextNonLeadersActors.IsNullOrEmpty() ? null : ContextNonLeadersActors.Values.First();

        public List<int> GetClusterKeys() => ContextClusters.Keys.ToList();
        public PCCluster GetCluster(int id) => ContextClusters.Get(id);
        public void SetCluster(int id, PCCluster cluster) => ContextClusters[id] = cluster;

        public bool IsAnyActorAssigned() => !ContextNonLeadersActors.IsNullOrEmpty();

        public PCQuest GetQuest() => this;

        public IReadOnlyCollection<PCConditionDescription> QuestConditionDescriptions => StartingConditions;
        public string QuestConditionDependencies => Asset.Data.StartingDependencies;

        public void ClearConditionContext()
        {
            ContextLeaders.Clear();
            ContextClusters.Clear();
            ContextTribes.Clear();
            ContextNonLeadersActors.Clear();
            _FullContext.ClearConditionContext();
        }

        /// <summary>
        /// Return Quest ID.
        /// </summary>
        public string GetContextId()
        {
            return GetId();
        }

        /// <summary>
        /// Returns reference to this Quest's default context.     
        /// </summary>
        public IConditionDefaultContext FullContext()
        {
            return _FullContext;
        }
        
        /// <summary>
        /// Caches solvers per condition collection; list keys are compared by reference. The cache
        /// is JsonIgnore, and the methods below recreate it when it is null.
        /// </summary>
        [JsonIgnore]
        Dictionary<IReadOnlyCollection<PCConditionDescription>, PCConditionVariantSolversContainer> HashedSolvers = new Dictionary<IReadOnlyCollection<PCConditionDescription>, PCConditionVariantSolversContainer>();
        
        public bool HasSolver(IReadOnlyCollection<PCConditionDescription> key)
        {
            return HashedSolvers.TryGetValue(key, out var _);
        }

        public bool TryGetSolver(IReadOnlyCollection<PCConditionDescription> key, out PCConditionVariantSolversContainer solver)
        {
            if (HashedSolvers == null)
            {
                HashedSolvers = new Dictionary<IReadOnlyCollection<PCConditionDescription>, PCConditionVariantSolversContainer>();
            }

            return HashedSolvers.TryGetValue(key, out solver);
        }

        public void SetSolver(IReadOnlyCollection<PCConditionDescription> key, PCConditionVariantSolversContainer solver)
        {
            if (HashedSolvers == null)
            {
                HashedSolvers = new Dictionary<IReadOnlyCollection<PCConditionDescription>, PCConditionVariantSolversContainer>();
            }            
            
            HashedSolvers[key] = solver;
        }

        public void ClearHashedSolvers()
        {
            if (HashedSolvers == null)
            {
                HashedSolvers = new Dictionary<IReadOnlyCollection<PCConditionDescription>, PCConditionVariantSolversContainer>();
            }
           
            HashedSolvers.Clear();
        }
    }
}
