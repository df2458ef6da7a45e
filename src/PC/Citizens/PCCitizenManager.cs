/*
 * Builds and holds the runtime registries of citizen skills, ideologies, leaders and tribes from
 * four configured asset sets, and answers lookups, counts, kills, need changes and event
 * forwarding over them. Initialize must run before LateInitialize. Initialize fills RuntimeState,
 * wires each tribe's events to private handlers that re-raise them through RuntimeState, and
 * chooses the starting, default and preferred tribes. LateInitialize then activates traits on the
 * starting tribes. A static instance pointer and a static flag that merges free-citizen-count
 * notifications live for the whole process and are reset when play starts. GetTribes and
 * GetTribesPresets hand out the state lists themselves, so changes to them change the state.
 */
using UnityEngine;
using System;
using System.Linq;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using System.Collections.Generic;
using PC.Actors;
using PC.Scenarios;
using IXRANEX;
using Zenject;
using PC.Buildings;
using PC.Citizens;
using PC.Citizens.Needs;
using PC.ContentLock;
using PC.Notifications;
using PC.UI;

namespace PC.Citizens
{
/// <summary>
/// Created as an editor asset. Serialized fields hold asset references. Zenject fills the injected
/// fields; a field marked Optional stays unfilled when no binding exists.
/// </summary>
[CreateAssetMenu(fileName = "PCCitizenManager", menuName = "PC/CitizenManager")]
    public class PCCitizenManager : PCManagerWithState<PCCitizenManagerState>, IModableManager
    {
        /// <summary>
        /// Set in Initialize and cleared in ResetStaticFieldsOnGameStart; the static Instance
        /// property reads it.
        /// </summary>
        private static PCCitizenManager _Instance;
        
        /// <summary>
        /// Reset to zero by Initialize and raised once per duplicated leader. It gives duplicates
        /// the id suffixes "_1", "_2", and so on, in creation order.
        /// </summary>
        [SerializeField] private int NumberOfGeneratedDuplicates;
        
        [SerializeField] private PCCitizenTribesAssetSet CitizenTribeAssetSet;
        [SerializeField] private PCCitizenSkillsAssetSet CitizenSkillAssetSet;
        [SerializeField] private PCCitizenIdeologiesAssetSet CitizenIdeologyAssetSet;
        [SerializeField] private PCCitizenLeadersAssetSet CitizenLeadersAssetSet;
        /// <summary>
        /// A lazy cache filled by GetOpposingIdeologiesByIdeologies. Each ideology appears at most
        /// once in it, either as a key or as a value.
        /// </summary>
        private Dictionary<PCCitizenIdeology, PCCitizenIdeology> OpposingIdeologiesByIdeologies = new();
        
        /// <summary>
        /// These fields are both serialized and injected, so the value may come from the asset or
        /// from the container.
        /// </summary>
        [SerializeField, Inject(Optional = true)] private PCBuildingManager BuildingManager;
        [SerializeField, Inject(Optional = true)] private PCClusterManager ClusterManager;
        [SerializeField, Inject(Optional = true)] private PCCitizenNeedsDataManager NeedsDataManager;
        [SerializeField, Inject(Optional = true)] private ITimeManager TimeManager;
        [Inject(Optional = true)] private IGameManager GameManager;
        [Inject] private PCDefaults Defaults;
        [Inject] private PCScenarioManager ScenarioManager;
        [SerializeField] private PCContentLockManager ContentLockManager;
        [Inject(Optional = true)] private INotificationManager NotificationManager;
        [Inject(Optional = true)] private PCActorsManager ActorsManager;
        /// <summary>
        /// Invoked from OnCitizenKilled whenever a removal leaves the global citizen list empty.
        /// </summary>
        [SerializeField] private VMEventVoid CoreEventAllCitizensHaveDied;
        
        /// <summary>
        /// Read during Initialize. When a scenario is set, Initialize passes it to the scenario and
        /// then clears it, so the later tribe selection takes the scenario branch instead.
        /// </summary>
        [NonSerialized] public PCCitizenTribeAsset SelectedStartingTribe;
        [NonSerialized] public PCCitizen HighlightedCitizenSlot;
        
        /// <summary>
        /// A static debounce flag: true while a delayed free-citizen-count event is pending.
        /// </summary>
        private static bool _DelayingFreeCitizenAmountChange;
        /// <summary>
        /// Unity runs this at subsystem registration, before scenes load. Resetting here means that
        /// entering play mode without a domain reload does not keep the previous session's instance
        /// or a stuck debounce flag.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticFieldsOnGameStart()
        {
            _DelayingFreeCitizenAmountChange = false;
            _Instance = null;
        }
        public static PCCitizenManager Instance => _Instance;

        /// <summary>
        /// Returns the four sets in a fixed order: tribes, skills, ideologies, leaders.
        /// </summary>
        public override List<VMAbstractAssetSet> GetAssetSets()
        {
            return new List<VMAbstractAssetSet> { CitizenTribeAssetSet, CitizenSkillAssetSet, CitizenIdeologyAssetSet, CitizenLeadersAssetSet };
        }
        
        /// <summary>
        /// These use null-conditional access, so they return null until RuntimeState exists.
        /// </summary>
        public PCCitizenScheduleManager ScheduleManager => RuntimeState?.ScheduleManager;
        public PCCitizenTribeRelationManager TribeRelationManager => RuntimeState?.TribeRelationManager;
        public PCCitizenInfluenceManager InfluenceManager => RuntimeState?.InfluenceManager;
        
        public PCCitizenTribesAssetSet CitizenTribeSet => CitizenTribeAssetSet;

        public PCCitizenIdeologiesAssetSet CitizenIdeologySet => CitizenIdeologyAssetSet;
        
        public PCCitizenSkillsAssetSet CitizenSkillsSet => CitizenSkillAssetSet;
        
        public PCCitizenLeadersAssetSet CitizenLeadersSet => CitizenLeadersAssetSet;
        
        public PCCitizenNeedsDataManager NeedDataManager => NeedsDataManager;

        /// <summary>
        /// Resolves the status by id through the needs data manager. A missing status counts as
        /// zero citizens.
        /// </summary>
        public int GetTotalCitizensWithActiveStatus(string statusId)
        {
            PCCitizenStatusInstance status = NeedDataManager.GetStatusInstanceByID(statusId);
            if (!status)
                return 0;
            return GetTotalCitizensWithActiveStatus(status);
        }
        
        /// <summary>
        /// Reads the count kept on the status instance rather than scanning citizens.
        /// </summary>
        public int GetTotalCitizensWithActiveStatus(PCCitizenStatusInstance status)
        {
            return status.CitizensWithStatus;
        }
        
