/*
 * Defines one tribe of citizens as an instance of a tribe asset, owning a set of per-tribe
 * sub-managers (skills, experience, laws, citizens, statuses, traits, unrest, leader, ideology)
 * that Initialize creates and wires to the tribe. Setup runs in stages: Initialize builds the
 * sub-managers, FinishInitialize runs once the whole game state is loaded to seed starting
 * citizens, scenario statuses and disliked building modes, and LateInitialize finishes the leader
 * setup. After setup, citizen count changes drive unlocking, activation, trait activation and
 * visuals through OnCitizenCountUpdated. Leisure need changes feed the recreation satisfaction
 * tribe status and telemetry. It also serves read-only views of relations, ideologies, preferences
 * and a per-frame map from structures to the citizens using them.
 */
using Newtonsoft.Json;
using PC.Actors;
using PC.Buildings;
using PC.Citizens.Needs;
using PC.Extensions;
using PC.GameEvents;
using PC.Hyperlinks;
using PC.Logistics;
using PC.Notifications;
using PC.Scenarios;
using PC.Traits;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Profiling;
using IXRANEX;
using Zenject;

namespace PC.Citizens
{
    /// <summary>
    /// A tribe is active while its citizens manager reports a positive total count. Being unlocked
    /// is a separate flag that only ever becomes true, the first time the count changes after
    /// setup.
    /// </summary>
    public class PCCitizenTribe : VMAssetInstance<PCCitizenTribeAsset, PCDataCitizenTribesTuple, PCCitizenTribe>, ITraitConditionTarget, ITraitHolder
    {
        /// <summary>
        /// Relations with other tribes, keyed by the other tribe; the level queries below read
        /// CurrentRelationLevel from these values.
        /// </summary>
        [SerializeField] private Dictionary<PCCitizenTribe, PCCitizenTribeRelation> Relations = new Dictionary<PCCitizenTribe, PCCitizenTribeRelation>();
        /// <summary>
        /// Collaborations with other tribes, keyed by the other tribe in the same way as Relations.
        /// </summary>
        [SerializeField] private Dictionary<PCCitizenTribe, PCCitizenTribeCollaboration> Collaborations = new Dictionary<PCCitizenTribe, PCCitizenTribeCollaboration>();
        /// <summary>
        /// Each sub-manager is created by Initialize with this tribe as its owner and is null until
        /// Initialize has run.
        /// </summary>
        [field: SerializeField, ReadOnly] public PCCitizenTribeLawManager TribeLawManager {get; private set;}

        [field: SerializeField, ReadOnly] public PCCitizenTribeCitizensManager TribeCitizensManager {get; private set;}
        [field: SerializeField, ReadOnly] public PCCitizenTribeLeaderManager TribeLeaderManager {get; private set;}
        [field: SerializeField, ReadOnly] public PCCitizenTribePresetDetails PresetDetails {get; private set;}
        [field: SerializeField, ReadOnly] public PCCitizenTribeStatusManager TribeStatusManager {get; private set;}
        [field: SerializeField, ReadOnly] public PCTraitsManagerTribe TribeTraitsManager {get; private set;}
        [field: SerializeField, ReadOnly] public PCCitizenTribeIdeologyManager TribeIdeologyManager {get; private set;}
        [field: SerializeField, ReadOnly] public PCCitizenTribeSkillsManager TribeSkills {get; private set;}
        [field: SerializeField, ReadOnly] public PCCitizenTribeUnrest TribeUnrest {get; private set;}
        [field: SerializeField, ReadOnly] public PCCitizenTribeExperience TribeExperience {get; private set;}
        
        /// <summary>
        /// Hash set of tribe possess - dislike to building mode
        /// </summary>
        [field: SerializeField] public HashSet<PCBuildingModeInstance> DislikedBuildingModes {get; private set;} = new HashSet<PCBuildingModeInstance>();

        /// <summary>
        /// Raised by InvokeNeedValueChanged for every need change, before any leisure-specific
        /// handling runs.
        /// </summary>
        public event Action<PCCitizenTribe, PCCitizenNeedInstance> EventNonSerializedNeedValueChanged;
        /// <summary>
        /// Raised when the active state flips in OnCitizenCountUpdated and also on every tribe
        /// leader change.
        /// </summary>
        [field: SerializeField] public event Action<PCCitizenTribe> EventActiveStateChanged;
        [field: SerializeField] public event Action<PCCitizenTribe> EventCitizenCountChanged;

        /// <summary>
        /// Used to recompute the tribe's leisure fulfillment percentage whenever a leisure need
        /// changes.
        /// </summary>
        [Inject] public PCCitizenInfluenceManager InfluenceManager;
        [Inject] private PC.Laws.PCLawManager LawManager;
        [Inject] protected PC.Quests.PCQuestManager QuestManager;

        [field: SerializeField] public Color MainColor { get; private set; }
        /// <summary>
        /// Flag that PrepareTribeToExile puts on the tribe before it forces the exile event to
        /// start.
        /// </summary>
        public const string IsObjectOfExileFlag = "IsObjectOfExile";
        public const string WasExiledFlag = "WasExiled";
        /// <summary>
        /// Event that PrepareTribeToExile forces to activate; the error message there uses this
        /// same id.
        /// </summary>
        public const string ExileTribeEventId = "Tribe_ExileTribe_H0";

        /// <summary>
        /// Active state recorded when the last change was handled, so OnCitizenCountUpdated reacts
        /// only to real flips between active and inactive.
        /// </summary>
        [SerializeField] private bool PrevActiveState;

