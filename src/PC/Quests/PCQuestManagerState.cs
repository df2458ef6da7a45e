using Newtonsoft.Json;
using IXRANEX;
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;
using Zenject;
using PC.Citizens;

namespace PC.Quests
{
    /// <summary>
    /// Holds all quest bookkeeping for one game; Initialize must run before any quest is registered
    /// or finished, since those paths use QuestsData, QuestsProgresses and LocationController
    /// without null checks.
    /// </summary>
    public class PCQuestManagerState : VMSerializableScriptableObject
    {
        [Inject]
        PCTelemetryManager TelemetryManager;
        [Inject]
        ITimeManager TimeManager;

        public enum QuestManagerDebugModeType
        {
            NoType,
            Default,
            NoQuests
        }

        /// <summary>
        /// Filled only through AddQuest, which keeps this map and _Quests in step; a repeated id
        /// throws from Dictionary.Add before _Quests is touched.
        /// </summary>
        public Dictionary<string, PCQuest> _QuestsById = new Dictionary<string, PCQuest>();
        public Dictionary<string, PCQuest> _SkippedQuestsById = new Dictionary<string, PCQuest>();
        public List<PCQuest> _Quests = new List<PCQuest>();
        [SerializeField]
        List<PCQuestInstance> _ActiveQuestInstances = new List<PCQuestInstance>();
        [field: SerializeField]
        public HashSet<string> QuestsSucceed { get; private set; } = new HashSet<string>();
        [field: SerializeField]
        public HashSet<string> QuestsFailed { get; private set; } = new HashSet<string>();
        [SerializeField]
        List<PCQuestInstance> _SucceededQuestInstances = new List<PCQuestInstance>();
        [SerializeField]
        List<PCQuestInstance> _FailedQuestInstances = new List<PCQuestInstance>();
        [SerializeField]
        List<PCQuest> _WaitingRepeatableQuests = new List<PCQuest>();

        public QuestManagerDebugModeType DebugModeState = QuestManagerDebugModeType.Default;

        public IReadOnlyList<PCQuest> Quests => _Quests;
        public IReadOnlyList<PCQuestInstance> ActiveQuestInstances => _ActiveQuestInstances;
        public List<PCQuestInstance> SucceededQuestInstances => _SucceededQuestInstances;
        public List<PCQuestInstance> FailedQuestInstances => _FailedQuestInstances;
        public List<PCQuest> WaitingRepeatableQuests => _WaitingRepeatableQuests;

        [field: SerializeField]
        public PCCitizenLeader LastPromiseQuestLeader { get; private set; } = null;
        /// <summary>
        /// Left out of JSON saves, so these counters start at their field values again after a
        /// load.
        /// </summary>
        [JsonIgnoreSerialization]
        public int TicksSinceLastQuestEnded = 1;
        [JsonIgnoreSerialization]
        public int TicksSinceLastEvent = 1;
        [JsonIgnoreSerialization]
        public string QuestIDToStartASAP = "";
        public string PromiseQuestsLog = "";
        [field: SerializeField]
        public PCQuestsProgresses QuestsProgresses { get; private set; } = null;
        [field: SerializeField]
        public PCQuestsData QuestsData { get; private set; } = null;

        [SerializeField]
        private string Telemetry_FinishedQuestString = "";
        public string FactoryTribeID = "";

        [field: SerializeField]
        public PCQuestsLocationController LocationController { get; private set; } = null;
        [field: SerializeField]
        public event Action<PCQuestInstance> EventNewActiveQuest;
        [field: SerializeField]
        public event Action<PCQuestInstance> EventQuestFinished;

        [SerializeField]
        bool _AnyTransmissionDone = false;
        public bool AnyTransmissionDone
        {
            get { return _AnyTransmissionDone; }
            set { _AnyTransmissionDone = value; }
        }
        /// <summary>
        /// Left out of JSON saves, so a loaded game starts with quests not blocked.
        /// </summary>
        [SerializeField]
        [JsonIgnore]
        private bool _QuestsBlocked = false;
        public bool QuestsBlocked
        {
            get { return _QuestsBlocked; }
            set { _QuestsBlocked = value; }
        }
        /// <summary>
        /// Order matters: the location controller's Initialize subscribes to EventQuestFinished on
        /// the manager state, so it must be created last.
        /// </summary>
        public void Initialize()
        {
            QuestsProgresses = GenericFactory.Create<PCQuestsProgresses>(this);
            QuestsData = GenericFactory.Create<PCQuestsData>(this);
            LocationController = GenericFactory.Create<PCQuestsLocationController>(this)
                .Initialize();
        }
        /// <summary>
        /// Drops event subscribers and empties every collection so nothing keeps quests or
        /// instances alive; any use of this object after destruction hits null collections.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();
            EventNewActiveQuest = null;
            EventQuestFinished = null;

            _QuestsById?.Clear();
            _QuestsById = null;
            _SkippedQuestsById?.Clear();
            _SkippedQuestsById = null;
            _Quests?.Clear();
            _Quests = null;
            _ActiveQuestInstances?.Clear();
            _ActiveQuestInstances = null;
            _SucceededQuestInstances?.Clear();
            _SucceededQuestInstances = null;
            _FailedQuestInstances?.Clear();
            _FailedQuestInstances = null;
            _WaitingRepeatableQuests?.Clear();
            _WaitingRepeatableQuests = null;