        /// <summary>
        /// Unlike the overloads above, this one scans citizens of active tribes each call and
        /// counts those in the category.
        /// </summary>
        public int GetTotalCitizensCountWithActiveStatusCategory(PCCitizenStatusCategoryAsset category)
        {
            return GetTotalCitizensWithActiveStatusCategory(category).Count();
        }
        
        public IEnumerable<PCCitizen> GetTotalCitizensWithActiveStatusCategory(PCCitizenStatusCategoryAsset category)
        {
            return GetAllCitizensFromAllActiveTribes().Where((citizen) => citizen.HasStatusCategory(category));
        }
        
        /// <summary>
        /// Pairs each ideology with its registered opposite and returns one entry per pair.
        /// Example: A opposes B, B opposes A, and C names an unregistered D. Processing A adds A→B.
        /// B is skipped because its opposite A is already a key. C is skipped because D is missing.
        /// The result is {A: B}. Which member of a pair becomes the key depends on the iteration
        /// order of IdeologyById.
        /// </summary>
        public Dictionary<PCCitizenIdeology, PCCitizenIdeology> GetOpposingIdeologiesByIdeologies()
        {
            // A non-empty cache is returned as is. An empty result is rebuilt on every call.
            if (OpposingIdeologiesByIdeologies.Count > 0)
                return OpposingIdeologiesByIdeologies;
            
            var ideologies = GetState().IdeologyById;
            foreach (var ideology in ideologies.Values)
            {
                // An ideology whose opposing id is missing or not registered has no pair and is
                // skipped.
                var opposingIdeologyId = ideology.GetOpposingIdeologyId();
                if (string.IsNullOrEmpty(opposingIdeologyId) || !TryGetIdeologyById(opposingIdeologyId, out var opposingIdeology))
                    continue;

                // Skips the ideology if either side of the pair is already present as a key or a
                // value. This keeps a mutual pair from being stored twice in reverse.
                if (OpposingIdeologiesByIdeologies.ContainsKey(ideology) ||
                    OpposingIdeologiesByIdeologies.ContainsKey(opposingIdeology) ||
                    OpposingIdeologiesByIdeologies.ContainsValue(ideology) ||
                    OpposingIdeologiesByIdeologies.ContainsValue(opposingIdeology))
                {
                    continue;
                }

                OpposingIdeologiesByIdeologies.Add(ideology, opposingIdeology);
            }
            return OpposingIdeologiesByIdeologies;
        }
        
        public bool IsCitizenImmortal => RuntimeState.IsCitizenImmortal;

        private bool DelayingFreeCitizenAmountChange => _DelayingFreeCitizenAmountChange;

        /// <summary>
        /// Order matters here. Skills, ideologies and leaders are created first, then tribes, then
        /// relations. The scenario then sets up its starting tribes, tribe events are wired, and
        /// the starting and default tribes are chosen. Schedule and influence managers initialize
        /// last, once tribes exist.
        /// </summary>
        public void Initialize()
        {
            _Instance = this;

            // Starting from zero lets duplicate leader suffixes begin at "_1" in each session.
            NumberOfGeneratedDuplicates = 0;
            RuntimeState.Initialize();
            ScheduleManager.SetParent(this);
            InfluenceManager.SetParent(this);
            TribeRelationManager.SetParent(this);

            foreach (var skillAsset in CitizenSkillAssetSet.GetAssets())
            {
                var skill = GenericFactory.Create<PCCitizenSkill>(RuntimeState, "Skills");
                skill.Initialize(skillAsset);
                // Dictionary.Add throws when two skill assets yield the same id.
                RuntimeState.SkillsById.Add(skill.GetId(), skill);

                // If several skills have BonusToScavenging set, the last one in asset order is
                // kept.
                if (skill.Asset.Data.BonusToScavenging)
                {
                    RuntimeState.ScavengingSkill = skill;
                }
            }
            
            // Raised once all skills are registered, before ideologies, leaders or tribes exist.
            RuntimeState.InvokeEventSkillsInitialized();

            foreach (var ideologyAsset in CitizenIdeologyAssetSet.GetAssets())
            {
                var ideology = GenericFactory.Create<PCCitizenIdeology>(RuntimeState, "Ideologies");
                ideology.Initialize(ideologyAsset);
                RuntimeState.IdeologyById.Add(ideology.GetId(), ideology);
            }

            foreach (var leaderAsset in CitizenLeadersAssetSet.GetAssets())
            {
                var leader = GenericFactory.Create<PCCitizenLeader>(RuntimeState, "Leaders");
                leader.Initialize(leaderAsset);
                RuntimeState.LeadersById.Add(leader.GetId(), leader);
                // The usage counter is keyed by asset id, while LeadersById is keyed by instance
                // id. DuplicateLeader reads and bumps this counter.
                RuntimeState.LeadersUsageById.Add(leader.GetAssetId(), 0);
            }
            // Links leaders to actors now that every original leader is registered.
            RefreshLeadersVsActorsReferences();

            foreach (var tribeAsset in CitizenTribeAssetSet.GetAssets())
            {
                var tribe = GenericFactory.Create<PCCitizenTribe>(RuntimeState, "Tribes");
                tribe.Initialize(tribeAsset);
                RuntimeState.AddTribe(tribe);
            }

            // Runs only after every tribe has been added to the state.
            TribeRelationManager.Initialize();

            // Lets a running scenario set up its starting tribes with the chosen tribe and
            // difficulty. Clearing the selection afterwards keeps the selection below from using
            // it.
            if (ScenarioManager.ScenarioToRun != null)
            {
                ScenarioManager.ScenarioToRun.InitStartingTribes(SelectedStartingTribe, ScenarioManager.GetState().DifficultyLevel);
                SelectedStartingTribe = null;
            }

            foreach (var tribe in RuntimeState.Tribes)
            {
                tribe.FinishInitialize();
                
                // Removing each handler before adding it leaves exactly one subscription, even if
                // Initialize runs again on the same tribe objects.
                tribe.EventActiveStateChanged -= OnTribeActiveStatusChanged;
                tribe.EventActiveStateChanged += OnTribeActiveStatusChanged;

                PCCitizenTribeCitizensManager tribeCitizensManager = tribe.TribeCitizensManager;
                tribeCitizensManager.EventCitizenStatusChanged -= OnCitizenStatusChanged;
                tribeCitizensManager.EventCitizenStatusChanged += OnCitizenStatusChanged;
                tribe.TribeStatusManager.EventStatusChanged -= OnTribeStatusChanged;
                tribe.TribeStatusManager.EventStatusChanged += OnTribeStatusChanged;
                
                PCCitizenTribeSkillsManager skillsManager = tribe.TribeSkills;
                skillsManager.SkillPointsCountChangedAction -= OnSkillPointsCountChanged;
                skillsManager.SkillPointsCountChangedAction += OnSkillPointsCountChanged;
                skillsManager.SkillLevelChangedAction -= OnSkillLevelChangedAction;
                skillsManager.SkillLevelChangedAction += OnSkillLevelChangedAction;
                skillsManager.EventSkillsReduced -= OnTribeSkillReduced;
                skillsManager.EventSkillsReduced += OnTribeSkillReduced;

                tribe.TribeUnrest.EventUnrestChanged -= OnTribeUnrestChanged;
                tribe.TribeUnrest.EventUnrestChanged += OnTribeUnrestChanged;
            }

            // Selection falls through in this order: an explicit pick, then scenario tribes, then
            // already-active tribes, then tribes flagged as starting, then a random tribe given
            // immigrants, and finally the first tribe.
            if(RuntimeState.Tribes.Count > 0)
            {
                IReadOnlyList<PCCitizenTribe> listOfTribesToAdd = null;
  
                if (SelectedStartingTribe)
                {
                    // First throws if no runtime tribe was built from the selected asset.
                    listOfTribesToAdd = new List<PCCitizenTribe>
                    {
                        GetTribes().First(t => t.Asset == SelectedStartingTribe)
                    };
                }
                else if (ScenarioManager.ScenarioToRun)
                {
                    List<string> scenarioTribesIds = ScenarioManager.GetScenarioStartingTribesIds();
                    // FindAll keeps the order of the tribe list, not the order of the scenario
                    // ids, so the first matching tribe in state order becomes the default.
                    listOfTribesToAdd = new List<PCCitizenTribe>(GetTribes().FindAll(t => scenarioTribesIds.Contains(t.GetAssetId())));
                }
                else
                {
                    listOfTribesToAdd = GetActiveTribes();
                    if (listOfTribesToAdd.Count <= 0)
                        listOfTribesToAdd = GetTribes().Where(t => t.Asset.Data.IsStartingTribe).ToList();
                    
                    if (listOfTribesToAdd.Count <= 0)
                    {
                        var randomTribeCitizens = AddRandomTribe();
                        // The new citizens go to the first cluster. With no clusters they are
                        // created but not placed in any cluster.
                        ClusterManager.GetState().Clusters.FirstOrDefault()?.ClusterCitizenManager.AddCitizens(randomTribeCitizens);
                        listOfTribesToAdd = GetActiveTribes();
                        if (listOfTribesToAdd.Count <= 0)
                        {
                            // Tribes is non-empty in this branch, so FirstOrDefault yields a tribe
                            // here.
                            listOfTribesToAdd = new List<PCCitizenTribe> { GetTribes().FirstOrDefault() };
                        }
                    }
                }
                // This is reached when the scenario ids match no tribe.
                if (listOfTribesToAdd.IsNullOrEmpty())
                {
                    //there is no tribe ?? - situation should not happen
                    Debug.LogError("No starting tribe to activate!");
                }
                else
                {
                    RuntimeState.StartingTribes.AddRange(listOfTribesToAdd);
                    // The first chosen tribe becomes the default, and the preferred tribe starts
                    // equal to it.
                    RuntimeState.DefaultTribe = listOfTribesToAdd.First();
                    RuntimeState.PreferredTribe = RuntimeState.DefaultTribe; 
                }
            }
            else
            {
                Debug.LogError("PCCitizenManager.Initialize: no tribes assets!");
            }

            ScheduleManager.Initialize();
            InfluenceManager.Initialize();
            // The listener removes itself on first call, so it fires once per registration.
            GameManager.AddOnGameLateInitializedListener(OnGameLateInitialize);
        }

