/*
 * Holds the runtime state of the game-event system: a registry of event instances keyed by
 * lower-cased hub ID, integer variables, and the crisis bookkeeping. Initialize builds the timeout
 * controller, two selection controllers (regular at index 0, mini at index 1), the recorder and
 * the statistics manager, then registers hubs through AddHub, which hands each new instance to
 * every selection controller. Activation requests and queries are routed to those selection
 * controllers. Crisis state follows city flags: each flag change reaches RefreshCrisisStatus,
 * which toggles crisis traits, building effects and countdown flags. After a saved game loads,
 * OnGameLoaded replays the flags, adds hubs missing from the save and clears each controller's
 * current event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Achievements;
using PC.Citizens;
using PC.Conditions;
using PC.Extensions;
using PC.Notifications;
using PC.Traits;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.GameEvents
{
    [Serializable]
    public class PCGameEventsManagerState : VMSerializableScriptableObject
    {
        /// <summary>
        /// Its EventFlagChanged event drives crisis status; Initialize subscribes
        /// RefreshCrisisStatus to it.
        /// </summary>
        [Inject] public PCGameEventsFlagsController FlagsController { get; private set; }
        [Inject] public PCGameEventsLagsController LagsController { get; private set; }
        [field: SerializeField] public PCGameEventRecorder EventRecorder { get; private set; }
        [field: SerializeField] public bool EventsDisabled { get; private set; } = false;
        /// <summary>
        /// Returned by GetVariable for any variable name not present in ValueByVariable.
        /// </summary>
        [SerializeField] private int DefaultVariableValue = 0;
        [Inject] private PCGameEventsManager EventsManager;
        [Inject] public PCCitizenManager CitizenManager;
        [Inject] public PCConditionManager ConditionManager;
        [Inject] private IGameManager GameManager;
        [Inject] private INotificationManager NotificationManager;
        [Inject] private PCDefaults Defaults;
        [Inject] private PCBuildingManager BuildingManager;
        [Inject] private PCTraitsManager TraitsManager;
        [Inject] private PCTimeManager TimeManager;
        [Inject] private PCAchievementsManager AchievementsManager;
        [Inject(Id = "CoreEventNoteFounded")] private VMEventVoid CoreEventNoteFounded;
        [Inject(Id = "CoreEventNewClanDiscovered")] private VMEventVoid CoreEventNewClanDiscovered;
        /// <summary>
        /// Replaced wholesale by Initialize(PCGameEventVariableSheet); AddVariable uses
        /// Dictionary.Add, so adding a name already present throws.
        /// </summary>
        [SerializeField] private Dictionary<string, int> ValueByVariable = new Dictionary<string, int>();
        /// <summary>
        /// Keys are hub IDs lower-cased by AddHub, and GetEventByID lower-cases its query, so
        /// lookups ignore case. Created in Initialize before any hub is added.
        /// </summary>
        [SerializeField] private Dictionary<string, PCGameEventInstance> EventsByID;
        [field: SerializeField] public List<PCGameEventsLogEntry> LastChoiceEffectLogs { get; private set; } = new List<PCGameEventsLogEntry>();

        public string CurrentlyPlayingOneShotId;
        /// <summary>
        /// Counts registered hubs whose data is marked IsCollectable; it is incremented only in
        /// AddHub.
        /// </summary>
        [SerializeField] private int _CollectableEventsCount;
        /// <summary>
        /// Consulted when an event activates to decide whether it counts as a found note, and
        /// replayed into achievement stats when a game loads.
        /// </summary>
        [SerializeField] private List<PCGameEventInstance> _CollectedCollectableEvents = new List<PCGameEventInstance>();
        /// <summary>
        /// Crises whose flag is currently set on the city. Its size reaching one or falling to zero
        /// adds or removes the building-created subscription.
        /// </summary>
        [SerializeField] private HashSet<PCGameEventCrisesAsset> ActiveCrisis = new HashSet<PCGameEventCrisesAsset>();
        /// <summary>
        /// Maps a crisis to the tick its countdown began and the tick it is due.
        /// RefreshExpectedCrisis drops an entry once the due tick is reached or the crisis becomes
        /// active.
        /// </summary>
        [SerializeField] public Dictionary<PCGameEventCrisesAsset, (int startTick, int endTick)> ExpectedCrisis = new Dictionary<PCGameEventCrisesAsset, (int startTime, int endTime)>();
        /// <summary>
        /// Prepended to a crisis ID to form the city flag marking a running countdown; for example,
        /// an ID of Flood gives CountdownToCrisis_Flood.
        /// </summary>
        private const string CountdownCrisisPrefix = "CountdownToCrisis_";
        /// <summary>
        /// Static, so all instances share one generator, seeded once per process; presence rolls
        /// therefore vary between runs.
        /// </summary>
        private static readonly System.Random PresenceRandom = new System.Random();

        /// <summary>
        /// Returns the live registry rather than a copy, so changes a caller makes are seen by
        /// every lookup here.
        /// </summary>
        public Dictionary<string, PCGameEventInstance> GetEventsByID()
        {
            return this.EventsByID;
        }

        [field: SerializeField] public event Action EventEventsEnabled;

        [field: SerializeField] public event Action EventEventsDisabled;

        [field: SerializeField] public event Action<PCGameEventInstance> EventGameEventActivated;

        [field: SerializeField] public event Action<PCGameEventInstance> EventGameEventCommentActivation;

        public VMGenericFactory Factory => this.GenericFactory;

        /// <summary>
        /// Filled by Initialize in a fixed order, and the two properties below rely on that order.
        /// </summary>
        [field: SerializeField] public List<PCAbstractGameEventsSelectionController> EventsSelectionControllers { get; private set; }
        /// <summary>
        /// Index 0 holds the regular-event controller, added first in Initialize.
        /// </summary>
        public PCAbstractGameEventsSelectionController GameEventsSelectionController => this.EventsSelectionControllers[0];
        /// <summary>
        /// Index 1 holds the mini-event controller, added second in Initialize.
        /// </summary>
        public PCAbstractGameEventsSelectionController GameMiniEventsSelectionController => this.EventsSelectionControllers[1];
        [field: SerializeField] public PCGameEventsTimeoutsController TimeoutsController { get; private set; }
        [field: SerializeField] public PCChoicesStatisticsManager ChoicesStatisticsManager { get; private set; }

        public int CollectableEventsCount => this._CollectableEventsCount;

        public List<PCGameEventInstance> CollectedCollectableEvents => this._CollectedCollectableEvents;

        /// <summary>
        /// The order of steps matters. The selection controllers must exist before AddHub runs,
        /// because each instance is handed to every controller. Crisis traits are registered before
        /// the flag subscription, so RefreshCrisisStatus can find them in CrisesTraits. When
        /// ignoreEventsPresenceProbablility is true, every valid hub is registered without a
        /// presence roll.
        /// </summary>
        public void Initialize(List<PCGameEventHubAsset> hubs,bool ignoreEventsPresenceProbablility)
        {
            this.EventsSelectionControllers = new List<PCAbstractGameEventsSelectionController>();
            this.TimeoutsController = this.GenericFactory.Create<PCGameEventsTimeoutsController>(this)
                .Initialize();
            this.EventsSelectionControllers.Add(this.GenericFactory.Create<PCGameEventsSelectionController>(this));
            this.EventsSelectionControllers.Add(this.GenericFactory.Create<PCGameMiniEventsSelectionController>(this));
            this.EventRecorder = this.GenericFactory.Create<PCGameEventRecorder>(this).Initialize();
            foreach (PCGameEventCrisesAsset crisis in this.EventsManager.CrisesAssetSet.GetAssets())
            {
                this.TraitsManager.TraitsHolder.AddCrisisTraits(crisis);
            }
            // From here on, every city flag change re-evaluates crisis status; flags that name no
            // crisis are ignored there.
            this.FlagsController.EventFlagChanged += this.RefreshCrisisStatus;
            foreach (PCAbstractGameEventsSelectionController gameEventSelectionController in this.EventsSelectionControllers)
            {
                gameEventSelectionController.Initialize();
            }
            // EventsByID is created here, before the starting-event hookup, so a synchronous
            // OnGameReadyToPlay finds the registered events.
            this.EventsByID = new Dictionary<string, PCGameEventInstance>();
            foreach (PCGameEventHubAsset hub in hubs)
            {
                this.AddHub(hub, ignoreEventsPresenceProbablility, false);
            }
            this.ChoicesStatisticsManager = this.GenericFactory.Create<PCChoicesStatisticsManager>(this);
            this.ChoicesStatisticsManager.Initialize();
            // The starting event activates only once the game manager reports ready. With no game
            // manager, or one that is already ready, it activates immediately.
            if (!this.Defaults.Data.StartingEventID.IsNullOrEmpty())
            {
                if (this.GameManager != null && !this.GameManager.IsGameReadyToPlay())
                {
                    this.GameManager.EventGameReadyToPlay += this.OnGameReadyToPlay;
                }
                else
                {
                    this.OnGameReadyToPlay();
                }
            }
        }

        /// <summary>
        /// Validates a hub and registers it. Starting-event hubs are rejected with an error if
        /// their priority is 0 or their presence probability is below 0.01, and they are skipped
        /// silently during game load. Hubs that are not starting events pass every check and are
        /// always registered unless null.
        /// </summary>
        private void AddHub(PCGameEventHubAsset hub, bool ignoreEventsPresenceProbablility, bool onGameLoad)
        {
            if (hub == null)
            {
                Debug.LogError("There is a null entry in Hubs Assets list of PCGameEventsManager asset. Please make sure you have commited every new asset or delete every null entry.");
                return;
            }

            if (hub.Data.StartingEvent && hub.Data.Priority == 0)
            {
                Debug.LogError($"hub {hub.Data.ID} - Priority can't be 0.");
                return;
            }

            if (hub.Data.StartingEvent && hub.Data.PresenceProbablility < 0.01)
            {
                Debug.LogError($"hub {hub.Data.ID} - PresenceProbablility can't be 0.");
                return;
            }

            if (hub.Data.StartingEvent && onGameLoad)
            {
                return;
            }

            // Probabilities of 0.99 or more count as certain and skip the roll.
            if (hub.Data.StartingEvent && hub.Data.PresenceProbablility < 0.99f && ignoreEventsPresenceProbablility == false)
            {
                // Rolls on a private random source, leaving Unity's global random state untouched.
                // The hub is kept when the roll is at or below its probability, e.g. a probability
                // of 0.3 keeps it about 30% of the time.
                if (PCGameEventsManagerState.PresenceRandom.NextDouble() > hub.Data.PresenceProbablility)
                {
                    return;
                }
            }

            PCGameEventInstance instance = this.GenericFactory.Create<PCGameEventInstance>(this).Initialize(hub);
            // The key is lower-cased, so two hubs whose IDs differ only in case collide and
            // Dictionary.Add throws.
            this.EventsByID.Add(hub.Data.ID.ToLower(), instance);
            foreach (PCAbstractGameEventsSelectionController gameEventSelectionController in this.EventsSelectionControllers)
            {
                gameEventSelectionController.AddEventToAvailable(instance);
            }
            if (hub.Data.IsCollectable)
            {
                this._CollectableEventsCount++;
            }
        }

        /// <summary>
        /// Unsubscribes from the ready event first, so a later ready signal does not reach this
        /// object. It then clears and nulls every collection and event so no instances or listeners
        /// stay referenced.
        /// </summary>
        public override void OnDestroy()
        {
            if (this.GameManager != null)
            {
                this.GameManager.EventGameReadyToPlay -= this.OnGameReadyToPlay;
            }
            base.OnDestroy();
            EventsByID?.Clear();
            ValueByVariable?.Clear();
            LastChoiceEffectLogs?.Clear();
            EventRecorder = null;
            TimeoutsController = null;
            EventsSelectionControllers?.Clear();
            EventsSelectionControllers = null;
            _CollectedCollectableEvents?.Clear();
            ActiveCrisis?.Clear();
            ExpectedCrisis?.Clear();
            EventsByID = null;
            ValueByVariable = null;
            LastChoiceEffectLogs = null;
            EventEventsEnabled = null;
            EventEventsDisabled = null;
            EventGameEventActivated = null;
            EventGameEventCommentActivation = null;
            ChoicesStatisticsManager = null;
            _CollectedCollectableEvents = null;
            ActiveCrisis = null;
            ExpectedCrisis = null;
        }

        /// <summary>
        /// Asks the game manager to drop this listener, then activates the configured starting
        /// event.
        /// </summary>
        private void OnGameReadyToPlay()
        {
            this.GameManager?.RemoveOnGameReadyToPlayListenerIfWasInvoked(this.OnGameReadyToPlay);
            this.ActivateStartingEvent();
        }

        /// <summary>
        /// Replaces any existing variables with the sheet's values; duplicate IDs in the sheet make
        /// ToDictionary throw.
        /// </summary>
        public void Initialize(PCGameEventVariableSheet sheet)
        {
            this.ValueByVariable = sheet.DataArray.ToDictionary(tuple => tuple.ID, tuple => tuple.Value);
        }

        /// <summary>
        /// Nothing happens when the ID has no registered instance, for example when its hub lost
        /// the presence roll.
        /// </summary>
        private void ActivateStartingEvent()
        {
            PCGameEventInstance gameEventInstance = this.GetEventByID(this.Defaults.Data.StartingEventID);
            if (gameEventInstance)
            {
                gameEventInstance.ForceRequestEventActivation();
            }
        }

        /// <summary>
        /// Returns null for an unknown ID; a null id throws at ToLower.
        /// </summary>
        public PCGameEventInstance GetEventByID(string id)
        {
            this.EventsByID.TryGetValue(id.ToLower(), out PCGameEventInstance instance);
            return instance;
        }

        /// <summary>
        /// Only the first controller that claims the event handles it. If none claims it, the out
        /// value is null and the result is false.
        /// </summary>
        public bool TryForceEventActivation(PCGameEventInstance eventInstance, out IReadOnlyDictionary<string, object> conditionsResultsValues)
        {
            foreach (PCAbstractGameEventsSelectionController gameEventSelectionController in this.EventsSelectionControllers)
            {
                if (gameEventSelectionController.IsEventHandledByController(eventInstance))
                {
                    return gameEventSelectionController.TryForceEventActivation(eventInstance, out conditionsResultsValues);
                }
            }
            conditionsResultsValues = null;
            return false;
        }

        /// <summary>
        /// Dictionary.Add throws if the variable already exists.
        /// </summary>
        public void AddVariable(string variable, int value)
        {
            this.ValueByVariable.Add(variable, value);
        }

        public int GetVariable(string variable)
        {
            if (!this.ValueByVariable.TryGetValue(variable, out int value))
            {
                return this.DefaultVariableValue;
            }
            return value;
        }

        /// <summary>
        /// True as soon as any controller reports the event queued.
        /// </summary>
        public bool QueuedContainsEvent(PCGameEventInstance eventInstance)
        {
            foreach (PCAbstractGameEventsSelectionController gameEventSelectionController in this.EventsSelectionControllers)
            {
                if (gameEventSelectionController.QueuedContainsEvent(eventInstance))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike TryForceEventActivation, the request goes to every controller, and each decides
        /// for itself whether to act.
        /// </summary>
        public void RequestEventActivation(PCGameEventInstance eventInstance, bool isChoiceOfPreviousEvent = false)
        {
            foreach (PCAbstractGameEventsSelectionController gameEventSelectionController in this.EventsSelectionControllers)
            {
                gameEventSelectionController.RequestEventActivation(eventInstance, isChoiceOfPreviousEvent);
            }
        }

        /// <summary>
        /// Sets the flag and raises the event even when events were already enabled; DisableEvents
        /// behaves the same way in reverse.
        /// </summary>
        public void EnableEvents()
        {
            this.EventsDisabled = false;
            this.EventEventsEnabled?.Invoke();
        }

        public void DisableEvents()
        {
            this.EventsDisabled = true;
            this.EventEventsDisabled?.Invoke();
        }

        /// <summary>
        /// The header falls back as TryGetLogHeaderByID does and is empty when neither key has a
        /// translation.
        /// </summary>
        public PCGameEventsLogEntry CreateNewLog(string logId, string secondaryId, PCGameEventsLogEntry.ELogType logType, Dictionary<string, string> parameters = null)
        {
            string header = this.TryGetLogHeaderByID(logId, secondaryId, parameters);
            PCGameEventsLogEntry logEntry = this.GenericFactory.Create<PCGameEventsLogEntry>(this);
            logEntry.Initialize(header, logType);
            return logEntry;
        }

        /// <summary>
        /// Tries the primary key, then the secondary. Each key is translated only after
        /// TryGetTranslation confirms it exists, and the result is an empty string when neither
        /// exists.
        /// </summary>
        public string TryGetLogHeaderByID(string id, string secondaryId, Dictionary<string, string> parameters = null)
        {
            // The parameters are set on the localization manager before either lookup.
            I2.Loc.LocalizationManager.SetParameters(parameters);
            if (I2.Loc.LocalizationManager.TryGetTranslation(id, out string translation))
            {
                return id.GetTranslationFromId(parameters);
            }
            else if (I2.Loc.LocalizationManager.TryGetTranslation(secondaryId, out translation))
            {
                return secondaryId.GetTranslationFromId(parameters);
            }

            return "";
        }

        /// <summary>
        /// After notifying listeners, fires at most one core event. A collectable event already in
        /// the collected list fires note-found; otherwise, a hub whose lower-cased ID matches the
        /// fixed string fires new-clan.
        /// </summary>
        public void InvokeEventGameEventActivated(PCGameEventInstance eventInstance)
        {
            this.EventGameEventActivated?.Invoke(eventInstance);
            if (eventInstance.IsCollectable && this.CollectedCollectableEvents.Contains(eventInstance))
            {
                this.CoreEventNoteFounded.Invoke();
                return;
            }
            else if (eventInstance.HubAsset.Data.ID.ToLower() == "city_newclandiscovered_h0")
            {
                this.CoreEventNewClanDiscovered.Invoke();
                return;
            }
        }

        public void InvokeEventGameEventCommentActivation(PCGameEventInstance eventInstance)
        {
            this.EventGameEventCommentActivation?.Invoke(eventInstance);
        }

        public bool WasEventWithId(string eventId, out int timeSinceLastEvent)
        {
            return this.EventRecorder.WasEventWithId(eventId, out timeSinceLastEvent);
        }

        /// <summary>
        /// Records the countdown window from the current tick; for example, tick 100 with 30 ticks
        /// gives (100, 130). It then sets the countdown city flag, sends an alarming notification
        /// and prunes stale countdowns. Calling it again for the same crisis overwrites the window.
        /// </summary>
        public void CountdownToCrisis(string flag, int ticksToCrisis)
        {
            PCGameEventCrisesAsset crisis = this.EventsManager.CrisesAssetSet.GetCategory(flag);
            if (!crisis)
            {
                Debug.LogError($"There is no crisis with id: {flag}");
                return;
            }

            this.ExpectedCrisis[crisis] = (this.TimeManager.CurrentTick, this.TimeManager.CurrentTick + ticksToCrisis);
            this.FlagsController.AddCityFlag(PCGameEventsManagerState.CountdownCrisisPrefix + crisis.Data.ID);
            this.GenerateCountdownToCrisisNotification(crisis);
            this.RefreshExpectedCrisis();
        }

        private void GenerateCountdownToCrisisNotification(PCGameEventCrisesAsset crisis)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            // The crisis name is translated first and passed as the CrisisID parameter of the
            // notification text.
            parameters.Add("CrisisID", crisis.Data.NameKey.GetTranslationFromId());
            PCNotificationLog countdownLog = this.NotificationManager.CreateNotificationObject<PCNotificationLog>(LocalizationStaticKeys.NOTIFICATIONS_UpcomingCrisisNotification, ENotificationType.CountdownCrisis, parameters).AsAlarming();
            this.NotificationManager.SendLog(countdownLog);
        }

        /// <summary>
        /// Marks entries first and removes them after the loop, because removing from a Dictionary
        /// while enumerating it throws. A countdown ends when the current tick reaches its due tick
        /// (due 130 and current 130 removes it) or when its crisis is active. Its countdown city
        /// flag is removed at the same time.
        /// </summary>
        private void RefreshExpectedCrisis()
        {
            List<PCGameEventCrisesAsset> crisisToRemove = new List<PCGameEventCrisesAsset>();
            foreach (KeyValuePair<PCGameEventCrisesAsset, (int startTime, int endTime)> keyValuePair in this.ExpectedCrisis)
            {
                PCGameEventCrisesAsset crisis = keyValuePair.Key;
                int endTick = keyValuePair.Value.endTime;
                if (this.TimeManager.CurrentTick >= endTick || this.ActiveCrisis.Contains(crisis))
                {
                    crisisToRemove.Add(crisis);
                }
            }

            for (int i = 0; i < crisisToRemove.Count; i++)
            {
                this.ExpectedCrisis.Remove(crisisToRemove[i]);
                this.FlagsController.RemoveCityFlag(PCGameEventsManagerState.CountdownCrisisPrefix + crisisToRemove[i].Data.ID);
            }
        }
        /// <summary>
        /// Handles flag changes and the replay on load; only flags that name a crisis asset have
        /// any effect.
        /// </summary>
        private void RefreshCrisisStatus(object target, string flag)
        {
            PCGameEventCrisesAsset crisis = this.EventsManager.CrisesAssetSet.GetCategory(flag);
            if (!crisis)
            {
                return;
            }

            // Acts on the flag's current state rather than on the direction of the change, so
            // replaying all flags on load re-applies every active crisis.
            if (this.FlagsController.HasCityFlag(flag))
            {
                this.LagsController.TriggerLagByCrisis();
                this.ActiveCrisis.Add(crisis);
                // Subscribes when the active set reaches one crisis and unsubscribes when it falls
                // to zero, so buildings created during a crisis also receive its effect.
                if (this.ActiveCrisis.Count == 1)
                {
                    this.BuildingManager.GetState().EventBuildingInstanceCreated += this.CheckBuildingForCrisisEffect;
                }

                this.AddCrisisEffect(crisis);
            }
            else
            {
                this.ActiveCrisis.Remove(crisis);
                // This crisis ID alone sends a low-priority end log when it clears.
                if (crisis.Data.ID == "CrimeStateCrisis")
                {
                    this.SendCrimeSurgeEndsLog();
                }
                if (this.ActiveCrisis.Count == 0)
                {
                    this.BuildingManager.GetState().EventBuildingInstanceCreated -= this.CheckBuildingForCrisisEffect;
                }

                this.RemoveCrisisEffect(crisis);
            }

            // Runs after every change because an active crisis cancels its own countdown.
            this.RefreshExpectedCrisis();
        }

        /// <summary>
        /// Applies to a newly created building the effect of every active crisis that has an effect
        /// object and lists the building's asset.
        /// </summary>
        private void CheckBuildingForCrisisEffect(PCBuildingInstance buildingInstance)
        {
            foreach (PCGameEventCrisesAsset crisis in this.ActiveCrisis)
            {
                if (crisis.EffectGameObject && crisis.BuildingsWithEffect.Contains(buildingInstance.Building.Asset))
                {
                    this.AddCrisisEffectToBuilding(buildingInstance, crisis);
                }
            }
        }

        /// <summary>
        /// Activates the traits registered for the crisis in Initialize. If the crisis has an
        /// effect object, it is then applied to every existing instance of each listed building.
        /// </summary>
        private void AddCrisisEffect(PCGameEventCrisesAsset crisis)
        {
            this.TraitsManager.ActivateTraits(this.TraitsManager.TraitsHolder.CrisesTraits[crisis]);
            if (!crisis.EffectGameObject)
            {
                return;
            }
            foreach (PCBuildingAsset building in crisis.BuildingsWithEffect)
            {
                foreach (PCBuildingInstance buildingInstance in this.BuildingManager.GetState().BuildingById[building.Data.ID].BuildingInstances)
                {
                    this.AddCrisisEffectToBuilding(buildingInstance, crisis);
                }
            }
        }

        /// <summary>
        /// Mirrors AddCrisisEffect: deactivates the crisis traits, then removes the effect from
        /// every existing instance of each listed building.
        /// </summary>
        private void RemoveCrisisEffect(PCGameEventCrisesAsset crisis)
        {
            this.TraitsManager.DeactivateTraits(this.TraitsManager.TraitsHolder.CrisesTraits[crisis]);
            if (!crisis.EffectGameObject)
            {
                return;
            }
            foreach (PCBuildingAsset building in crisis.BuildingsWithEffect)
            {
                foreach (PCBuildingInstance buildingInstance in this.BuildingManager.GetState().BuildingById[building.Data.ID].BuildingInstances)
                {
                    this.RemoveCrisisEffectFromBuilding(buildingInstance, crisis);
                }
            }

        }

        /// <summary>
        /// Turns on special visibility for the building's structure and attaches the crisis effect
        /// object to it.
        /// </summary>
        private void AddCrisisEffectToBuilding(PCBuildingInstance buildingInstance, PCGameEventCrisesAsset crisis)
        {
            PCStructureInstance structureInstance = buildingInstance.GetStructureInstance();
            TerrainGrid.PCTerrainGridController.Instance.RequestSpecialVisibility(structureInstance, true);
            TerrainGrid.PCTerrainGridController.Instance.RequestStructureEffect(structureInstance, crisis.EffectGameObject, false);
        }

        /// <summary>
        /// Turns special visibility off and removes the same effect object that
        /// AddCrisisEffectToBuilding attached.
        /// </summary>
        private void RemoveCrisisEffectFromBuilding(PCBuildingInstance buildingInstance, PCGameEventCrisesAsset crisis)
        {
            PCStructureInstance structureInstance = buildingInstance.GetStructureInstance();
            TerrainGrid.PCTerrainGridController.Instance.RequestSpecialVisibility(structureInstance, false);
            TerrainGrid.PCTerrainGridController.Instance.RequestRemoveStructureEffect(structureInstance, crisis.EffectGameObject);
        }

        private void SendCrimeSurgeEndsLog()
        {
            PCNotificationLog crimeSurgeEndsLog = this.NotificationManager.CreateNotificationObject<PCNotificationLog>(LocalizationStaticKeys.LOGS_Log_CrimeSurgeEnds, this.Defaults.CommonVisualDefinition.CrimeIcon, ENotificationType.CrimeSurgeEnds).AsLow();
            this.NotificationManager.SendLog(crimeSurgeEndsLog);
        }

        /// <summary>
        /// Defers the rebuild to the game-loaded event, so crisis state and the hub registry are
        /// restored only after the whole save has been loaded.
        /// </summary>
        protected override void HandleDeserialization(System.Runtime.Serialization.StreamingContext context)
        {
            base.HandleDeserialization(context);
            lock (GameManager)
            {
                this.GameManager.EventGameLoaded += this.OnGameLoaded;
            }
        }

        /// <summary>
        /// Unsubscribes first so it runs once per subscription. It then replays flags, back-fills
        /// achievement stats, adds new hubs and clears each controller's current event.
        /// </summary>
        private void OnGameLoaded()
        {
            this.GameManager.EventGameLoaded -= this.OnGameLoaded;
            foreach (string flag in this.FlagsController.GetCityFlags)
            {
                this.RefreshCrisisStatus(null, flag);
            }
            this.CheckAchievementOnGameLoad_Archiver();
            this.AddMissingHubsOnGameLoaded();
            this.CheckIfNullEvents();
            foreach (PCAbstractGameEventsSelectionController gameEventSelectionController in this.EventsSelectionControllers)
            {
                var currentEvent = gameEventSelectionController.CurrentEvent;
                if (currentEvent != null && currentEvent.Quest && currentEvent.Quest.GetStartingEvent() == currentEvent)
                {
                    // The offer is cleared: the quest goes back to Available so it can be offered again.
                    currentEvent.Quest.SetState(Quests.PCQuest.EQuestState.Available);
                }
                // Every controller's current event is cleared after load, whether or not it was a
                // quest offer.
                gameEventSelectionController.DeactivateCurrentEvent();
            }

        }

        /// <summary>
        /// Registers hubs added to the asset set after the save was made. Because onGameLoad is
        /// true, starting-event hubs are skipped, so only other hubs can be added here. ToList
        /// takes a snapshot of the asset list before registering.
        /// </summary>
        private void AddMissingHubsOnGameLoaded()
        {
            foreach (PCGameEventHubAsset hub in this.EventsManager.HubAssetSet.GetAssets().ToList())
            {
                if (!this.EventsByID.ContainsKey(hub.Data.ID.ToLower()))
                {
                    this.AddHub(hub, false,true);
                }
            }
        }

        private void CheckIfNullEvents()
        {
        }

        /// <summary>
        /// Walks the choice graph recursively from an event, logging an error for any ID without a
        /// usable instance. guardCounter caps the depth; for example, 3 checks the event, its
        /// children and its grandchildren.
        /// </summary>
        private void CheckIfEventIsNull(string eventId,int guardCounter)
        {
            if (guardCounter <= 0)
                return;
            
            guardCounter--;
            
            if (!this.EventsByID.TryGetValue(eventId, out PCGameEventInstance gameEvent) || gameEvent == null || gameEvent.HubAsset == null)
            {
                Debug.LogError($"missing event: [{eventId}]");
                return;
            }

            CheckEventsChoices(gameEvent,guardCounter);
        }

        private void CheckEventsChoices(PCGameEventInstance gameEvent,int guardCounter)
        {
            
            foreach (PCGameEventChoiceAsset choice in gameEvent.HubAsset.ChoicesReadOnly)
            {
                // Only one random child is checked per choice, so each run covers a sampled path.
                // The ID is lower-cased to match registry keys, and empty child IDs are skipped.
                string choiceEventId = choice.GetRandomChild().ToLower();

                if (choiceEventId == "")
                    continue;
                
                this.CheckIfEventIsNull(choiceEventId,guardCounter);
            }
        }

        /// <summary>
        /// True when at least one crisis flag is currently active.
        /// </summary>
        public bool AnyCrisisActive()
        {
            return this.ActiveCrisis.IsNullOrEmpty() == false;
        }

        /// <summary>
        /// True when the flag names a crisis asset.
        /// </summary>
        private bool IsFlagRelatedToCrisis(string flag)
        {
            if (!this.EventsManager.CrisesAssetSet.GetCategory(flag))
            {
                return false;
            }

            return true;
        }



        /// <summary>
        /// Back-fills per-note stats from the collected list on load. It stops early when there are
        /// no notes or when all three archivist achievements are unlocked. Each note whose stat is
        /// still zero is set to 1, and the shared notes-collected total is then raised by one, so a
        /// note already counted is not counted again.
        /// </summary>
        private void CheckAchievementOnGameLoad_Archiver()
        {
            List<PCGameEventInstance> _collectedCollectableEvents = this.CollectedCollectableEvents;
            if (_collectedCollectableEvents.Count == 0)
            {
                return;
            }

            if (new string[] { "ach_archivist", "ach_senior_archivist", "ach_master_archivist" }.All(id => this.AchievementsManager.IsAchievementUnlocked(id)))
            {
                return;
            }
            foreach (PCGameEventInstance collectableEvent in _collectedCollectableEvents)
            {
                string statName = $"stat_{collectableEvent.HubAsset.Data.ID}";
                if (this.AchievementsManager.GetStatInt(statName) > 0)
                {
                    continue;
                }
                else
                {
                    this.AchievementsManager.SetStat(statName, 1, false);
                    // The total is raised only when re-reading the stat shows a positive value.
                    if (this.AchievementsManager.GetStatInt(statName)>0)
                    {
                        this.AchievementsManager.AddStat("stat_notes_collected",1, false);
                    }
                }
            }

        }
    }
}