            LastPromiseQuestLeader = null;
            QuestsProgresses = null;
            QuestsData = null;
            QuestsSucceed?.Clear();
            QuestsSucceed = null;
            QuestsFailed?.Clear();
            QuestsFailed = null;
            LocationController = null;
        }
        /// <summary>
        /// A duplicate registration is logged and ignored, so the snapshot, progress tracking and
        /// EventNewActiveQuest fire only once per active quest.
        /// </summary>
        public void RegisterNewActiveQuest(PCQuestInstance runningQuest)
        {
            if (IsQuestAlreadyActive(runningQuest.Quest))
            {
                Debug.LogError("quest already active: [" + runningQuest.Quest.Asset.Data.ID + "]");
                return;
            }

            _ActiveQuestInstances.Add(runningQuest);
            // Telemetry is sent before the snapshot and before subscribers run, so the reported
            // active list already includes the new quest.
            CallActiveQuestsStateInTelemetry();
            // Major quests are forced onto the toolbar; other types keep whatever flag the
            // instance came with.
            if (runningQuest.ShowOnQuestToolbar == false &&
                runningQuest.Quest.Asset.Data.Type == PCDataQuestsTuple.EType.Major &&
                _ActiveQuestInstances.Contains(runningQuest))
            {
                runningQuest.ShowOnQuestToolbar = true;
            }

            // Takes the population and resource snapshot at the moment the quest becomes active;
            // later checks compare against these numbers.
            QuestsData.RegisterQuest(runningQuest.Quest.Asset.Data.ID);
            EventNewActiveQuest?.Invoke(runningQuest);
        }

        /// <summary>
        /// Compares by PCQuest reference, not by id, so two distinct PCQuest objects with the same
        /// id both count as separate.
        /// </summary>
        public bool IsQuestAlreadyActive(PCQuest quest)
        {
            return _ActiveQuestInstances.FirstOrDefault(questInstance => questInstance.Quest == quest) != null;
        }

        /// <summary>
        /// Removal and clearing of per-quest data happen before EventQuestFinished, so listeners
        /// such as the location controller see the quest already gone from the active list and its
        /// counters already cleared.
        /// </summary>
        public void RegisterQuestFinished(PCQuestInstance questFinished)
        {
            _ActiveQuestInstances.Remove(questFinished);
            QuestsProgresses.UnregisterQuest(questFinished.Quest.Asset.Data.ID);
            QuestsData.UnregisterQuest(questFinished.Quest.Asset.Data.ID);
            CallActiveQuestsStateInTelemetry();
            CallFinishedQuestsSummaryEventInTelemetry(questFinished);
            EventQuestFinished?.Invoke(questFinished);
        }
        /// <summary>
        /// Throws on a duplicate id; nothing is added to either collection in that case.
        /// </summary>
        public void AddQuest(PCQuest quest)
        {
            _QuestsById.Add(quest.GetId(), quest);
            _Quests.Add(quest);
        }
        /// <summary>
        /// Throws on a duplicate id, like AddQuest.
        /// </summary>
        public void AddSkippedQuest(PCQuest quest)
        {
            _SkippedQuestsById.Add(quest.GetId(), quest);
        }
        public void SetLastPromiseQuestLeader(PCCitizenLeader leader)
        {
            LastPromiseQuestLeader = leader;
        }

        /// <summary>
        /// Skipped entirely until the telemetry host is up, so states set earlier are never sent.
        /// </summary>
        private void CallActiveQuestsStateInTelemetry()
        {
            if (TelemetryManager.HostIsInitialized == false)
                return;
            // Builds a comma separated id list, for example "Q1, Q2", sent as a quoted string.
            string value = "";
            for (int i = 0; i < ActiveQuestInstances.Count; i++)
            {
                if (i > 0)
                    value += ", ";

                value += ActiveQuestInstances[i].Quest.GetId();
            }

            TelemetryManager.TrySetState("active_quests", "\"" + value + "\"");
        }

        /// <summary>
        /// Appends the finished id to a serialized running list, so the summary grows across the
        /// whole playthrough and survives saves; ids finished before the host is initialized are
        /// never added.
        /// </summary>
        private void CallFinishedQuestsSummaryEventInTelemetry(PCQuestInstance questInstance)
        {
            if (TelemetryManager.HostIsInitialized == false)
                return;

            if (Telemetry_FinishedQuestString.IsNullOrEmpty() == false)
                Telemetry_FinishedQuestString += ", ";

            Telemetry_FinishedQuestString += questInstance.Quest.GetId();

            var evData = new
            {
                progress_time = TelemetryManager.Telemetry_Daytime,
                finished_quests = Telemetry_FinishedQuestString,
                progress_ticks = TimeManager.CurrentTick
            };

            TelemetryManager.TrySetEvent("quest_finishedquests_summary", evData);
        }

        /// <summary>
        /// Matches on the data id rather than the reference, unlike IsQuestAlreadyActive.
        /// </summary>
        public bool IsStoryExpeditionQuestActive()
        {
            if (ActiveQuestInstances == null)
                return false;

            for (int i = 0; i < ActiveQuestInstances.Count; i++)
            {
                if (ActiveQuestInstances[i].Quest.Asset.Data.ID == "Quest_StoryExpedition")
                    return true;
            }
            return false;
        }
    }
}