        /// <summary>
        /// Links each leader and its actor in both directions. A leader whose ActorID has no actor
        /// gets an error log and keeps its Actor unchanged.
        /// </summary>
        public void RefreshLeadersVsActorsReferences()
        {
            foreach (var leader in RuntimeState.LeadersById.Values)
            {
                if (!ActorsManager.TryGetActorInstanceWithId(leader.ActorID, out var actor))
                {
                    Debug.LogError($"There is no actor with actor id [{leader.ActorID}]. Check if ActorID for actor[{leader.GetId()}] is correct.");
                    continue;
                }
                actor.Leader = leader;
                leader.Actor = actor;
            }
        }

        /// <summary>
        /// The first use of a leader asset returns the original. Later uses build a new leader from
        /// the same asset with a suffixed id and a duplicated actor. Example: the usage count is 0,
        /// so the original is returned and the count becomes 1. On the next call the count is 1, so
        /// the duplicate counter becomes 1, a leader with suffix "_1" is made, and the count
        /// becomes 2.
        /// </summary>
        public PCCitizenLeader DuplicateLeader(PCCitizenLeader oldLeader)
        {
            PCCitizenLeader leader = oldLeader;
            // The indexer throws KeyNotFoundException if this asset id was never registered in
            // Initialize.
            if (RuntimeState.LeadersUsageById[leader.GetAssetId()] > 0)
            {
                PCCitizenLeader newLeader = GenericFactory.Create<PCCitizenLeader>(RuntimeState, "Leaders");
                NumberOfGeneratedDuplicates++;
                newLeader.Initialize(oldLeader.Asset, "_" + NumberOfGeneratedDuplicates);
                newLeader.Actor = ActorsManager.GetState().DuplicateActor(oldLeader.Actor);
                RuntimeState.LeadersById.Add(newLeader.GetId(), newLeader);
                leader = newLeader;
            }
            // Counted under the returned leader's asset id.
            RuntimeState.LeadersUsageById[leader.GetAssetId()]++;
            
            return leader;
        }

        public void InvokeTribeBuildingBlockageChange(PCCitizenTribe tribe, IReadOnlyCollection<string> blockedBuildingsIdsForTribe)
        {
            RuntimeState.InvokeEventTribeBuildingBlockageChanged(tribe,blockedBuildingsIdsForTribe);
        }

        /// <summary>
        /// Every tribe runs LateInitialize before any traits are activated. Only starting tribes
        /// get their traits activated.
        /// </summary>
        public void LateInitialize()
        {
            foreach (var tribe in RuntimeState.Tribes)
            {
                tribe.LateInitialize();
            }

            foreach (var startingTribe in RuntimeState.StartingTribes)
            {
                startingTribe.TribeTraitsManager.ActivateTraits();
            }

            // With more than one active tribe, the relationship panel lock is removed now.
            // Otherwise the code waits for relation level changes and retries then.
            if (!TryRemoveRelationshipContentLock())
            {
                GetState().TribeRelationManager.EventRelationsLevelChanged -= OnRelationshipLevelChanged;
                GetState().TribeRelationManager.EventRelationsLevelChanged += OnRelationshipLevelChanged;
            }
        }

        private void OnGameLateInitialize()
        {
            GameManager.RemoveOnGameLateInitializedListener(OnGameLateInitialize);
        }

