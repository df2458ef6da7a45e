/*
 * Holds the runtime state of one game event built from a hub asset. That state is a set of
 * numbered context slots (tribes, leaders, actors, clusters, quest), one condition context per
 * choice, a repeat tick and a location target. Initialize must run first, since it creates the
 * comments data and the pooled full context that later calls use. CheckEventStartingConditions has
 * the condition manager solve the hub conditions into the slots, or skips solving when
 * IgnoreConditions is set. RunActivationTimer then schedules RequestEventActivation.
 * PrepareToActivate builds the choice contexts and availability. SelectChoice copies the chosen
 * context back, runs effects and can start a child event that inherits the slots.
 */
using UnityEngine;
using IXRANEX;
using System;
using System.Collections.Generic;
using PC.Conditions;
using static PC.Conditions.PCCondition;
using PC.Citizens;
using PC.Comments;
using PC.Extensions;
using PC.Actors;
using System.Text.RegularExpressions;
using Zenject;
using System.Linq;
using Newtonsoft.Json;
using PC.ContentUnit;
using PC.Quests;
using Random = UnityEngine.Random;

namespace PC.GameEvents
{
    /// <summary>
    /// The context interfaces are served by the slot getters and setters, FullContext and the
    /// solver cache below, so the condition manager can take this instance wherever it expects a
    /// context.
    /// </summary>
    public class PCGameEventInstance : VMSerializableScriptableObject, IConditionTribeContext, IConditionContext, IConditionLeaderContext, IConditionQuestContext, IConditionActorContext, IConditionClusterContext, ISubjectOfLeadersComments, IConditionFullContext, ICanHashSolverContext
    {
        // --- Injections ---
        [Inject]
        PCBuildingManager BuildingManager;
        [Inject]
        private PCGameEventsManager EventsManager;
        [Inject]
        private PCContentUnitManager ContentUnitManager;
        [Inject]
        [JsonIgnore]
        public PCCitizenManager CitizenManager;
        [Inject]
        private PCActorsManager ActorsManager;
        [Inject]
        private PCTimeManager TimeManager;
        [Inject(Id = "CoreEventNewGameEventOrQuestStarted")]
        private VMEventVoid CoreEventNewGameEventOrQuestStarted;
        [Inject(Id = "CoreEventSmallNewGameEventOrQuestStarted")]
        private VMEventVoid CoreEventSmallNewGameEventOrQuestStarted;

        /// <summary>
        /// Matches placeholders such as "{Tribe 12}", "{Leader 1 MainIdeology}" or "{RandomTribe
        /// 3}": a keyword, a space, a digit, then any text without braces. It also matches "{Quest
        /// Name}": Quest, a space, then one or more non-digits. "{Tribe x}" does not match, because
        /// a digit must follow the space.
        /// </summary>
        private const string TargetPattern = "{(Tribe|RandomTribe|Leader) \\d[^{}]*}|{Quest \\D+}";