        /// <summary>
        /// Lazily built set of actors affiliated with this tribe; it is not serialized and is
        /// dropped in OnDestroy.
        /// </summary>
        [JsonIgnore] private HashSet<PCActorInstance> _AffiliatedActorsHelper;

        /// <summary>
        /// Built on first access by scanning every actor for this tribe in its AffiliatedTribes,
        /// then the same set is returned on later calls without scanning again.
        /// </summary>
        public HashSet<PC.Actors.PCActorInstance> AffiliatedActors
        {
            get
            {
                if (_AffiliatedActorsHelper == null)
                {
                    _AffiliatedActorsHelper = new HashSet<PCActorInstance>();
                    foreach (PC.Actors.PCActorInstance actorInstance in ActorsManager.GetState().GetAllActorsList())
                    {
                        if (!actorInstance.AffiliatedTribes.Contains(this)) continue;
                        
                        _AffiliatedActorsHelper.Add(actorInstance);
                    }
                }

                return _AffiliatedActorsHelper;
            }
        }
        
        /// <summary>
        /// Injected like the others, but also serialized and hidden in the inspector.
        /// </summary>
        [SerializeField] [HideInInspector] [Inject] private PC.Citizens.Needs.PCCitizenNeedsDataManager NeedsDataManager;
        [Inject] private PCDefaults Defaults;
        [Inject] private PCScenarioManager ScenarioManager;
        [Inject] private PCHyperlinkManager HyperlinkManager;
        [Inject] private PCTelemetryManager TelemetryManager;
        [Inject] private PCGameEventsFlagsController GameEventsFlagsController;
        [Inject] private PCGameEventsManager EventsManager;
        [Inject] private PCCitizenTribePresetDetailsManager TribePresetDetailsManager;
        [Inject] private PCCitizenManager CitizenManager;
        [Inject] private PCActorsManager ActorsManager;
        [Inject] private PCNotificationManager NotificationManager;

        /// <summary>
        /// Suffix used when Initialize gets a null or empty suffix, so an asset id such as
        /// "Tribe_A" yields the tribe id "Tribe_A_0".
        /// </summary>
        private const string DefaultIdSuffix = "_0";

        /// <summary>
        /// Appended to the asset id to form GetId, so several tribes can share one asset while
        /// keeping distinct ids.
        /// </summary>
        [SerializeField] private string _IdSuffix = "";
        public bool AlreadyAppeared;
        public bool AlreadyAddedCitizens;
        /// <summary>
        /// Cleared for a starting tribe in a scenario available for show progression; while false,
        /// AddiotionalLeadersCount returns 0 instead of the asset value.
        /// </summary>
        [SerializeField] private bool ShouldHaveExtraLeaders = true;
        /// <summary>
        /// Index into the visual variants for tribes that share an ideology combination; -1 means
        /// none has been given yet, and SetTribeVisuals assigns one only once.
        /// </summary>
        [SerializeField] private int _TribeVisualIndex = -1;
        
        /// <summary>
        /// Most recent actively displayed leaders comment snippet
        /// </summary>
        public PCCitizenLeadersCommentSnippet ActiveSnippet;
        
        /// <summary>
        /// Satisfaction percentage step per level of the recreation related
        /// satisfaction status of the tribe
        /// </summary>
        private const int RecreationSatisfactionStatusThreshold = 15;

        /// <summary>
        /// Id of the recreation satisfaction status this tribe currently carries, or empty for
        /// none, kept so the old status can be removed before a new one is added.
        /// </summary>
        [SerializeField]
        private string CurrentStatusId = "";

        /// <summary>
        /// Cached result of GetId; Initialize resets it so a new suffix takes effect.
        /// </summary>
        [JsonIgnore] private string _CashedID;

        /// <summary>
        /// Pool of cleared citizen lists shared by every tribe, since it is static, so the
        /// structure cache can reuse lists between frames instead of allocating new ones.
        /// </summary>
        [JsonIgnore] private static List<List<PCCitizen>> _CitizenListsPool = new List<List<PCCitizen>>();

        /// <summary>
        /// Set from the active state in FinishInitialize, then set to true by any citizen count
        /// update.
        /// </summary>
        [field: SerializeField] [field: ReadOnly] public bool IsUnlocked { get; private set; }

        /// <summary>
        /// Structure to citizens map rebuilt at most once per frame by
        /// GetStructureInstanceToCitizensCache; not serialized.
        /// </summary>
        [JsonIgnore] [ReadOnly] private Dictionary<PCStructureInstance, List<PCCitizen>> StructureInstanceToCitizens_CachedValue = new Dictionary<PCStructureInstance, List<PCCitizen>>();
        /// <summary>
        /// Frame on which the map was last rebuilt; -1 never equals Time.frameCount, so the first
        /// call always rebuilds.
        /// </summary>
        [JsonIgnore] [ReadOnly] private int StructureInstanceToCitizens_Cached_FrameStamp = -1;

        public int AddiotionalLeadersCount => !ShouldHaveExtraLeaders ? 0 : Asset.Data.AddiotionalLeadersCount;

        /// <summary>
        /// Preset tribes take their materials, names, descriptions, emblems and activation event
        /// from the preset details asset, and other tribes from their own asset.
        /// </summary>
        public Material[] MaleColorMaterials => IsPreset ? PresetDetails.Asset.MaleColorMaterials : Asset.MaleColorMaterials;
        public Material[] FemaleColorMaterials => IsPreset ? PresetDetails.Asset.FemaleColorMaterials : Asset.FemaleColorMaterials;