        /// <summary>
        /// Rebinds the schedule manager, then notifies tribes, tribe presets and citizens, in that
        /// order, after a load.
        /// </summary>
        public void OnGameLoaded()
        {
            GenericFactory.Rebind(ScheduleManager);
            
            foreach (PCCitizenTribe tribe in RuntimeState.Tribes)
            {
                tribe.OnGameLoaded();
            }

            foreach (PCCitizenTribe tribe in RuntimeState.TribePresets)
            {
                tribe.OnGameLoaded();
            }

            foreach (PCCitizen citizen in RuntimeState.Citizens)
            {
                citizen.OnGameLoaded();
            }
        }

        /// <summary>
        /// Each new citizen is counted as homeless until something places it. No duplicate check is
        /// made. Both count events fire once per batch, even for an empty list.
        /// </summary>
        public void RegisterNewCitizens(List<PCCitizen> newCitizens)
        {
            foreach (PCCitizen citizen in newCitizens)
            {
                RuntimeState.Citizens.Add(citizen);
                RuntimeState.HomelessCitizens.Add(citizen);
            }
            RuntimeState.InvokeEventTotalCitizenCountChanged();
            RuntimeState.InvokeEventFreeCitizenCountChanged();
        }

        /// <summary>
        /// The kill count is capped at the candidate list size, and that cap is returned. Example:
        /// asking for 5 in a tribe of 3 gives 3 iterations and returns 3, even if an iteration
        /// finds no citizen. The expedition filter narrows only the list used for this cap; each
        /// victim is then picked through the tribe-level lookups below.
        /// </summary>
        public int KillCitizens(int countToKill, PCCitizenTribe tribe = null, bool invokeEvent = false, bool killedInGameEvent = false, bool ignoreExpeditionWorkers = false)
        {
            List<PCCitizen> citizensList = tribe == null
                ? RuntimeState.Citizens
                : tribe.Citizens;

            if (ignoreExpeditionWorkers)
            {
                citizensList = citizensList.Where(c => !c.Workplace ||
                                                       !(c.Workplace.GetWorkforceProvider() is PCMovingBuildingInstance))
                    .ToList();
            }

            int toKill = Mathf.Min(countToKill, citizensList.Count);
            toKill.Times(() =>
            {
                
                // Free citizens are taken first, scanning tribes in list order. Only when none is
                // free does the other kill selection apply.
                if (!TryGetFreeCitizen(tribe == null ? GetTribes() : new List<PCCitizenTribe> { tribe }, out PCCitizen citizenToKill))
                {
                    TryGetCitizenToKill(tribe == null ? GetTribes() : new List<PCCitizenTribe> { tribe }, out citizenToKill);
                }

                if (citizenToKill)
                {
                    Debug.Log("Citizen to kill: " + citizenToKill.ID);
                    citizenToKill.Kill(invokeEvent, killedInGameEvent,  killedInGameEvent);
                    
                } 
            });

            // One total-count event is raised for the whole batch, whatever invokeEvent was passed
            // to each Kill.
            if (toKill > 0)
            {
                //to update UI whenever killed citizens through events
                RuntimeState.InvokeEventTotalCitizenCountChanged();
            }

            return toKill;
        }

        /// <summary>
        /// The first tribe in order that yields a citizen supplies the result.
        /// </summary>
        public bool TryGetCitizenToKill(IEnumerable<PCCitizenTribe> allowedTribes, out PCCitizen citizen)
        {
            foreach (var tribe in allowedTribes)
            {
                if (tribe.TribeCitizensManager.TryGetCitizenToKill(out citizen)) return true;
            }
            
            citizen = null;
            return false;
        }

        public void OnCitizenKilled(PCCitizen citizen, bool isInvokingEvent = true, PCCitizenStatusInstance causeStatus = null)
        {
            // A death is counted only when the citizen was actually in the list and was not
            // exiled. A second call for the same citizen therefore adds no second death.
            if (RuntimeState.Citizens.Remove(citizen) && !citizen.WasExiled())
            {
                IncreaseCitizenDeaths(citizen, causeStatus);
            }
            
            RuntimeState.HomelessCitizens.Remove(citizen);
            
            // This fires on every call that leaves the list empty, not only on the transition to
            // empty.
            if (RuntimeState.Citizens.Count == 0 && CoreEventAllCitizensHaveDied != null)
            {
                CoreEventAllCitizensHaveDied.Invoke();
            }
            
            if (isInvokingEvent)
            {
                RuntimeState.InvokeEventTotalCitizenCountChanged();
            }
        }

        /// <summary>
        /// Clears the death counters kept for notifications, removes dead-citizen status from every
        /// created structure and resets each tribe's counters. It then raises a status change with
        /// no tribe and no category so listeners refresh.
        /// </summary>
        public void ResetCitizenDeathsForNotification()
        {
            RuntimeState.CitizenDeathsCountChangedAtTick = 0;
            RuntimeState.CanAutoRemoveDeathStatusInBuildings = true;
            RuntimeState.CauseStatusToDeathsCountForNotification.Clear();
            
            BuildingManager.GetState().CreatedStructures.Structures.ForEach(structure => structure.RemoveDeadCitizenStatus());
            GetTribes().ForEach(tribe => tribe.TribeCitizensManager.ResetCitizenDeathsForNotification());

            OnCitizenStatusChanged(null, null);
        }
        
        /// <summary>
        /// Per-cause counts and the timed death record are kept only when a cause is known. The
        /// last-change tick is updated for every counted death.
        /// </summary>
        private void IncreaseCitizenDeaths(PCCitizen citizen, PCCitizenStatusInstance causeStatusInstance)
        {
            if (causeStatusInstance != null)
            {
                // Example: two deaths caused by status S leave S mapped to 2.
                if (RuntimeState.CauseStatusToDeathsCountForNotification.ContainsKey(causeStatusInstance))
                {
                    RuntimeState.CauseStatusToDeathsCountForNotification[causeStatusInstance]++;
                }
                else
                {
                    RuntimeState.CauseStatusToDeathsCountForNotification.Add(causeStatusInstance, 1);
                }
                
                RuntimeState.CitizenDeathsOverTime.Add(new CitizenDeathData(causeStatusInstance.GetId(), TimeManager.CurrentTick));
            }
            
            RuntimeState.CitizenDeathsCountChangedAtTick = TimeManager.CurrentTick;
        }

        /// <summary>
        /// Returns null when the tribe has no free citizen. The debounced free-count event is
        /// scheduled only when a citizen was found.
        /// </summary>
        public PCCitizen TryGetFreeCitizen(PCCitizenTribe tribe)
        {
            if (tribe.TribeCitizensManager.TryGetFreeCitizen(out var citizen))
            {
                DelayFreeCitizenAmountchangedEvent();
            }
            return citizen;
        }