        // Data
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "H")]
        public PCGameEventHubAsset HubAsset { get; private set; }

        /// <summary>
        /// Slot id to tribe. The key is the number that conditions and placeholders refer to, so
        /// "{Tribe 2}" reads key 2.
        /// </summary>
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "T")]
        public Dictionary<int, PCCitizenTribe> Tribes { get; private set; } = new Dictionary<int, PCCitizenTribe>();
        /// <summary>
        /// Builds a new list on every access by flattening the citizens of every tribe in the
        /// slots; nothing is cached.
        /// </summary>
        public List<PCCitizen> Citizens => Tribes.SelectMany(pair => pair.Value.Citizens).ToList();

        [field: SerializeField]
        [field: JsonProperty(PropertyName = "L")]
        public Dictionary<int, PCCitizenLeader> Leaders { get; private set; } = new Dictionary<int, PCCitizenLeader>();

        [field: SerializeField]
        [field: JsonProperty(PropertyName = "A")]
        public Dictionary<int, PCActorInstance> Actors { get; private set; } = new Dictionary<int, PCActorInstance>();

        /// <summary>
        /// Set by RunActivationTimer and reset to null when the timer callback
        /// RequestEventActivation runs, so a non-null value means activation is still pending.
        /// </summary>
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "LAT")]
        private PCTimeTickBasedEvent LastActivationTimer;

        /// <summary>
        /// Fetched from the events manager on every access rather than stored.
        /// </summary>
        public PCGameEventsManagerState RuntimeEventManager => EventsManager.GetState();

        [field: SerializeField]
        [field: JsonProperty(PropertyName = "Q")]
        public PCQuest Quest { get; private set; }

        [field: SerializeField]
        [field: JsonProperty(PropertyName = "SQ")]
        public PCQuest StartingQuest { get; private set; }

        /// <summary>
        /// When true, CheckEventStartingConditions returns true without solving. ClearData resets
        /// it, and SelectChoice hands it on to the child event.
        /// </summary>
        [JsonProperty(PropertyName = "IC")]
        public bool IgnoreConditions;
        /// <summary>
        /// Set once in Initialize from the hub ID; it decides which core event CallOneShotEvents
        /// raises.
        /// </summary>
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "MS")]
        public bool InMainStory { get; private set; }

        /// <summary>
        /// Both return null when there is no starting quest.
        /// </summary>
        public IReadOnlyCollection<PCConditionDescription> QuestConditionDescriptions => StartingQuest ? StartingQuest.StartingConditions : null;
        public string QuestConditionDependencies => StartingQuest ? StartingQuest.Asset.Data.StartingDependencies : null;

        // Sub data for choices
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "CA")]
        public Dictionary<PCGameEventChoiceAsset, bool> ChoicesAvailability { get; private set; } = new Dictionary<PCGameEventChoiceAsset, bool>();

        /// <summary>
        /// Per choice, slot id to tribe. ReplaceName reads it for "{RandomTribe n}" placeholders,
        /// and ClearData empties it whatever clearContext is.
        /// </summary>
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "CRT")]
        public Dictionary<PCGameEventChoiceAsset, Dictionary<int, PCCitizenTribe>> ChoicesRandomTribes { get; private set; } = new Dictionary<PCGameEventChoiceAsset, Dictionary<int, PCCitizenTribe>>();

        /// <summary>
        /// One pooled context per choice, created by InitChoiceContexts and returned by
        /// ClearChoiceContexts. The check methods index it directly, so they throw
        /// KeyNotFoundException for a choice that has no entry yet.
        /// </summary>
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "CC")]
        public Dictionary<PCGameEventChoiceAsset, PCConditionDefaultContext> ChoicesContext { get; private set; } = new Dictionary<PCGameEventChoiceAsset, PCConditionDefaultContext>();

        [field: SerializeField]
        [field: JsonProperty(PropertyName = "GCD")]
        public CommentsData GivenCommentsData { get; private set; }

        public PCTimeTickBasedEvent GetLastActivationTimer()
        {
            return LastActivationTimer;
        }

        /// <summary>
        /// Typed as object. RefreshLocationTarget stores structure instances here, and
        /// SetClusterContextBasedOnLocation only acts when the value is a PCStructureInstance.
        /// </summary>
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "LT")]
        public object LocationTarget { get; private set; }

        public bool IsCollectable => HubAsset.Data.IsCollectable;

        // repeat
        [JsonProperty(PropertyName = "FC")]
        [SerializeField]
        private PCConditionDefaultContext _FullContext;
        /// <summary>
        /// Game tick from which the event counts as ready to repeat. Both setters take the maximum,
        /// so this value only moves forward.
        /// </summary>
        [SerializeField]
        private int TickWhenReturn = 0;
        /// <summary>
        /// When set, RefreshLocationTarget uses this building's structure before it falls back to
        /// the encampment or a storage building.
        /// </summary>
        public PCBuildingInstance DerelicLocationTargetBuilding = null;
        /// <summary>
        /// When set, GetHubBody returns this tribe's description instead of the localized body.
        /// </summary>
        public PCCitizenTribe NewClanDiscovered;
        public PCCitizenTribe BanishedClan;
        /// <summary>
        /// Ticks left until the repeat tick, floored at zero. For example, with TickWhenReturn 500
        /// and current tick 450 this is 50; at tick 600 it is 0.
        /// </summary>
        public int ReturnInTicksCount { get => Math.Max(0, TickWhenReturn - TimeManager.GameCurrentTick); }

        /// <summary>
        /// Cache of condition solvers, keyed by the condition description collection. It is not
        /// saved to JSON, so the accessors below rebuild it when it is null.
        /// </summary>
        [JsonIgnore]
        private Dictionary<IReadOnlyCollection<PCConditionDescription>, PCConditionVariantSolversContainer> HashedSolvers = new();

        /// <summary>
        /// Only for repeatable hubs. The interval is divided by 0.1 to get ticks, matching the 0.1
        /// seconds per tick used in the RunActivationTimer log. For example, RepeatInterval 30 at
        /// tick 1000 gives about 1300. An existing later tick such as 1500 is kept.
        /// </summary>
        public void SetWhenRepeat()
        {
            if (!HubAsset.Data.Repeat)
                return;
            TickWhenReturn = Math.Max(TickWhenReturn, TimeManager.GameCurrentTick + (int)((HubAsset.Data.RepeatInterval) / 0.1f));
        }
        /// <summary>
        /// Same conversion as SetWhenRepeat but with a caller-supplied interval and no Repeat flag
        /// check, so it pushes the repeat tick for any hub.
        /// </summary>
        public void ReRoll(int repeatInterval)
        {
            TickWhenReturn = Math.Max(TickWhenReturn, TimeManager.GameCurrentTick + (int)((repeatInterval) / 0.1f));
        }
        /// <summary>
        /// With the default TickWhenReturn of 0, this is true from tick 0 on.
        /// </summary>
        public bool AlreadyReadyToRepeat()
        {
            return TimeManager.GameCurrentTick >= TickWhenReturn;
        }
        /// <summary>
        /// Does nothing until the event is ready. A ProbabilityToRunVsReroll of 0.99 or more never
        /// rerolls. Otherwise a uniform draw in [0,1] above the probability pushes the repeat tick
        /// forward. For example, with probability 0.7, a draw of 0.85 rerolls and a draw of 0.4
        /// leaves the event ready.
        /// </summary>
        public void TryReRollWithProbablility(int repeatInterval)
        {
            if (TimeManager.GameCurrentTick < TickWhenReturn)
                return;
            if (HubAsset.Data.ProbabilityToRunVsReroll < .99f)
            {
                // Reseeds the shared UnityEngine.Random state from the current clock ticks before
                // drawing.
                Random.InitState((int)DateTime.Now.Ticks);
                if (Random.Range(0, 1f) > HubAsset.Data.ProbabilityToRunVsReroll)
                {
                    ReRoll(repeatInterval);
                }
            }
        }
        /// <summary>
        /// Returns this so creation and initialization can be chained.
        /// </summary>
        public PCGameEventInstance Initialize(PCGameEventHubAsset hubAsset)
        {
            HubAsset = hubAsset;
            GivenCommentsData = GenericFactory.Create<CommentsData>(this).Initialize(this);
            _FullContext = PoolingManager.Create<PCConditionDefaultContext>(this);
            // Check if event is in main story
            InMainStory = Sirenix.Utilities.StringExtensions.Contains(HubAsset.Data.ID, "MainStory", StringComparison.OrdinalIgnoreCase);
            return this;
        }

        /// <summary>
        /// With clearContext false, the slot dictionaries, full context and choice contexts stay as
        /// they are. Choice availability, random tribes, IgnoreConditions and given comments are
        /// always reset.
        /// </summary>
        public void ClearData(bool clearContext = true)
        {
            if (clearContext)
            {
                Tribes.Clear();
                Leaders.Clear();
                Actors.Clear();
                Clusters.Clear();
                _FullContext.ClearConditionContext();
                ClearChoiceContexts();
            }
            ChoicesAvailability.Clear();
            ChoicesRandomTribes.Clear();
            IgnoreConditions = false;
            GivenCommentsData.Reset();

            // The active set is fetched once. Each tribe with a leader has that leader's cached
            // advice for this event reset. A tribe without a leader only logs an error when it is
            // active.
            var activeTribes = CitizenManager.GetActiveTribes();
            foreach (var tribe in CitizenManager.GetTribes())
            {
                if (tribe.TribeLeader != null)
                {
                    tribe.TribeLeader.ResetHashedAdvices(this);
                    continue;
                }

                if (activeTribes.Contains(tribe))
                {
                    Debug.LogError($"Tribe [id={tribe.Asset.Data.ID}, name={tribe.name}] has no leader assign");
                }
            }
            ;
        }

        public bool CheckEventStartingConditions()
        {
            return CheckEventStartingConditions(out _);
        }

        /// <summary>
        /// With IgnoreConditions set, no solving happens: the results are null, the result is true,
        /// and slot 1 gets the hub's actor, or the quest's actor 1 if the hub's actor is not found.
        /// Otherwise the hub conditions are solved into this instance from a preset seeded with the
        /// quest, and a failed solve clears data.
        /// </summary>
        public bool CheckEventStartingConditions(out IReadOnlyDictionary<string, object> conditionsResultsValues, bool removeOptionalContextIfFalse = true, bool removeFullContextIfFalse = true, bool useFastCheck = true)
        {
            if (IgnoreConditions)
            {
                conditionsResultsValues = null;
                PCActorInstance actor;
                ActorsManager.TryGetActorInstanceWithId(HubAsset.Data.ActorID, out actor);
                // The hub's own actor takes priority; the quest actor is only a fallback.
                if (actor == null && Quest != null)
                {
                    actor = Quest.GetActor(1);
                }

                if (actor != null)
                {
                    SetActor(1, actor);
                }
                return true;
            }
            // Pooled preset seeded from the quest, so the solve starts from the quest's slots.
            var preSetContext = PoolingManager.Create<PCConditionDefaultContext>(this);
            preSetContext.CopyContextFrom(Quest, true);
            var result = CheckHubConditions(
                HubAsset,
                this,
                out conditionsResultsValues,
                preSetContext,
                removeOptionalContextIfFalse,
                useFastCheck 
                );
            if (preSetContext != null)
            {
                // The preset is read back into this instance before ReturnToPool, because a pooled
                // context can be handed out again afterwards.
                this.CopyContextFrom(preSetContext, false, true);
            }
            PoolingManager.ReturnToPool(preSetContext);
            // Fills cluster slot 0 from the location even when the solve failed. ClearData with
            // removeFullContextIfFalse true then empties it again.
            SetClusterContextBasedOnLocation();
            if (!result)
            {
                ClearData(removeFullContextIfFalse);
            }

            return result;
        }

        /// <summary>
        /// Checks against the choice's stored context without re-seeding it from the event, so the
        /// result reflects what the last solve left there.
        /// </summary>
        public bool CheckChoiceCondition(PCGameEventChoiceAsset choiceAsset)
        {
            return RuntimeEventManager.ConditionManager.CheckConditions(
                choiceAsset.ConditionDescriptionsReadOnly,
                choiceAsset.Data.Dependencies,
                ChoicesContext[choiceAsset]);
        }

        /// <summary>
        /// Same as CheckChoiceCondition but with the potential conditions and dependencies, which
        /// decide whether a choice is offered at all.
        /// </summary>
        public bool CheckChoicePotentialCondition(PCGameEventChoiceAsset choiceAsset)
        {
            return RuntimeEventManager.ConditionManager.CheckConditions(
                choiceAsset.PotentialConditionDescriptionsReadOnly,
                choiceAsset.Data.PotentialDependencies,
                ChoicesContext[choiceAsset]);
        }

        // Used to check conditions for system processing and description rendering
        public bool CheckChoiceConditionAndSetContext(PCGameEventChoiceAsset choiceAsset)
        {
            return CheckConditionWithPresetContextAndSetContext(choiceAsset, choiceAsset.ConditionDescriptionsReadOnly, choiceAsset.Data.Dependencies);
        }

        // Used to check potential conditions for system processing and description rendering
        public bool CheckChoicePotentialConditionAndSetContext(PCGameEventChoiceAsset choiceAsset)
        {
            return CheckConditionWithPresetContextAndSetContext(choiceAsset, choiceAsset.PotentialConditionDescriptionsReadOnly, choiceAsset.Data.PotentialDependencies);
        }

        /// <summary>
        /// The preset is seeded first from this event's slots and then from the choice's current
        /// context. The solve writes its result into ChoicesContext for that choice, and the preset
        /// goes back to the pool afterwards.
        /// </summary>
        private bool CheckConditionWithPresetContextAndSetContext(PCGameEventChoiceAsset choiceAsset, IReadOnlyCollection<PCConditionDescription> conditions, string dependencies)
        {
            var preSetContext = PoolingManager.Create<PCConditionDefaultContext>(this);
            preSetContext.CopyContextFrom(this, true);
            preSetContext.CopyContextFrom(ChoicesContext[choiceAsset], true);

            var result = RuntimeEventManager.ConditionManager.CheckConditionsAndSetContext(
                conditions,
                dependencies,
                ChoicesContext[choiceAsset],
                out var _,
                preSetContext);

            PoolingManager.ReturnToPool(preSetContext);
            return result;
        }

        /// <summary>
        /// Solves the hub's condition list against its dependency string and writes the found slots
        /// into conditionContext.
        /// </summary>
        private bool CheckHubConditions(PCGameEventHubAsset hubAsset, IConditionContext conditionContext, out IReadOnlyDictionary<string, object> conditionsResultsValues, IConditionDefaultContext preSetContext = null, bool removeOptionalContextIfFalse = true, bool useFastCheck = true)
        {
            // preSetContext is passed on so the solve starts from its preset slots.
            return RuntimeEventManager.ConditionManager.CheckConditionsAndSetContextAndActor(
                hubAsset.ConditionDescriptionsReadOnly,
                hubAsset.Data.Dependencies, 
                conditionContext,
                out conditionsResultsValues,
                preSetContext,
                removeOptionalContextIfFalse,
                true,
                useFastCheck
                ); ;
        }


        /// <summary>
        /// Returns the chosen activation tick and stores a pooled timer that calls
        /// RequestEventActivation when it is reached.
        /// </summary>
        public int RunActivationTimer(List<int> scheduledTicksFromNow, PCAbstractGameEventsSelectionController relatedEventsSelectionController)
        {
            int activationTick;
            int timeout = 0;
            // With no forced time (-1 or less), draws a tick from the controller's activation
            // range. It retries up to 100 times until no scheduled tick lies strictly within
            // MinIntervalBetweenEvents. For example, with interval 50 and tick 200 scheduled, 230
            // is rejected, while 250 and 260 are accepted. After 100 failures the last draw is
            // kept.
            if (HubAsset.Data.ForcedEventTime <= -1)
            {
                do
                {
                    activationTick = Random.Range(
                        relatedEventsSelectionController.EventsActivationTime.x,
                        relatedEventsSelectionController.EventsActivationTime.y);
                    timeout++;
                    if (!scheduledTicksFromNow.Any((scheduledTick) =>
                        activationTick < scheduledTick + relatedEventsSelectionController.MinIntervalBetweenEvents &&
                        activationTick > scheduledTick - relatedEventsSelectionController.MinIntervalBetweenEvents))
                    {
                        break;
                    }
                } while (timeout < 100);
            }
            else
            {
                // A forced time of 0 or more is used as is, without the spacing check.
                activationTick = HubAsset.Data.ForcedEventTime;
                
            }

            LastActivationTimer = PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(activationTick, RequestEventActivation);

            Debug.Log($"EVENT SCHEDULED: {HubAsset.Data.ID} in {activationTick * 0.1f} seconds");

            return activationTick;
        }

        /// <summary>
        /// Silent hubs cause no lag. Mini events cause the minor lag and every other hub the
        /// standard one.
        /// </summary>
        public void TriggerLag()
        {
            if (!HubAsset.Data.Silent)
            {
                if (HubAsset.Data.Minievent)
                {
                    EventsManager.GetState().LagsController.TriggerLagByMinorEvent();
                }
                else
                {
                    EventsManager.GetState().LagsController.TriggerLagByStandardEvent();
                }
            }
        }

        public bool ForceRequestEventActivation()
        {
            return RuntimeEventManager.TryForceEventActivation(this, out _);
        }

        /// <summary>
        /// Timer callback. It clears the pending timer first so the event no longer looks
        /// scheduled, asks the manager to activate, then raises the one-shot core event.
        /// </summary>
        private void RequestEventActivation(PCTimeTickBasedEvent timeTickBasedEvent)
        {
            LastActivationTimer = null;
            RuntimeEventManager.RequestEventActivation(this);
            CallOneShotEvents();
        }

        /// <summary>
        /// Order matters: availability checks index ChoicesContext, so the contexts must exist
        /// first.
        /// </summary>
        public void PrepareToActivate()
        {
            InitChoiceContexts();
            RefreshChoicesAvailability();
        }

        /// <summary>
        /// Every hub choice gets a fresh pooled context seeded from this event's current slots.
        /// Existing entries are replaced by key.
        /// </summary>
        public void InitChoiceContexts()
        {
            foreach (var key in HubAsset.ChoicesReadOnly)
            {
                ChoicesContext[key] = PoolingManager.Create<PCConditionDefaultContext>(this);
                ChoicesContext[key].CopyContextFrom(this);
            }
        }

        /// <summary>
        /// A choice that fails its potential conditions gets no entry, and so is not offered. One
        /// that passes maps to the result of its full conditions. For example, if A fails
        /// potential, B passes potential but fails its conditions, and C passes both, the map is
        /// {B: false, C: true}.
        /// </summary>
        public void RefreshChoicesAvailability()
        {
            ChoicesAvailability.Clear();
            foreach (var key in HubAsset.ChoicesReadOnly)
            {
                if (CheckChoicePotentialConditionAndSetContext(key))
                {
                    ChoicesAvailability.Add(key, CheckChoiceConditionAndSetContext(key));
                }
            }
        }

        /// <summary>
        /// Each context goes back to the pool before the map is emptied, so no entry still points
        /// to a pooled object.
        /// </summary>
        public void ClearChoiceContexts()
        {
            foreach (var context in ChoicesContext.Values)
            {
                PoolingManager.ReturnToPool(context);
            }
            ChoicesContext.Clear();
        }

        /// <summary>
        /// Main-story events raise the large core event, all others the small one.
        /// </summary>
        public void CallOneShotEvents()
        {
            if (InMainStory)
            {
                CoreEventNewGameEventOrQuestStarted.Invoke();
            }
            else
            {
                CoreEventSmallNewGameEventOrQuestStarted.Invoke();
            }
        }

        /// <summary>
        /// Does nothing when no selection controller currently shows this event, or when the choice
        /// does not belong to this hub.
        /// </summary>
        public void SelectChoice(PCGameEventChoiceAsset eventChoice, bool deactivateCurrentEvent = true, bool clearLastChoiceEffectLogs = true)
        {
            PCAbstractGameEventsSelectionController currentControllerOfThisEvent = null;
            foreach (var selectionController in RuntimeEventManager.EventsSelectionControllers)
            {
                if (selectionController.CurrentEvent == this)
                {
                    currentControllerOfThisEvent = selectionController;
                    break;
                }
            }

            if (currentControllerOfThisEvent == null)
            {
                return;
            }

            if (!HubAsset.ChoicesReadOnly.Contains(eventChoice))
            {
                return;
            }

            // The choice's solved slots are copied into the event first, so the effects and the
            // child context see them.
            this.CopyContextFrom(ChoicesContext[eventChoice], false, true);
            
            // Effects run only if the choice conditions still hold, but the selection is recorded
            // below either way.
            if (CheckChoiceCondition(eventChoice))
            {
                eventChoice.ActivateEffects(this, clearLastChoiceEffectLogs);
            }

            EventsManager.GetState().ChoicesStatisticsManager.RecordChoiceSelection(eventChoice, this);

            // With children, one child ID is picked at random, and that event inherits this
            // event's slots and its IgnoreConditions flag before activation is requested.
            if (eventChoice.GetNumberOfChilds() > 0)
            {
                
                var choiceId = eventChoice.GetRandomChild();
                var childEvent = RuntimeEventManager.GetEventByID(choiceId);
                PassContextDataToChoiceEvent(childEvent);
                childEvent.IgnoreConditions = IgnoreConditions;
                // Effect logs are cleared only when the child has a forced time above 0. Otherwise
                // they are kept, where GetLastChoiceWithEffectsLog can read them. Without children
                // they are always cleared.
                if (childEvent.HubAsset.Data.ForcedEventTime > 0)
                    RuntimeEventManager.LastChoiceEffectLogs.Clear();
                RuntimeEventManager.RequestEventActivation(childEvent,true);
            }
            else
            {
                RuntimeEventManager.LastChoiceEffectLogs.Clear();
            }

            if (deactivateCurrentEvent)
                currentControllerOfThisEvent.DeactivateCurrentEvent();
        }

        /// <summary>
        /// New dictionaries are built, so later slot changes in either event do not touch the
        /// other's maps. The tribes, leaders, actors, clusters and quests inside are the same
        /// objects.
        /// </summary>
        private void PassContextDataToChoiceEvent(PCGameEventInstance choice)
        {
            choice.Tribes = new Dictionary<int, PCCitizenTribe>(Tribes);
            choice.Leaders = new Dictionary<int, PCCitizenLeader>(Leaders);
            choice.Actors = new Dictionary<int, PCActorInstance>(Actors);
            choice.Clusters = new Dictionary<int, PCCluster>(Clusters);
            choice.FullContext().CopyContextFrom(_FullContext, true);
            choice.Quest = Quest;
            choice.StartingQuest = StartingQuest;
        }

        /// <summary>
        /// Pairs every advice of every active tribe's leader with that leader, then sorts by advice
        /// level as an int, highest first. OrderByDescending is stable, so ties keep the tribe
        /// order.
        /// </summary>
        public List<(PCCitizenLeader, PCCitizenLeader.Advice)> GetBestAdvicesByTribeLeader()
        {
            return RuntimeEventManager.CitizenManager.GetActiveTribes().Select((tribe) => tribe.TribeLeader).SelectMany(leader => leader.GiveAdvicesAbout(this), (leader, advice) => (leader, advice))
                                                                       .OrderByDescending((pair) => (int)pair.advice.Level).ToList();
        }

        /// <summary>
        /// A quest that is not a promise quest supplies its own name. Otherwise the hub header is
        /// localized, a null translation becomes empty, and placeholders are replaced.
        /// </summary>
        public string GetHubHeader()
        {
            if (Quest != null && !Quest.IsPromiseQuest)
                return Quest.Asset.Data.NameKey.GetTranslationFromId();

            return Regex.Replace(HubAsset.Data.EventHeaderLocalizationKey.GetTranslationFromId(null, true, this) ?? string.Empty, TargetPattern, new MatchEvaluator(ReplaceName));
        }

        /// <summary>
        /// A discovered clan's description overrides everything else.
        /// </summary>
        public string GetHubBody()
        {
            if(NewClanDiscovered)
                return NewClanDiscovered.GetDescription();
            var key = HubAsset.Data.BodyLocalizationKey;
            // With more than one active tribe, this body key switches to its "_v2" variant.
            if (key.Contains("City_UnassignTravelers_H0_Description") && CitizenManager.GetActiveTribes().Count > 1)
            {
                key += "_v2";
            }
            // Every "ContentSequence." in the key is removed, and the rest is resolved as a
            // content unit ID instead of a translation.
            if (key.Contains("ContentSequence."))
            {
                key = key.Replace("ContentSequence.", "");
                return ContentUnitManager.GetState().ContentForId(key, this);
            }
            else
                return Regex.Replace(key.GetTranslationFromId(null, true, this) ?? string.Empty, TargetPattern, new MatchEvaluator(ReplaceName)).Replace("\n\n","\n");
            
        }
        
        public bool NoCommentsHub => HubAsset.Data.NoCommentsHub;


        /// <summary>
        /// Null input gives an empty string.
        /// </summary>
        public string GetStringWithReplacedContexts(string inputString)
        {
            return Regex.Replace(inputString ?? string.Empty, TargetPattern, new MatchEvaluator(ReplaceName));
        }

        /// <summary>
        /// No choice is passed, so "{RandomTribe n}" placeholders come back unchanged.
        /// </summary>
        private string ReplaceName(Match match)
        {
            return ReplaceName(match, null);
        }

        /// <summary>
        /// Strips the braces and splits on spaces. The first token must parse as an ETarget, or the
        /// match is returned unchanged. The second token becomes the slot id, or 0 when it is not a
        /// number, as with "Name". For example, "{Leader 2 Tribe}" gives the name of slot 2's
        /// leader's tribe. A missing slot logs an error and leaves the placeholder text.
        /// </summary>
        private string ReplaceName(Match match, PCGameEventChoiceAsset choice)
        {
            var value = match.Value;

            var strippedValue = value.Substring(1, value.Length - 2);
            var splitedValue = strippedValue.Split(' ');
            if (!Enum.TryParse<ETarget>(splitedValue[0], out var enumResult))
            {
                return value;
            }

            int choiceId;
            int.TryParse(splitedValue[1], out choiceId);
            switch (enumResult)
            {
                case ETarget.Tribe:
                    if (!Tribes.TryGetValue(choiceId, out var tribe))
                    {
                        Debug.LogError($"Could not find tribe with registered Id: {choiceId}");
                        return value;
                    }

                    // An optional third token picks a detail. An unknown one logs an error and
                    // falls back to the tribe name.
                    if (splitedValue.Length > 2 && TryGetTribeRelatedInfo(tribe, splitedValue[2], out var tribeReletedInfo))
                    {
                        return tribeReletedInfo;
                    }

                    return tribe.GetName();
                case ETarget.RandomTribe:
                    // Needs a choice and a random tribe recorded for that slot; otherwise it falls
                    // through to return the raw placeholder.
                    if (choice && ChoicesRandomTribes.TryGetValue(choice, out var tribes) && tribes.TryGetValue(choiceId, out var selectedTribe))
                        return selectedTribe.GetName();
                    break;
                case ETarget.Leader:
                    if (!Leaders.TryGetValue(choiceId, out var leader))
                    {
                        Debug.LogError($"Could not find leader with registered Id: {choiceId}");
                        return value;
                    }

                    if (splitedValue.Length > 2 && TryGetLeaderRelatedInfo(leader, splitedValue[2], out var leaderRelatedInfo))
                    {
                        return leaderRelatedInfo;
                    }
                    return leader.Name;
                case ETarget.Actor:
                    if (!Actors.TryGetValue(choiceId, out var actor))
                    {
                        Debug.LogError($"Could not find actor with registered Id: {choiceId}");
                        return value;
                    }
                    return actor.GetLocalizedName();
                case ETarget.Cluster:
                    if (!Clusters.TryGetValue(choiceId, out var cluster))
                    {
                        Debug.LogError($"Could not find cluster with registered Id: {choiceId}");
                        return value;
                    }

                    return cluster.GetClusterName();
                case ETarget.Quest:
                    if (Quest != null)
                    {
                        // For quests the second token is a field name, not an id. Only Name and
                        // Description are resolved; anything else, or no quest, leaves the
                        // placeholder.
                        switch (splitedValue[1])
                        {
                            case "Name":
                                return Quest.Asset.Data.NameKey.GetTranslationFromId();
                            case "Description":
                                return Quest.Asset.Data.DescriptionKey.GetTranslationFromId();
                        }
                    }
                    break;
            }
            return value;
        }

        /// <summary>
        /// Knows three data IDs. Any other logs an error and returns false with an empty string,
        /// and the caller then uses the tribe name.
        /// </summary>
        private bool TryGetTribeRelatedInfo(PCCitizenTribe tribe, string dataId, out string tribeRelatedInfo)
        {
            switch (dataId)
            {
                case "Leader":
                    tribeRelatedInfo = tribe.TribeLeader.Name;
                    return true;
                case "MainIdeology":
                    tribeRelatedInfo = tribe.GetMainIdeology().GetName();
                    return true;
                case "IdeologyCombinationType":
                    tribeRelatedInfo = tribe.GetIdeologyCombination().ToString();
                    return true;
            }
            Debug.LogError("Unknown data Id: " + dataId + ".");
            tribeRelatedInfo = string.Empty;
            return false;
        }

        /// <summary>
        /// Same three lookups as for tribes, all made through the leader's tribe; the leader's own
        /// name is handled by the caller.
        /// </summary>
        private bool TryGetLeaderRelatedInfo(PCCitizenLeader leader, string dataId, out string leaderRelatedInfo)
        {
            switch (dataId)
            {
                case "Tribe":
                    leaderRelatedInfo = leader.Tribe.GetName();
                    return true;
                case "MainIdeology":
                    leaderRelatedInfo = leader.Tribe.GetMainIdeology().GetName();
                    return true;
                case "IdeologyCombinationType":
                    leaderRelatedInfo = leader.Tribe.GetIdeologyCombination().ToString();
                    return true;
            }
            Debug.LogError("Unknown data Id: " + dataId + ".");
            leaderRelatedInfo = string.Empty;
            return false;
        }

        /// <summary>
        /// SetQuest runs first, so both properties end up holding the same quest.
        /// </summary>
        public void SetStartingQuest(PCQuest quest)
        {
            SetQuest(quest);
            StartingQuest = quest;
        }

        /// <summary>
        /// The quest is dereferenced at once, so it must not be null. Its slot dictionaries are
        /// copied into new maps, replacing the current ones entirely, and its full context is
        /// copied into this one.
        /// </summary>
        public void SetQuest(PCQuest quest)
        {
            Quest = quest;
            Tribes = new Dictionary<int, PCCitizenTribe>(Quest.ContextTribes);
            Leaders = new Dictionary<int, PCCitizenLeader>(Quest.ContextLeaders);
            Actors = new Dictionary<int, PCActorInstance>(Quest.ContextNonLeadersActors);
            Clusters = new Dictionary<int, PCCluster>(Quest.ContextClusters);
            _FullContext.CopyContextFrom(Quest.FullContext(), true);
        }

        /// <summary>
        /// Joins the non-empty coloured headers of the last choice's effect logs with newlines;
        /// with no logs it returns an empty string.
        /// </summary>
        public string GetLastChoiceWithEffectsLog()
        {
            if (RuntimeEventManager.LastChoiceEffectLogs.IsNullOrEmpty())
            {
                return string.Empty;
            }

            IEnumerable<string> effectLogsHeaders = RuntimeEventManager.LastChoiceEffectLogs.Select((log) => log.GetColouredHeader()).Where((header) => !header.IsNullOrEmpty());
            return string.Join(Environment.NewLine, effectLogsHeaders);
        }

        /// <summary>
        /// Filters on the raw Header rather than the coloured one.
        /// </summary>
        public List<PCGameEventsLogEntry> GetLastChoiceWithEffectsLogs()
        {
            return RuntimeEventManager.LastChoiceEffectLogs.Where((log) => !log.Header.IsNullOrEmpty()).ToList();
        }

        /// <summary>
        /// Same slot reset as ClearData with clearContext true, but it leaves choice contexts,
        /// availability and comments alone.
        /// </summary>
        public void ClearConditionContext()
        {
            Tribes.Clear();
            Leaders.Clear();
            Actors.Clear();
            Clusters.Clear();
            _FullContext.ClearConditionContext();
        }

        /// <summary>
        /// The result of the location conditions is discarded; only what they write into this
        /// context counts. If a target is still missing, it falls back to the derelict building's
        /// structure, then the encampment, then the first storage building. If none exists, the
        /// target stays null.
        /// </summary>
        public void RefreshLocationTarget()
        {
            RuntimeEventManager.ConditionManager.CheckConditions(HubAsset.LocationConditionDescriptionsReadOnly, "C1", this);
            // if derelict - set target to structure from derelict
            if (LocationTarget != null)
                return;
            if(DerelicLocationTargetBuilding != null)
                SetLocationTarget(DerelicLocationTargetBuilding.GetStructureInstance());
            else
            {
                var targetStructure =
                    BuildingManager.GetState().CreatedStructures.EncampmentInstance;
                    if (!targetStructure)
                    targetStructure = BuildingManager.GetState().CreatedStructures.StorageBuildingInstances.FirstOrDefault();
                    if (targetStructure != null)
                        SetLocationTarget(targetStructure.GetStructureInstance());
            }
        }

        /// <summary>
        /// Passing the current target again does nothing. Otherwise the old target is unset with
        /// its notification before the new one is stored, cluster slot 0 is filled if empty, and
        /// the set notification is sent.
        /// </summary>
        public void SetLocationTarget(object locationTarget)
        {
            if (locationTarget == LocationTarget)
            {
                return;
            }

            UnsetLocationTarget();
            LocationTarget = locationTarget;
            SetClusterContextBasedOnLocation();
            RuntimeEventManager.TimeoutsController.NotifySetLocationTarget(this);
        }

        /// <summary>
        /// Only fills cluster slot 0 when it is empty; a cluster already there is kept even if the
        /// location moved.
        /// </summary>
        private void SetClusterContextBasedOnLocation()
        {
            if (LocationTarget is PCStructureInstance structure && GetCluster(0) == null)
            {
                SetCluster(0, structure.BuildingInstance.ClusterInfo.Cluster);
            }
        }

        /// <summary>
        /// No notification is sent when there is no target.
        /// </summary>
        public void UnsetLocationTarget()
        {
            if (LocationTarget == null)
            {
                return;
            }

            RuntimeEventManager.TimeoutsController.NotifyUnsetLocationTarget(this);
            LocationTarget = null;
        }

        /// <summary>
        /// Returns a snapshot list, so the caller can change the slots while iterating it.
        /// </summary>
        public List<int> GetTribeKeys()
        {
            return Tribes.Keys.ToList();
        }

        /// <summary>
        /// A missing id gives null instead of an exception; the other slot getters behave the same
        /// way.
        /// </summary>
        public PCCitizenTribe GetTribe(int id)
        {
            if (!Tribes.TryGetValue(id, out var value))
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Adds or overwrites; the other slot setters do the same.
        /// </summary>
        public void SetTribe(int id, PCCitizenTribe tribe)
        {
            Tribes[id] = tribe;
        }

        public List<int> GetLeaderKeys()
        {
            return Leaders.Keys.ToList();
        }

        public PCCitizenLeader GetLeader(int id)
        {
            if (!Leaders.TryGetValue(id, out var value))
            {
                return null;
            }

            return value;
        }

        public void SetLeader(int id, PCCitizenLeader leader)
        {
            Leaders[id] = leader;
        }

        public bool IsAnyActorAssigned()
        {
            return !Actors.IsNullOrEmpty();
        }

        /// <summary>
        /// Returns whichever actor the dictionary enumerates first, which is not necessarily the
        /// lowest id.
        /// </summary>
        public PCActorInstance GetAssignActor()
        {
            if (!Actors.IsNullOrEmpty())
            {
                return Actors.Values.First();
            }

            return null;
        }

        public List<int> GetActorKeys()
        {
            return Actors.Keys.ToList();
        }

        public PCActorInstance GetActor(int id)
        {
            if (!Actors.TryGetValue(id, out var value))
            {
                return null;
            }

            return value;
        }

        public void SetActor(int id, PCActorInstance actor)
        {
            Actors[id] = actor;
        }

        /// <summary>
        /// Cluster slots. Slot 0 is filled from the location target when a structure is set.
        /// </summary>
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "C")]
        public Dictionary<int, PCCluster> Clusters { get; private set; } = new Dictionary<int, PCCluster>();

        public List<int> GetClusterKeys()
        {
            return Clusters.Keys.ToList();
        }

        public PCCluster GetCluster(int id)
        {
            if (!Clusters.TryGetValue(id, out var value))
            {
                return null;
            }

            return value;
        }

        public void SetCluster(int id, PCCluster cluster)
        {
            Clusters[id] = cluster;
        }

        public PCQuest GetQuest()
        {
            return Quest;
        }

        public string GetContextId()
        {
            return HubAsset.Data.ID;
        }

        public IConditionDefaultContext FullContext()
        {
            return _FullContext;
        }
        public bool DidLeaderGetComment(PCCitizenLeader leader)
        {
            return GivenCommentsData.ContainsAdviceOfLeader(leader);
        }

        /// <summary>
        /// Leader2 must have commented, and the two tribes' ideology difference must be exactly 0.
        /// Whether leader1 has commented is not checked.
        /// </summary>
        public bool DoLeaderAgreeWith(PCCitizenLeader leader1, PCCitizenLeader leader2)
        {
            return DidLeaderGetComment(leader2) && leader1.Tribe.TribeIdeologyManager.CalculateIdeologyDifference(leader2.Tribe) == 0;
        }

        /// <summary>
        /// True when leader2 has commented and the two leaders' highlighted choices differ.
        /// </summary>
        public bool DoLeaderDisagreeWith(PCCitizenLeader leader1, PCCitizenLeader leader2)
        {
            return !HasLeadersTheSameChoices(leader1, leader2) && DidLeaderGetComment(leader2);
        }

        /// <summary>
        /// Compares in order, so [A, B] and [B, A] count as different.
        /// </summary>
        private bool HasLeadersTheSameChoices(PCCitizenLeader leader1, PCCitizenLeader leader2)
        {
            var leader1AdvisedChoices = leader1.GetHighlightedChoices(this);
            var leader2AdvisedChoices = leader2.GetHighlightedChoices(this);
            if (leader1AdvisedChoices.Count != leader2AdvisedChoices.Count)
            {
                return false;
            }

            for (int i = 0; i < leader1AdvisedChoices.Count; i++)
            {
                if (leader1AdvisedChoices[i] != leader2AdvisedChoices[i])
                {
                    return false;
                }
            }

            return true;
        }

        public bool HasSolver(IReadOnlyCollection<PCConditionDescription> key)
        {
            return HashedSolvers.TryGetValue(key, out _);
        }

        /// <summary>
        /// The cache is rebuilt when it is null, which keeps a missing cache from throwing;
        /// SetSolver and ClearHashedSolvers do the same.
        /// </summary>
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

        /// <summary>
        /// Builds a debug tag string from hub flags in a fixed order. "[mark]" appears when
        /// ForceWithoutMarker is false. Collectable hubs show "[collect-present]" only if the
        /// building manager reports a derelict for this hub. For example, a starting, repeating hub
        /// with a marker gives "[start][repeat][mark]".
        /// </summary>
        public static string SettingsDetailsDescription(PCDataHubsTuple hub, PCBuildingManager buildingManager)
        {
            // Without a building manager no derelicts are looked up, so a collectable hub shows
            // "[collect-abs]".
            var collectableStructures = buildingManager == null ? null : buildingManager.GetState().GetAllDerelictsWithEvent( new string[] {hub.ID} );
            var debugInfo = "";
            if (hub.StartingEvent)
                debugInfo += "[start]";
            if (hub.WIP)
                debugInfo += "[WIP]";
            if (hub.Repeat)
                debugInfo += "[repeat]";
            if (hub.MajorEvent)
                debugInfo += "[major]";
            if (hub.Silent)
                debugInfo += "[silent]";
            if (!hub.ForceWithoutMarker)
                debugInfo += "[mark]";
            if (hub.IsCollectable)
                debugInfo += collectableStructures != null && collectableStructures.Count > 0 ? "[collect-present]" : "[collect-abs]";
            if (hub.IsInstant)
                debugInfo += "[instant]";
            if (hub.QuestEvent)
                debugInfo += "[quest]";
            if (hub.Minievent)
                debugInfo += "[mini]";
            return debugInfo;
        }
    }
}