        /// <summary>
        /// Fulfillment ids this tribe dislikes, filled from the asset by
        /// InitializeDislikedFulfillments; not serialized, so OnGameLoaded fills it again after a
        /// load.
        /// </summary>
        [JsonIgnore] private HashSet<string> _DislikedFulfillments = new HashSet<string>();

        public List<PCCitizen> Citizens => TribeCitizensManager.GetCitizens();

        public PCCitizenLeader TribeLeader => TribeLeaderManager.TribeLeader;

        public string ActivationEventID => IsPreset ? PresetDetails.Asset.Data.ActivationEventID : Asset.Data.ActivationEventID;
        
        public List<PCTraitInstance> GetOwnTraits() => TribeTraitsManager.OwnTraits;
        
        public Dictionary<PCDataTraitsTuple.EFunctionalType, List<PCTraitInstance>> AffectedByTraits() =>
            TribeTraitsManager.AffectedByTraits;

        /// <summary>
        /// True while the status manager holds the "BeingExiled" status.
        /// </summary>
        public bool WasExiled => TribeStatusManager.HasActiveStatus("BeingExiled");

        /// <summary>
        /// Returns false whenever the story expedition quest is inactive. With the quest active it
        /// returns true when this tribe's id equals the quest's factory tribe id; otherwise it
        /// returns true only while at most two active non-exiled tribes exist, so with three it
        /// returns false.
        /// </summary>
        public bool IsTribeFromFactoryWhileFactoryQuest()
        { 
            if (!QuestManager.GetState().IsStoryExpeditionQuestActive())
            {
                return false;
            }

            if (QuestManager.GetState().FactoryTribeID == GetId())
            {
                return true;
            }
            else if (CitizenManager.GetState().GetActiveNotExiledTribes().Count > 2)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets the id suffix and creates every sub-manager through GenericFactory with this tribe
        /// as owner, naming and initializing each one in turn. The order is fixed, so a manager
        /// created later can rely on the ones created before it, for example the citizens manager
        /// exists before statuses, traits, unrest, leader and ideology are initialized.
        /// </summary>
        public void Initialize(PCCitizenTribeAsset asset, string idSuffix = "")
        {
            Profiler.BeginSample("Base");
            base.Initialize(asset);
            // Runs right after base initialization, since it reads the asset's disliked
            // fulfillments through Asset.
            InitializeDislikedFulfillments();
            if (idSuffix.IsNullOrEmpty())
            {
                idSuffix = DefaultIdSuffix;
            }

            // Cleared before the suffix changes, so the next GetId builds the id with the new
            // suffix.
            _CashedID = null;
            _IdSuffix = idSuffix;
            Profiler.EndSample();
            
            Profiler.BeginSample("TribeSkills");
            TribeSkills = GenericFactory.Create<PCCitizenTribeSkillsManager>(this);
            TribeSkills.name = "TribeSkills";
            TribeSkills.Initialize(this);
            Profiler.EndSample();

            Profiler.BeginSample("TribeExperience");
            TribeExperience = GenericFactory.Create<PCCitizenTribeExperience>(this);
            TribeExperience.name = "Experience";
            TribeExperience.Initialize(this);
            Profiler.EndSample();
            
            Profiler.BeginSample("TribeLawManager");
            TribeLawManager = GenericFactory.Create<PCCitizenTribeLawManager>(this);
            TribeLawManager.name = "TribeLawManager";
            TribeLawManager.Initialize(this);
            Profiler.EndSample();

            Profiler.BeginSample("TribeCitizensManager");
            TribeCitizensManager = GenericFactory.Create<PCCitizenTribeCitizensManager>(this);
            TribeCitizensManager.name = "TribeCitizensManager";
            TribeCitizensManager.Initialize(this);
            Profiler.EndSample();
            
            Profiler.BeginSample("TribeStatuses");
            TribeStatusManager = GenericFactory.Create<PCCitizenTribeStatusManager>(this);
            TribeStatusManager.name = "TribeStatusManager";
            TribeStatusManager.Initialize(this);
            Profiler.EndSample();

            Profiler.BeginSample("TribeTraits");
            TribeTraitsManager = GenericFactory.Create<PCTraitsManagerTribe>(this);
            TribeTraitsManager.name = "TribeTraitsManager";
            TribeTraitsManager.Initialize(this);
            Profiler.EndSample();

            Profiler.BeginSample("Unrest");
            TribeUnrest = GenericFactory.Create<PCCitizenTribeUnrest>(this);
            TribeUnrest.name = "Unrest";
            TribeUnrest.Initialize(this);
            Profiler.EndSample();

            Profiler.BeginSample("TribeLeader");
            TribeLeaderManager = GenericFactory.Create<PCCitizenTribeLeaderManager>(this);
            TribeLeaderManager.name = "TribeLeaderManager";
            TribeLeaderManager.Initialize(this);
            // Removing the handler before adding it means a repeated subscription cannot leave the
            // handler attached twice.
            TribeLeaderManager.EventTribeLeaderChanged -= OnTribeLeaderChanged;
            TribeLeaderManager.EventTribeLeaderChanged += OnTribeLeaderChanged;
            Profiler.EndSample();

            Profiler.BeginSample("TribeIdeology");
            TribeIdeologyManager = GenericFactory.Create<PCCitizenTribeIdeologyManager>(this);
            TribeIdeologyManager.name = "TribeIdeologyManager";
            TribeIdeologyManager.Initialize(this);
            Profiler.EndSample();
        }

        /// <summary>
        /// Copies the first item of each disliked fulfillments tuple in the asset into the set; it
        /// adds to the existing set, so repeated calls do not create duplicates.
        /// </summary>
        private void InitializeDislikedFulfillments()
        {
            foreach (PCDataCitizenTribesTuple.DislikedFulfillmentsTuple dislikedFulfillmentsTuple in Asset.Data.DislikedFulfillments)
            {
                _DislikedFulfillments.Add(dislikedFulfillmentsTuple.Item1);
            }
        }

        /// <summary>
        /// Used for initialization that need to happen after the whole game state have been loaded and deserialized.
        /// </summary>
        public void FinishInitialize()
        {
            // Preset tribes skip citizen generation, scenario statuses and experience setup; every
            // tribe continues with disliked building modes and the active state.
            if (!IsPreset)
            {
                Profiler.BeginSample("CitizensGeneration");
                
                Profiler.BeginSample("Citizens");
                // A tribe starts with citizens when it is the selected starting tribe or, in a
                // scenario, when the scenario lists its asset id among its starting tribes.
                bool isSelectedStartingTribe = CitizenManager.SelectedStartingTribe == Asset ||
                                                            (ScenarioManager.ScenarioToRun && ScenarioManager.GetScenarioStartingTribesIds().Contains(GetAssetId()));

                // Only when neither a starting tribe is selected nor a scenario is running does
                // the asset's own IsStartingTribe flag decide.
                if (!isSelectedStartingTribe && CitizenManager.SelectedStartingTribe == null && !ScenarioManager.ScenarioToRun)
                {
                    isSelectedStartingTribe = Asset.Data.IsStartingTribe;
                }

                bool isAvailableForStoryProgression = false;
                if (ScenarioManager.ScenarioToRun)
                {
                    isAvailableForStoryProgression = ScenarioManager.ScenarioToRun.AvailableForShowProgression;
                }

                // Citizens are not generated while a PCArchTestController instance exists.
                if (!PCArchTestController.Instance)
                {
                    if (isSelectedStartingTribe)
                    {
                        // A scenario may give a starting population for this asset id; a result of
                        // 0, or no scenario at all, falls back to the asset value, so a scenario
                        // value of 0 cannot leave a starting tribe empty.
                        int initialCitizensCount = ScenarioManager.ScenarioToRun ? ScenarioManager.ScenarioToRun.GetInitialPopulationForStartingTribeById(GetAssetId()) : 0;
                        if(initialCitizensCount==0)
                        {
                            initialCitizensCount = Asset.Data.InitialPopulation;
                        }

                        if (ScenarioManager.ScenarioToRun && ScenarioManager.ScenarioToRun.AvailableForShowProgression)
                        {
                            ShouldHaveExtraLeaders = false;
                        }

                        // Citizens are added before CitizenCountUpdated is subscribed at the end
                        // of this method, so this first batch does not trigger the handler
                        // subscribed there.
                        TribeCitizensManager.AddCitizens(initialCitizensCount, null);
                        SetTribeVisuals();

                        if (isAvailableForStoryProgression)
                        {
                            TribeSkills.ResetAllSkills();
                        }
                    }
                }
                Profiler.EndSample();

                Profiler.BeginSample("Needs");
                // Initial statuses come only from a running scenario, as pairs of status id and a
                // value used as a fraction of citizens for statuses that are not tribe-wide.
                List<Tuple<string, float>> statusesList = ScenarioManager.ScenarioToRun ? ScenarioManager.ScenarioToRun.GetInitialStatusesForTribeById(GetAssetId()) : new List<Tuple<string, float>>(); 
                foreach (Tuple<string, float> statusTuple in statusesList)
                {
                    PCCitizenStatusInstance statusInstance = NeedsDataManager.GetStatusInstanceByID(statusTuple.Item1);
                    if (statusInstance)
                    {
                        // Tribe-wide statuses go to the status manager once, and the fraction is
                        // ignored for them.
                        if (statusInstance.IsTribeWide)
                        {
                            TribeStatusManager.AddTribeStatus(statusTuple.Item1);
                        }
                        else
                        {
                            // ToList copies the citizens, so shuffling picks random citizens
                            // without reordering the manager's list.
                            List<PCCitizen> citizens = Citizens.ToList();
                            citizens.Shuffle();

                            ((int)(citizens.Count * statusTuple.Item2)).Times(i =>
                            {
                                citizens[i].AddStatus(statusTuple.Item1, -1, true);
                            });
                        }
                    }
                }
                Profiler.EndSample();
                
                Profiler.BeginSample("TribeExperience");
                // Runs after the citizens and statuses above have been set up.
                TribeExperience.LateInitialize();
                Profiler.EndSample();

                Profiler.EndSample();
            }

            Profiler.BeginSample("DislikedFulfillments");
            // Every building mode that grants a bonus to a disliked fulfillment is added to
            // DislikedBuildingModes; an unknown fulfillment id only logs an error and is skipped.
            foreach (string fulfillmentId in DislikedFulfillments)
            {
                if (!NeedsDataManager.GetState().ActivitiesFulfillmentsByID.TryGetValue(fulfillmentId, out var fulfillment))
                {
                    Debug.LogError($"Fulfillment [{fulfillmentId}] do not exist");
                }
                else
                {
                    fulfillment.BuildingModeToBonus.ForEach(kvp => DislikedBuildingModes.Add(kvp.Key));
                }
            }
            Profiler.EndSample();
            
            Profiler.BeginSample("Relations");
            // Both flags take the active state after setup, so a tribe that begins with citizens
            // counts as unlocked and sends no join notification later.
            PrevActiveState = IsActive();
            IsUnlocked = PrevActiveState;

            TribeCitizensManager.CitizenCountUpdated += OnCitizenCountUpdated;
            Profiler.EndSample();
        }

        public void LateInitialize()
        {
            TribeLeaderManager.LateInitialize();
        }

        /// <summary>
        /// Flags the tribe as the object of exile, points the "Tribe_ExileTribe_H3" event at this
        /// tribe as the banished clan, and forces the exile event to activate. When the exile event
        /// is missing, only an error is logged and nothing is forced.
        /// </summary>
        public void PrepareTribeToExile()
        {
            GameEventsFlagsController.AddTribeFlag(this, IsObjectOfExileFlag);
            PCGameEventInstance pcGameEventInstance = EventsManager.GetState().GetEventByID(ExileTribeEventId);
            PCGameEventInstance eventNoExile = EventsManager.GetState().GetEventByID("Tribe_ExileTribe_H3");
            if (pcGameEventInstance != null)
            {
                eventNoExile.BanishedClan = this;
                EventsManager.GetState().TryForceEventActivation(pcGameEventInstance, out _);
            }
            else
            {
                Debug.LogError("There is no event with id [Tribe_ExileTribe_H0]");
            }
        }
        
        /// <summary>
        /// Takes a new preset details entry from the preset details manager for the given ideology
        /// combination; only preset tribes accept one, and any other tribe just logs an error.
        /// </summary>
        public void SetNewPresetDetails(EIdeologyCombinationType ideologyCombinationType)
        {
            if (IsPreset)
            {
                PresetDetails = TribePresetDetailsManager.GetState().PullOutPresetDetails(ideologyCombinationType);
            }
            else
            {
                Debug.LogError("Can't set preset for IsPreset = false tribes");
            }
        }

        private void OnTribeLeaderChanged(PCCitizenLeader leader)
        {
            EventActiveStateChanged?.Invoke(this);
        }

        /// <summary>
        /// The first update after setup on a tribe not yet unlocked sends a low-priority stackable
        /// "new clan joined" notification and refreshes the last unlock time before the tribe is
        /// marked unlocked. Only when the active state actually flips does it notify the citizen
        /// manager and listeners, set visuals, and either activate traits or deactivate traits and
        /// remove all statuses.
        /// </summary>
        private void OnCitizenCountUpdated()
        {
            if (!IsUnlocked)
            {
                PCNotificationLog log = NotificationManager.CreateNotificationObject<PCNotificationLog>(LocalizationStaticKeys.NOTIFICATIONS_NewClanJoined_Notification, EmblemIcon, ENotificationType.TribeJoined).AsLow().Stack(out PCNotificationStackableEntity stack).SetSource(this, stack);
                NotificationManager.SendLog(log);
                CitizenManager.GetState().RefreshLastTribeUnlockedTime();
            }
            IsUnlocked = true;
            EventCitizenCountChanged?.Invoke(this);
            bool isNowActive = IsActive();
            if (isNowActive != PrevActiveState)
            {
                CitizenManager.GetState().OnActiveTribesChanged();
                EventActiveStateChanged?.Invoke(this);
                SetTribeVisuals();
                if (isNowActive) 
                {
                    TribeTraitsManager.ActivateTraits();
                }
                else
                {
                    TribeTraitsManager.DeactivateTraits();
                    TribeStatusManager.RemoveAllStatuses();
                }
                // Stored last, so a later update with no change in the active state skips this
                // whole block.
                PrevActiveState = isNowActive;
            }
        }

        /// <summary>
        /// Adds up GetBackingPerTribe for each law in force for this tribe; with no such laws the
        /// result is 0.
        /// </summary>
        public int CalculateOverallLawBacking()
        {
            int res = 0;
            foreach (PC.Laws.PCLaw law in LawManager.GetState().LawsById.Values)
            {
                if (law.IsLawInForceForTribe(this))
                {
                    res += law.GetBackingPerTribe(this);
                }
            }
            
            return res;
        }

        /// <summary>
        /// Every need change is passed on to listeners. Leisure needs also recompute the leisure
        /// fulfillment percentage, refresh the recreation status and report a non-zero change to
        /// telemetry rounded to two decimals, so moving from 0.40 to 0.52345 reports 0.12 as the
        /// change and 0.52 as the total.
        /// </summary>
        public void InvokeNeedValueChanged(PCCitizenNeedInstance needInstance)
        {
            EventNonSerializedNeedValueChanged?.Invoke(this, needInstance);
            if (needInstance.IsLeisureNeed)
            {
                float currentLeisureFulfillmentPercentageBuffer = CurrentLeisureFulfillmentPercentage;
                CurrentLeisureFulfillmentPercentage = InfluenceManager.GetLeisureFulfillmentPercentage(this);
                RefreshRecreationSatisfactionStatus();
                float change = CurrentLeisureFulfillmentPercentage - currentLeisureFulfillmentPercentageBuffer;
                if (change != 0)
                {
                    CallTribeUpdateEventInTelemetry("RecreationSatisfaction", Mathf.Round(change * 100f) / 100f, Mathf.Round(CurrentLeisureFulfillmentPercentage * 100f) / 100f);
                }
            }
        }
        
        /// <summary>
        /// Refresh satisfaction status id based on CurrentLeisureFulfillmentPercentage which is based on leisure need satisfaction percentage.
        /// This is needed every time the satisfaction changes or node law expires/gets enacted
        /// </summary>
        public void RefreshRecreationSatisfactionStatus()
        {
            // Nothing changes when the wanted status id equals the stored one, so a repeated
            // refresh does not remove and add the same status again.
            string currentRecreationSatisfactionStatusId = GetStatusIdForRecreationSatisfaction();
            if (CurrentStatusId != currentRecreationSatisfactionStatusId)
            {
                if (!CurrentStatusId.IsNullOrEmpty())
                {
                    TribeStatusManager.RemoveTribeStatus(CurrentStatusId);
                }
                CurrentStatusId = currentRecreationSatisfactionStatusId;
                if (!currentRecreationSatisfactionStatusId.IsNullOrEmpty())
                {
                    TribeStatusManager.AddTribeStatus(currentRecreationSatisfactionStatusId);
                }
            }
        }
        
        /// <summary>
        /// Returns an empty id unless the "Law_of_Community_Node" law exists and is in force for
        /// this tribe.
        /// </summary>
        private string GetStatusIdForRecreationSatisfaction()
        {
            if (!LawManager.GetState().LawsById.TryGetValue("Law_of_Community_Node", out PC.Laws.PCLaw nodeLaw))
            {
                return "";
            }
            
            if (!nodeLaw.IsLawInForceForTribe(this))
            {
                return "";
            }
            
            // Fulfillment is turned into a whole percentage and divided by the 15 point step, so
            // 0.47 gives 47 / 15 = 3 and the id "RecreationSatisfactionLvl3", while 1.0 gives
            // level 6.
            int satisfactionState = (int)(100 * CurrentLeisureFulfillmentPercentage) / RecreationSatisfactionStatusThreshold;
            
            // Levels 0 and 1, meaning below 30 percent, give no status.
            if (satisfactionState < 2)
            {
                return "";
            }
            
            return $"RecreationSatisfactionLvl{satisfactionState}";
        }

        /// <summary>
        /// Sets different visuals (leader cape color, etc.) for tribes with the same ideology mix
        /// </summary>
        private void SetTribeVisuals()
        {
            // Visuals are chosen once, for an active tribe that has no index yet. The index is the
            // number of tribes with the same ideology combination that already have one, taken
            // modulo 2, so the first such tribe gets 0, the second 1 and the third 0 again.
            if (IsActive() && _TribeVisualIndex == -1)
            {
                int countOfSameIdeologyMix = CitizenManager.GetTribes().Count(t => t.GetIdeologyCombination().Equals(GetIdeologyCombination()) && t._TribeVisualIndex != -1);
                _TribeVisualIndex = countOfSameIdeologyMix % 2;
                if (Defaults.TribesVisualDefinition.TribeColorPerIdeologyCombinationType.TryGetValue(GetIdeologyCombination(),
                        out List<Color> colors))
                {
                    // The color comes from the defaults list for the combination at the chosen
                    // index; a list that is too short gives white, and a combination missing from
                    // the defaults leaves MainColor unchanged.
                    MainColor = colors.Count > _TribeVisualIndex ? colors[_TribeVisualIndex] : Color.white;
                }
            }
        }

        public int CitizenCountWithFulfilledLeisureNeed => Citizens.Count(c => c.IsLeisureNeedFulfilled());
        public int CitizenCountIdle => Citizens.Count(c => c.IsIdle());
        public bool IsFulfillmentDisliked(string fulfillmentId) => _DislikedFulfillments.Contains(fulfillmentId);
        public IReadOnlyCollection<string> DislikedFulfillments => _DislikedFulfillments;

        [field: SerializeField] [field: ReadOnly] public float CurrentLeisureFulfillmentPercentage { get; private set; }

        /// <summary>
        /// Scales the need change by the traits modifier for this fulfillment and rounds, so a
        /// modifier of 1.5 and a change of 10 give 15.
        /// </summary>
        public int GetTribeFulfillmentNeedChangeValue(string fulfillmentId, int needChange) => Mathf.RoundToInt(TribeTraitsManager.GetNeedChangeModifierByFulfillmentId(fulfillmentId) * needChange);

        /// <summary>
        /// Checks run in order of priority: a trait lock gives Blocked, even for a disliked
        /// fulfillment, then a dislike gives Dislike, a modifier of at least 1 gives Like, and
        /// anything else is Tolerable.
        /// </summary>
        public PCCitizenNeedsDataManager.ETribeFulfillmentPreferenceType GetTribeFulfillmentPreferenceType(PCCitizenFulfillmentInstance fulfillment)
        {
            string fulfillmentId = fulfillment.Data.ID;
            
            if (TribeTraitsManager.IsFulfillmentLocked(fulfillmentId))
            {
                return PCCitizenNeedsDataManager.ETribeFulfillmentPreferenceType.Blocked;
            }

            if (IsFulfillmentDisliked(fulfillmentId))
            {
                return PCCitizenNeedsDataManager.ETribeFulfillmentPreferenceType.Dislike;
            }

            if (TribeTraitsManager.GetNeedChangeModifierByFulfillmentId(fulfillmentId) >= 1)
            {
                return PCCitizenNeedsDataManager.ETribeFulfillmentPreferenceType.Like;
            }
            
            return PCCitizenNeedsDataManager.ETribeFulfillmentPreferenceType.Tolerable;
        }

        public bool IsActive()
        {
            return TribeCitizensManager.GetTotalCitizensCount(true) > 0;
        }

        public string GetName()
        {
            return GetNameKey().GetTranslationFromId();
        }

        /// <summary>
        /// Built from the asset id and the suffix once, then served from the cache until Initialize
        /// clears it.
        /// </summary>
        public string GetId()
        {
            if (_CashedID.IsNullOrEmpty())
            {
                _CashedID = Asset.Data.ID + _IdSuffix;
            }

            return _CashedID;
        }

        public string GetAssetId()
        {
            return Asset.Data.ID;
        }

        public int Tier => Asset.Data.Tier;

        public bool IsPreset => Asset.Data.IsPreset;

        public string GetNameKey()
        {
            return IsPreset ? PresetDetails.Asset.Data.NameKey : Asset.Data.NameKey;
        }

        public string GetDescription()
        {
            return GetDescriptionKey().GetTranslationFromId();
        }

        public string GetDescriptionKey()
        {
            return IsPreset ? PresetDetails.Asset.Data.DescriptionKey : Asset.Data.DescriptionKey;
        }

        public string[] TraitsList => Asset.Data.TraitsList;

        /// <summary>
        /// Citizens that this tribe assigns a higher satisfaction need to
        /// </summary>
        /// <returns> List of high need names </returns>
        public List<string> HighNeedsIds =>
            Asset.Data.HighNeeds.ToList();
        
        /// <summary>
        /// Keeps only the high needs that every citizen has unlocked; an empty tribe yields an
        /// empty list.
        /// </summary>
        public List<string> UnlockedHighNeedsIds =>
            HighNeedsIds.Where(DoCitizensHaveUnlockedNeed).ToList();

        public PCCitizenNeedsDataManager GetNeedsDataManager => NeedsDataManager;

        public List<PCCitizenSkillInstance> GetSkills() => TribeSkills.GetSkills();

        public PCCitizenSkillInstance GetSkill(string skillId) => TribeSkills.GetSkill(skillId);

        public Dictionary<PCCitizenTribe, PCCitizenTribeRelation> GetRelations()
        {
            return Relations;
        }

        /// <summary>
        /// Each relation level query scans all relations for an exact match of
        /// CurrentRelationLevel.
        /// </summary>
        public bool HasAnyRelationOfLevel(int lvl)
        {
            return Relations.Values.Any(relation => relation.CurrentRelationLevel == lvl);
        }
        
        public List<PCCitizenTribeRelation> GetRelationsWithLvl(int lvl)
        {
            return Relations.Values.Where(relation => relation.CurrentRelationLevel == lvl).ToList();
        }
        
        public List<PCCitizenTribe> GetTribesWithRelationLvl(int lvl)
        {
           return Relations.Where(relation => relation.Value.CurrentRelationLevel == lvl).Select(relation => relation.Key).ToList();
        }

        public Dictionary<PCCitizenTribe, PCCitizenTribeCollaboration> GetCollaborations()
        {
            return Collaborations;
        }

        public PCCitizenTribeCollaboration GetCollaboration(PCCitizenTribe tribe)
        {
            return Collaborations.Get(tribe);
        }

        /// <summary>
        /// Requires at least one citizen, because All alone is true on an empty list and would
        /// report the need unlocked for a tribe with no citizens.
        /// </summary>
        public bool DoCitizensHaveUnlockedNeed(string needId)
        {
            return Citizens.Count > 0 && Citizens.All(citizen => citizen.HasUnlockedNeed(needId));
        }

        public List<PCCitizenIdeologyInstance> GetIdeologies() => TribeIdeologyManager.GetIdeologies();
        
        public PCCitizenIdeologyInstance GetMainIdeology() => TribeIdeologyManager.GetMainIdeology();

        /// <returns> Main ideology first then Secondary. Doesn't contain Null entries </returns>
        public List<PCCitizenIdeologyInstance> GetIdeologiesAtDisplayOrder()
        {
            PCCitizenIdeologyInstance mainIdeology = TribeIdeologyManager.GetMainIdeology();
            PCCitizenIdeologyInstance secondIdeology = TribeIdeologyManager.GetSecondaryIdeology();
            if (!mainIdeology.ShouldBeDisplayedAsMain)
            {
                mainIdeology = TribeIdeologyManager.GetSecondaryIdeology();
                secondIdeology = TribeIdeologyManager.GetMainIdeology();
            }

            List<PCCitizenIdeologyInstance> res = new List<PCCitizenIdeologyInstance>() { mainIdeology, secondIdeology };

            res.RemoveAll(ideology => ideology == null);
            return res;
        }

        /// <summary>
        /// Joins the display-ordered ideology names with single spaces, for example a main and a
        /// secondary name give "Main Secondary".
        /// </summary>
        public string GetFullIdeologyName()
        {
            string[] names = Array.ConvertAll(GetIdeologiesAtDisplayOrder().ToArray(), ideology => ideology.GetName());
            return string.Join(" ", names);
        }

        public PCCitizenIdeologyInstance GetSecondaryIdeology() => TribeIdeologyManager.GetSecondaryIdeology();

        public EIdeologyCombinationType GetIdeologyCombination() => TribeIdeologyManager.IdeologyCombination;
        
        public bool HasRadicalIdeologyCombination => TribeIdeologyManager.HasRadicalIdeologyCombination;

        /// <summary>
        /// Tribes with visual index 1 show the secondary emblem, and all others, including those
        /// not yet given an index, show the main emblem.
        /// </summary>
        public Sprite EmblemIcon => _TribeVisualIndex == 1 ? SecondaryEmblemIconFromAsset : MainEmblemIconFromAsset;

        public Sprite MainEmblemIconFromAsset => IsPreset ? PresetDetails.Asset.GetEmblemIcon : Asset.GetEmblemIcon;

        public Sprite SecondaryEmblemIconFromAsset => IsPreset ? PresetDetails.Asset.GetSecondaryEmblemIcon : Asset.GetSecondaryEmblemIcon;

        /// <summary>
        /// Levels up the given skill through the skills manager and adds each trait id of the tier
        /// to the traits manager.
        /// </summary>
        public void UnlockExperienceTierUnlockables(PCCitizenTribeExperienceTier tier, string skillIdToLevelUp)
        {
            TribeSkills.UnlockExperienceTierSkill(skillIdToLevelUp);
            tier.TraitIds.ForEach(t => TribeTraitsManager.AddTrait(t, true));
        }
		
        /// <summary>
        /// Maps each structure a citizen occupies or is heading to onto the citizens there,
        /// rebuilding at most once per frame. A rebuild clears the previous lists and returns them
        /// to the shared pool, so the returned dictionary and its lists are reused and are only
        /// valid until the next frame that calls this method.
        /// </summary>
        public Dictionary<PCStructureInstance, List<PCCitizen>> GetStructureInstanceToCitizensCache()
        {
            if (StructureInstanceToCitizens_Cached_FrameStamp != Time.frameCount)
            {
                PrepareCache();
                foreach (PCCitizen pcCitizen in Citizens)
                {
                    PCStructureInstance currentlyOccupiedOrDestinationStructure = pcCitizen.GetCurrentlyOccupiedOrDestinationStructureInstance();
                    // Citizens with no current or destination structure are left out of the map.
                    if (currentlyOccupiedOrDestinationStructure)
                    {
                        if (!StructureInstanceToCitizens_CachedValue.TryGetValue(currentlyOccupiedOrDestinationStructure, out var listOfCitizens))
                        {
                            // Takes a pooled list from the end of the pool when one is available,
                            // which avoids shifting the remaining entries, and otherwise allocates
                            // a new list.
                            int poolSize = _CitizenListsPool.Count;
                            if (poolSize > 0)
                            {
                                listOfCitizens = _CitizenListsPool[poolSize - 1];
                                _CitizenListsPool.RemoveAt(poolSize - 1);
                            }
                            else
                            {
                                listOfCitizens = new List<PCCitizen>();
                            }
                            StructureInstanceToCitizens_CachedValue.Add(currentlyOccupiedOrDestinationStructure, listOfCitizens);
                        }
                        
                        listOfCitizens.Add(pcCitizen);
                    }
                }
            }

            StructureInstanceToCitizens_Cached_FrameStamp = Time.frameCount;
            return StructureInstanceToCitizens_CachedValue;
            
            void PrepareCache()
            {
                // The map can be null after OnDestroy, in which case it is created again instead
                // of being cleared.
                if (StructureInstanceToCitizens_CachedValue == null)
                {
                    StructureInstanceToCitizens_CachedValue = new Dictionary<PCStructureInstance, List<PCCitizen>>();
                }
                else
                {
                    foreach (List<PCCitizen> pcCitizens in StructureInstanceToCitizens_CachedValue.Values)
                    {
                        pcCitizens.Clear();
                        _CitizenListsPool.Add(pcCitizens);
                    }
                    StructureInstanceToCitizens_CachedValue.Clear();
                }
            }
        }

        public void ShowInTribePanel()
        {
            HyperlinkManager.RequestCustomHyperlinkActivation(PCDataHyperlinksTuple.EDestination.TribePanel, PCDataHyperlinksTuple.EChildDestination.Category,
                GetId());
        }

        public bool IsAffectedByTrait(PC.Traits.PCTraitInstance traitInstance)
        {
            return TribeTraitsManager.IsAffectedByTrait(traitInstance);
        }

        /// <summary>
        /// Refills the disliked fulfillments, which are not serialized, and lets the traits manager
        /// run its own load handling.
        /// </summary>
        public void OnGameLoaded()
        {
            InitializeDislikedFulfillments();
            TribeTraitsManager.OnGameLoaded();
        }

        /// <summary>
        /// Empties the pool of lists shared by every tribe; lists held in a tribe's current map are
        /// not affected.
        /// </summary>
        public static void ClearCitizensList()
        {
            _CitizenListsPool.Clear();
        }

        /// <summary>
        /// Drops event subscribers and the references this tribe holds before the base destruction
        /// runs.
        /// </summary>
        public override void OnDestroy()
        {
            EventNonSerializedNeedValueChanged = null;
            EventActiveStateChanged = null;
            EventCitizenCountChanged = null;
            Relations = null;
            Collaborations = null;
            StructureInstanceToCitizens_CachedValue = null;
            _AffiliatedActorsHelper = null;
            base.OnDestroy();
        }

        /// <summary>
        /// Sends a "tribe_update" event with the daytime, tribe id, value type, change and total,
        /// but only when the telemetry host is initialized and the change is not zero.
        /// </summary>
        public void CallTribeUpdateEventInTelemetry(string valueType, float changeValue, float totalValue)
        {
            if (!TelemetryManager.HostIsInitialized || changeValue == 0)
            {
                return;
            }

            object parameters = new
            {
                Daytime = TelemetryManager.Telemetry_Daytime,
                TribeId = GetId(),
                ValueType = valueType,
                ChangeValue = changeValue,
                TotalValue = totalValue,
            };

            TelemetryManager.TrySetEvent("tribe_update", parameters);
        }
    }
}