        public bool TryGetFreeCitizen(IEnumerable<PCCitizenTribe> allowedTribes, out PCCitizen citizen)
        {
            foreach (var tribe in allowedTribes)
            {
                if (tribe.TribeCitizensManager.TryGetFreeCitizen(out citizen))
                {
                    DelayFreeCitizenAmountchangedEvent();
                    return true;
                }
            }

            citizen = null;
            return false;
        }

        public int GetTotalCitizenCount()
        {
            return RuntimeState.Citizens.Count;
        }

        /// <summary>
        /// Scans the global citizen list and counts those reporting idle.
        /// </summary>
        public int GetIdleCitizenCount()
        {
            return RuntimeState.Citizens.Count(c => c.IsIdle());
        }

        /// <summary>
        /// Unlike GetTotalCitizenCount, this goes through every tribe, active or not, and is
        /// evaluated lazily on each enumeration.
        /// </summary>
        public IEnumerable<PCCitizen> GetAllCitizens()
        {
            return GetTribes().SelectMany(tribe => tribe.Citizens);
        }

        public void ToggleCitizensImmortality()
        {
            GetState().IsCitizenImmortal = !IsCitizenImmortal;
        }

        public bool TryGetIdeologyById(string id, out PCCitizenIdeology ideology)
        {
            return RuntimeState.IdeologyById.TryGetValue(id, out ideology);
        }

        public PCCitizenTribe GetDefaultTribe()
        {
            return RuntimeState.DefaultTribe;
        }

        public bool TryGetTribeById(string id, out PCCitizenTribe tribe)
        {
            return RuntimeState.TribesById.TryGetValue(id, out tribe);
        }

        /// <summary>
        /// Several runtime tribes can share one asset id, so this returns every match.
        /// </summary>
        public List<PCCitizenTribe> GetTribesByAssetIds(string id)
        {
            return RuntimeState.Tribes.FindAll(x => x.GetAssetId() == id).ToList();
        }

        /// <summary>
        /// Returns every leader built from the asset, original and duplicates alike.
        /// </summary>
        public List<PCCitizenLeader> GetLeaderByAssetIds(string id)
        {
            return RuntimeState.LeadersById.Values.ToList().FindAll(x => x.GetAssetId() == id).ToList();
        }

        public bool TryGetLeaderById(string id, out PCCitizenLeader leader)
        {
            return RuntimeState.LeadersById.TryGetValue(id, out leader);
        }

        public bool TryGetSkillById(string id, out PCCitizenSkill skill)
        {
            return RuntimeState.SkillsById.TryGetValue(id, out skill);
        }

        /// <summary>
        /// True as soon as any active tribe meets the skill level.
        /// </summary>
        public bool HasTribeWithSufficientSkillLvl(string skillId, int level)
        {
            return RuntimeState.Tribes.FirstOrDefault(tribe =>
                tribe.IsActive() && tribe.TribeSkills.HasSufficientSkillLvl(skillId, level)) != null;
        }

        /// <summary>
        /// Returns the live state list, so changes made by callers alter the registry. Use
        /// GetTribesListCopy to iterate while tribes change.
        /// </summary>
        public List<PCCitizenTribe> GetTribes()
        {
            return RuntimeState.Tribes;
        }

        public List<PCCitizenTribe> GetTribesListCopy()
        {
            return RuntimeState.Tribes.ToList();
        }

        public List<PCCitizenTribe> GetTribesPresets()
        {
            return RuntimeState.TribePresets;
        }

        public IReadOnlyList<PCCitizenTribe> GetActiveTribes()
        {
            return RuntimeState.GetActiveTribes();
        }
        
        public List<PCCitizenTribe> GetActiveTribesList()
        {
            return RuntimeState.GetActiveTribes();
        }

        /// <summary>
        /// Sorts the list returned by the state in place by ascending arrival tick. List.Sort is
        /// unstable, so tribes with equal ticks may come out in any order.
        /// </summary>
        public List<PCCitizenTribe> GetActiveTribesListSortedByArriveTick()
        {
            var activeTribes = RuntimeState.GetActiveTribes();
            
            activeTribes.Sort((tribe1, tribe2) => 
                tribe1.TribeCitizensManager.ArriveTick.CompareTo(tribe2.TribeCitizensManager.ArriveTick));

            return activeTribes;
        }

        public List<PCCitizenTribe> GetActiveTribesListCopy()
        {
            return RuntimeState.GetActiveTribes().ToList();
        }

        public List<PCCitizenTribe> GetCachedActiveTribesCopy()
        {
            return RuntimeState.CachedActiveTribes.ToList();
        }

        public HashSet<PCCitizenTribe> GetCachedActiveTribes()
        {
            return base.RuntimeState.CachedActiveTribes;
        }

        public HashSet<string> GetCachedActiveTribesIDs()
        {
            return base.RuntimeState.CachedActiveTribesIDs;
        }

        public HashSet<PCActorInstance> GetCachedAffiliatedActorsWithActiveTribes()
        {
            return base.RuntimeState.CachedAffiliatedActorsWithActiveTribes;
        }
        
        public List<PCCitizenTribe> GetActiveTribesWithHighPrioByResourceId(string resourceId)
        {
            return RuntimeState.GetActiveTribes()
                .Where(t => t.TribeTraitsManager.HighPriorityNeedResources.Contains(resourceId))
                .ToList();
        }

        /// <summary>
        /// Merges a burst of calls into one event. The first call sets the flag and schedules a
        /// callback after 0.05 seconds; calls before it fires return at once. Ignoring time scale
        /// lets the callback fire even when the game's time scale is zero.
        /// </summary>
        public void DelayFreeCitizenAmountchangedEvent()
        {
            if (_DelayingFreeCitizenAmountChange) return;
            _DelayingFreeCitizenAmountChange = true;

            LeanTween.delayedCall(0.05f, () =>
            {
                _DelayingFreeCitizenAmountChange = false;
                RuntimeState.InvokeEventFreeCitizenCountChanged();
            }).setIgnoreTimeScale(true);
        }

        /// <summary>
        /// A plain mean over active tribes, each weighted equally. Returns 0 when no tribe is
        /// active.
        /// </summary>
        public float GetCurrentAverageUnrest()
        {
            List<PCCitizenTribe> activeTribes = RuntimeState.GetActiveTribes();
            if (activeTribes.IsNullOrEmpty())
                return 0;
            
            return (float)activeTribes.Average(tribe => tribe.TribeUnrest.UnrestValue);
        }
        
        /// <summary>
        /// Returns number of citizens from semi random interval calculated from deviation calculated from ration of total citizens to brackets
        /// </summary>
        public int GetNextSemiRandomNumberOfCitizensForEncounter()
        {
            // Counts how many bracket thresholds the population reaches. Example: thresholds [10,
            // 30, 60] and 35 citizens give bracket 2. Suppose the encounter array holds 8 at index
            // 2 and the deviation array has two entries, the last being 0.25. The deviation index
            // is clamped to 1, giving a range of 6 to 10. Random.Range excludes its upper bound,
            // hence the +1.
            var totalCitizenCount = GetTotalCitizenCount();
            var totalBrackets = 0;
            for (int i = 0; i < Defaults.CommunityCitizensBrackets.Length; i++)
            {
                var threshold = Defaults.CommunityCitizensBrackets[i];
                if (totalCitizenCount < threshold)
                    break;

                totalBrackets++;
            }
            
            // Clamped to the encounter array. An empty array clamps the index to -1, and the
            // method returns 0.
            totalBrackets = Math.Min(totalBrackets, Defaults.EncounterCitizensPerCommunityBracket.Length - 1);
            if (totalBrackets < 0)
                return 0;
            
            int basicEncounterCitizens = Defaults.EncounterCitizensPerCommunityBracket[totalBrackets];
            
            // Clamped separately, so a shorter deviation array reuses its last entry. An empty one
            // means no deviation, and the result is exactly the base count.
            totalBrackets = Math.Min(totalBrackets, Defaults.MaximumPercentageEncounterCitizensDeviation.Length - 1);
            var deviationPercent = totalBrackets >= 0 ? Defaults.MaximumPercentageEncounterCitizensDeviation[totalBrackets] : 0f;

            // Convert.ToInt32 rounds to the nearest integer, with ties going to the even number.
            var lowerRange = System.Convert.ToInt32(basicEncounterCitizens - deviationPercent * basicEncounterCitizens);
            var upperRange = System.Convert.ToInt32(basicEncounterCitizens + deviationPercent * basicEncounterCitizens);
            return UnityEngine.Random.Range(lowerRange, upperRange + 1);
        }

        /// <summary>
        /// Each of these refresh methods builds the default tuple for one worksheet.
        /// RefreshAssetSet then refreshes only the set whose worksheet is listed.
        /// </summary>
        public void RefreshCitizenTribes()
        {
            RefreshAssetSet(GetDefaultRefreshTuple(CitizenTribeAssetSet.Data.WorksheetName));
        }

        public void RefreshCitizenIdeologies()
        {
            RefreshAssetSet(GetDefaultRefreshTuple(CitizenIdeologyAssetSet.Data.WorksheetName));
        }

        public void RefreshCitizenSkills()
        {
            RefreshAssetSet(GetDefaultRefreshTuple(CitizenSkillAssetSet.Data.WorksheetName));
        }

        public void RefreshCitizenLeaders()
        {
            RefreshAssetSet(GetDefaultRefreshTuple(CitizenLeadersAssetSet.Data.WorksheetName));
        }
        
        /// <summary>
        /// Each set is refreshed only if it is assigned and its worksheet is listed, using the
        /// additive flag given with that worksheet. Sets are checked in the order tribes,
        /// ideologies, skills, leaders, and a log line follows each successful refresh.
        /// </summary>
        public void RefreshAssetSet(List<Tuple<string, bool>> fileNamesWithIsAdditive)
        {
            if (CitizenTribeAssetSet && ShouldRefreshAssetSet(fileNamesWithIsAdditive, CitizenTribeAssetSet.Data.WorksheetName, out bool isCitizenTribesAdditive) && CitizenTribeAssetSet.RefreshDataSetWithAssets(isAdditive: isCitizenTribesAdditive))
            {
                UnityEngine.Debug.Log("Refresh successful!!!");
            }
            if (CitizenIdeologyAssetSet && ShouldRefreshAssetSet(fileNamesWithIsAdditive, CitizenIdeologyAssetSet.Data.WorksheetName, out bool isCitizenIdeologiesAdditive) && CitizenIdeologyAssetSet.RefreshDataSetWithAssets(isAdditive: isCitizenIdeologiesAdditive))
            {
                UnityEngine.Debug.Log("Refresh successful!!!");
            }
            if (CitizenSkillAssetSet && ShouldRefreshAssetSet(fileNamesWithIsAdditive, CitizenSkillAssetSet.Data.WorksheetName, out bool isCitizenSkillsAdditive) && CitizenSkillAssetSet.RefreshDataSetWithAssets(isAdditive: isCitizenSkillsAdditive))
            {
                UnityEngine.Debug.Log("Refresh successful!!!");
            }
            if (CitizenLeadersAssetSet && ShouldRefreshAssetSet(fileNamesWithIsAdditive, CitizenLeadersAssetSet.Data.WorksheetName, out bool isCitizenLeadersAdditive) && CitizenLeadersAssetSet.RefreshDataSetWithAssets(isAdditive: isCitizenLeadersAdditive))
            {
                UnityEngine.Debug.Log("Refresh successful!!!");
            }
        }

        public IEnumerable<PCCitizen> AddRandomTribe()
        {
            // Picks at random among tribes that are not active.
            var randomTribe = GetTribes().Except(GetActiveTribes()).GetRandomElement();

            // In preset debug mode, a preset pulled out of the available presets replaces the
            // random choice, even when one was found.
            if (GetState().DebugModePresetTribes)
            {
                var presetTribe = GetState().AvailableTribePresets.GetRandomElement();
                randomTribe = GetState().PullOutPresetTribe(presetTribe);
            }
            if (!randomTribe)
            {
                Debug.LogWarning("AddRandomTribe failed - no available Tribe");
                return new List<PCCitizen>();
            }


            Vector2Int minMaxImmigrantInGroup = Defaults.ImmigrantsGroupsSizes.GetRandomElement();
            // The integer Random.Range excludes y. Example: a group size of (2, 5) yields 2 to 4
            // immigrants, and (3, 3) yields 3.
            int amountOfImmigrants = UnityEngine.Random.Range(minMaxImmigrantInGroup.x, minMaxImmigrantInGroup.y);

            // Returns the created citizens without placing them; the caller must assign them, as
            // Initialize does with the first cluster.
            return randomTribe.TribeCitizensManager.AddCitizens(amountOfImmigrants);
        }
        
        /// <summary>
        /// The per-tribe variants work on any given tribe, active or not. The all-tribes variants
        /// cover active tribes only. "Basic" means needs not flagged IsHigh.
        /// </summary>
        public void SatisfyNeedInTribe(PCCitizenTribe tribe, string needId, int percentage = 100)
        {
            GetNeedsFromAllCitizensFromTribeById(tribe, needId).ForEach(n => n.SatisfyByPercentage(percentage));
        }

        public void SatisfyNeedInAllTribes(string needId, int percentage = 100)
        {
            GetNeedsFromAllCitizensFromAllActiveTribesById(needId).ForEach(n => n.SatisfyByPercentage(percentage));
        }

        public void SatisfyBasicNeedsInTribe(PCCitizenTribe tribe, int percentage = 100)
        {
            GetAllNeedsFromAllCitizensFromTribe(tribe).Where(n => !n.IsHigh).ForEach(n => n.SatisfyByPercentage(percentage));
        }

        public void SatisfyBasicNeedsInAllTribes(int percentage = 100)
        {
            GetAllNeedsFromAllCitizensFromAllActiveTribes().Where(n => !n.IsHigh).ForEach(n => n.SatisfyByPercentage(percentage));
        }

        public void SatisfyAllNeedsInTribe(PCCitizenTribe tribe, int percentage = 100)
        {
            GetAllNeedsFromAllCitizensFromTribe(tribe).ForEach(n => n.SatisfyByPercentage(percentage));
        }

        public void SatisfyAllNeedsInAllTribes(int percentage = 100)
        {
            GetAllNeedsFromAllCitizensFromAllActiveTribes().ForEach(n => n.SatisfyByPercentage(percentage));
        }

        public void TurnOffInTribe(PCCitizenTribe tribe, string needId)
        {
            GetNeedsFromAllCitizensFromTribeById(tribe, needId).ForEach(n => n.TurnOff());
        }

        public void TurnOffInAllTribes(string needId)
        {
            GetNeedsFromAllCitizensFromAllActiveTribesById(needId).ForEach(n => n.TurnOff());
        }

        public void TurnOnInTribe(PCCitizenTribe tribe, string needId)
        {
            GetNeedsFromAllCitizensFromTribeById(tribe, needId).ForEach(n => n.TurnOn());
        }

        public void TurnOnInAllTribes(string needId)
        {
            GetNeedsFromAllCitizensFromAllActiveTribesById(needId).ForEach(n => n.TurnOn());
        }

        public void UnlockNeedInTribe(PCCitizenTribe tribe, string needId)
        {
            GetNeedsFromAllCitizensFromTribeById(tribe, needId).ForEach(n => n.Unlock());
        }

        public void UnlockAllNeedsInTribe(PCCitizenTribe tribe)
        {
            tribe.Citizens.ForEach(citizen => citizen.NeedManager.UnlockAllNeeds());
        }

        public void UnlockAllNeedsInAllTribes()
        {
            GetAllCitizensFromAllActiveTribes().ForEach(citizen => citizen.NeedManager.UnlockAllNeeds());
        }

        /// <summary>
        /// Needs are matched by ID with ordinal, case-sensitive string equality. Each helper
        /// returns a fresh list, so applying changes does not alter the enumeration.
        /// </summary>
        private List<PCCitizenNeedInstance> GetAllNeedsFromAllCitizensFromTribe(PCCitizenTribe tribe)
        {
            return tribe.Citizens.SelectMany(c => c.NeedManager.Needs).ToList();
        }

        private List<PCCitizenNeedInstance> GetNeedsFromAllCitizensFromTribeById(PCCitizenTribe tribe, string needId)
        {
            return tribe.Citizens.SelectMany(c => c.NeedManager.Needs).Where(n => n.Data.ID.Equals(needId)).ToList();
        }

        private List<PCCitizenNeedInstance> GetAllNeedsFromAllCitizensFromAllActiveTribes()
        {
            return GetAllCitizensFromAllActiveTribes().SelectMany(c => c.NeedManager.Needs).ToList();
        }

        private List<PCCitizenNeedInstance> GetNeedsFromAllCitizensFromAllActiveTribesById(string needId)
        {
            return GetAllCitizensFromAllActiveTribes().SelectMany(c => c.NeedManager.Needs).Where(n => n.Data.ID.Equals(needId)).ToList();
        }

        private List<PCCitizen> GetAllCitizensFromAllActiveTribes()
        {
            return GetActiveTribes().SelectMany(tribe => tribe.Citizens).ToList();
        }

        /// <summary>
        /// Returns a dictionary of citizen data in (CitizenStatus, Count) mapping.
        /// </summary>
        public Dictionary<PCCitizenStatusInstance, int> GetCitizenStatusCountsInActiveTribesByStatus(bool excludeHighNeedStatus = false)
        {
            // Only living citizens of active tribes are counted.
            List<PCCitizen> citizens = GetActiveTribes().SelectMany(tribe => tribe.Citizens)
                .Where(citizen => citizen.IsAlive()).ToList();
            return GetStatusCountsFromCitizensByStatus(citizens, excludeHighNeedStatus);
        }

        /// <summary>
        /// Returns a dictionary of citizen data in (CitizenStatus, Count) mapping.
        /// </summary>
        public Dictionary<PCCitizenStatusInstance, int> GetCitizenStatusCountsInTribeByStatus(PCCitizenTribe tribe,
            bool excludeHighNeedStatus = false)
        {
            List<PCCitizen> citizens = tribe.Citizens.Where(citizen => citizen.IsAlive()).ToList();
            return GetStatusCountsFromCitizensByStatus(citizens, excludeHighNeedStatus);
        }

        /// <summary>
        /// Returns a dictionary of citizen data in (CitizenStatus, Count) mapping.
        /// </summary>
        public Dictionary<PCCitizenStatusInstance, int> GetStatusCountsFromCitizensByStatus(
            List<PCCitizen> citizens, bool excludeHighNeedStatus = false)
        {
            // A status is kept only if more citizens than this have it. Example: 40 citizens at 10
            // percent gives 4, so 5 or more are needed. The mortality category instead uses the
            // total notified deaths and needs at least MortalityNotificationThreshold. Distinct
            // removes instances reachable under several ids. Only the top five counts are kept, in
            // descending order.
            float minimumCount = citizens.Count * (Defaults.MinimumCitizensPercentToShowStatusBanner * 1.0f / 100.0f);
            return NeedsDataManager.GetState().StatusesDataByID.Values.Distinct()
                .Where(status => status.IsSome() && !status.IsTribeWide && status.CategoryAsset.HasFilter &&
                    (!excludeHighNeedStatus || (excludeHighNeedStatus && status.Data.Tier != PCDataCitizenStatusesTuple.ETier.High)))
                .Select(status => (status, (status.CategoryAsset == NeedDataManager.StatusCategoriesAssetSet.MortalityCategory) ? RuntimeState.SumOfDeathsCountForNotification : citizens.Count(citizen => citizen.HasStatus(status))))
                .Where(tuple => tuple.Item2 > (tuple.status.CategoryAsset ==
                    NeedDataManager.StatusCategoriesAssetSet.MortalityCategory
                        ? (this.Defaults.MortalityNotificationThreshold - 1)
                        : minimumCount)).OrderByDescending(tuple => tuple.Item2).Take(5)
                .ToDictionary(tuple => tuple.status, tuple => tuple.Item2);
        }

        /// <summary>
        /// Returns a new list sorted by Weight, highest first; the input list stays unchanged.
        /// </summary>
        public List<PCCitizenStatusInstance> ConvertCitizenStatusInstancesToSortedList(List<PCCitizenStatusInstance> citizenStatusInstances)
        {
            var sorted = new List<PCCitizenStatusInstance>();
            sorted.AddRange(citizenStatusInstances);
            sorted.Sort((a, b) =>
            {
                int weightA = a.Data.Weight;
                return b.Data.Weight.CompareTo(weightA);
            });
            return sorted;
        }

        /// <summary>
        /// Averages per-tribe averages, so a small tribe weighs as much as a large one. Returns 0
        /// with no active tribes.
        /// </summary>
        public float GetAverageNeedValueChange(string needId)
        {
            return GetActiveTribes().Count <= 0 ? 0 : GetActiveTribes().Average(tribe => tribe.TribeCitizensManager.GetAverageNeedValueChange(needId));
        }

        public int GetAverageFulfillmentNeedChange(string fulfillmentId, int needChange)
        {
            // With no active tribes, needChange is returned unchanged. Otherwise the mean is
            // rounded with Mathf.RoundToInt, where ties go to even: 3.5 becomes 4 and 2.5 becomes
            // 2.
            return Mathf.RoundToInt((float)(GetActiveTribes().Count > 0 ? GetActiveTribes().Average(tribe => tribe.GetTribeFulfillmentNeedChangeValue(fulfillmentId, needChange)) : needChange));
        }

        public List<PCCitizenTribe> GetTribesAllowedInBuilding(string buildingId)
        {
            // Covers every tribe, not only active ones.
            return GetTribes().Where(t => !t.TribeTraitsManager.BlockedInBuildings.Contains(buildingId)).ToList();
        }

        public List<PCCitizen> GetResidents(PCBuildingFunctionCitizenShack shack)
        {
            return GetSameResidenceCitizens(shack.CitizensHolderModule);
        }
        
        public List<PCCitizen> GetResidents(IPCBuildingFunctionModuleShelterCitizensHolderProvider shelter)
        {
            return GetSameResidenceCitizens(shelter.CitizensHolderModule);
        }

        /// <summary>
        /// Scans citizens of every tribe and keeps those whose residence is this exact holder
        /// module.
        /// </summary>
        private List<PCCitizen> GetSameResidenceCitizens(PCBuildingFunctionModuleCitizensHolder module)
        {
            return GetAllCitizens().Where(citizen => citizen.Residence == module).ToList();
        }
        
        /// <summary>
        /// These handlers re-raise tribe-level events on RuntimeState, so listeners subscribe once
        /// to the state instead of to each tribe.
        /// </summary>
        private void OnTribeActiveStatusChanged(PCCitizenTribe tribe)
        {
            RuntimeState.InvokeEventTribeActiveStatusChanged(tribe);
        }

        private void OnCitizenStatusChanged(PCCitizenTribe tribe, PCCitizenStatusInstance statusInstance)
        {
            RuntimeState.InvokeEventCitizenStatusChanged(tribe, statusInstance?.CategoryAsset);
        }
        
        private void OnTribeStatusChanged(PCCitizenTribe tribe, PCCitizenTribeStatusInstance statusInstance)
        {
            RuntimeState.InvokeEventTribeStatusChanged(tribe);
        }
        
        private void OnSkillPointsCountChanged()
        {
            RuntimeState.InvokeEventSkillPointsCountChanged();
        }

        public void NotifySickCitizensChanged()
        {
            RuntimeState.InvokeEventSickCitizenChanged();
        }

        private void OnTribeSkillReduced(PCCitizenTribe tribe, PCCitizenSkillInstance skillInstance)
        {
            RuntimeState.InvokeEventTribeSkillReduced(tribe, skillInstance);

        }

        private void OnSkillLevelChangedAction()
        {
            RuntimeState.InvokeEventSkillLevelChanged();
        }

        /// <summary>
        /// Besides forwarding, re-sorts or resolves the unrest crisis task based on the value that
        /// changed.
        /// </summary>
        private void OnTribeUnrestChanged(PCCitizenTribe tribe, int unrestValue)
        {
            RuntimeState.InvokeEventTribeUnrestChanged(tribe, unrestValue);
            RefreshUnrestCrisisTask(unrestValue);
        }

        /// <summary>
        /// The relationship panel lock is removed once more than one tribe is active.
        /// </summary>
        private bool TryRemoveRelationshipContentLock()
        {
            if (GetActiveTribes().Count <= 1)
                return false;
            
            ContentLockManager.RemoveContentLock(PCContentLockManagerState.EContentLockType.RelationshipPanel);
            return true;
        }

        private void OnRelationshipLevelChanged(PCCitizenTribeRelation relation)
        {
            // Once the lock is removed the handler unsubscribes, so later relation changes no
            // longer try again.
            if (TryRemoveRelationshipContentLock())
            {
                GetState().TribeRelationManager.EventRelationsLevelChanged -= OnRelationshipLevelChanged;
            }
        }

        public List<PCCitizenTribeAsset> GetStartingTribes()
        {
            // A scenario's non-empty list of allowed main tribes takes priority. Otherwise every
            // non-preset tribe at or below the second tier is offered.
            if(ScenarioManager != null && ScenarioManager.ScenarioToRun != null && ScenarioManager.ScenarioToRun.Asset.Data.AvailableStartingMainTribes != null && ScenarioManager.ScenarioToRun.Asset.Data.AvailableStartingMainTribes.Length > 0)
                return CitizenTribeSet.GetAssets().Where(t => ScenarioManager.ScenarioToRun.Asset.Data.AvailableStartingMainTribes.Contains(t.Data.ID)).ToList();

            return CitizenTribeSet.GetAssets().Where(t => !t.Data.IsPreset && t.Data.Tier <= PCCitizenTribeAsset.Tier.SecondTier).ToList();
        }

        /// <summary>
        /// Does nothing when no stacked unrest crisis task exists. The check uses the changed
        /// tribe's value, but the result applies to all entities of the task.
        /// </summary>
        public void RefreshUnrestCrisisTask(int unrestValue)
        {
            PCNotificationTask task = NotificationManager.TryGetStackedTaskByNotificationType(ENotificationType.UnrestCrisis);
            if (!task)
                return;
            
            // Above 50 the entities are re-sorted by current unrest, highest first. At 50 or
            // below, entities whose tribe unrest is at most 50 are solved. The callback then
            // resets the text if the task still exists and is stackable.
            if (unrestValue > 50)
            {
                task.ReorderEntities(taskEntities =>
                    taskEntities.OrderByDescending(entity =>entity.SourceData.Tribe.TribeUnrest.UnrestValue).ToList());
            }
            else
            {
                task.TrySolve((sourceData => sourceData.Tribe.TribeUnrest.UnrestValue <= 50), () =>
                {
                    if (task && task.IsStackable)
                    {
                        task.SetText(LocalizationStaticKeys.LOGS_Task_UnrestCrisis);
                    }
                });
            }
        }
    }
}
