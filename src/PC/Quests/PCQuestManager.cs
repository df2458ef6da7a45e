/*
 * Drives quest selection for the game: it builds runtime quests from the quest asset set, filtered
 * by the running scenario, and then, on each time-manager tick, decides whether to start one. A
 * tick checks, in order, the debug and blocked gates, a quest queued by ID, standard quests, law
 * promise quests and need promise quests, and stops at the first that starts. Onboarding sequences
 * for early story quests are triggered from tick counters held in the shared state. Condition code
 * also calls the manager for resource and population counts, taking values saved for a quest
 * before live values. Initialize must run before LateInitialize and before any ticks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using PC.Citizens;
using PC.Conditions;
using PC.GameEvents;
using PC.Laws;
using PC.Onboarding;
using PC.Scenarios;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Serialization;
using IXRANEX;
using Zenject;
using Random = UnityEngine.Random;

namespace PC.Quests
{
    [CreateAssetMenu(fileName = "PCQuestManager", menuName = "PC/Quests/QuestManager")]
    public class PCQuestManager : PCManagerWithState<PCQuestManagerState>, ITimeClient, IModableManager
    {
        [Inject] private PCOnboardingSequenceManager OnboardingSequenceManager;

        [Inject] private ITimeManager TimeManager;
        [Inject] private PCCitizenManager CitizenManager;
        [Inject] private PCDefaults Defaults;
        [Inject] private PCLawManager LawManager;
        [Inject] private PCResourceManager ResourceManager;
        [Inject] private PCScenarioManager ScenarioManager;
        [Inject] private PCConditionManager ConditionManager;
        [Inject] private PCGameEventsManager EventsManager;
        [SerializeField][FormerlySerializedAs("QuestAssetSet")] private PCQuestAssetSet _QuestAssetSet;
        public PCQuestAssetSet QuestAssetSet => _QuestAssetSet;
        public bool DebugMode;

        public const string Quest_StoryExpeditionID = "Quest_StoryExpedition";
        /// <summary>
        /// Fixed list of story quest IDs; it is read-only, so it cannot be changed at runtime.
        /// </summary>
        private static readonly ReadOnlyCollection<string> EssentialQuestsIds = new ReadOnlyCollection<string>(new List<string>()
        {
            "Quest_StoryIntroduction",
            "Quest_StoryLaw",
            "Quest_StoryWarehouse",
            Quest_StoryExpeditionID
        });
        /// <summary>
        /// Passed to the time manager as this client's tick frequency when it registers in
        /// Initialize.
        /// </summary>
        private const int OnTickFrequency = 1;

        public override List<VMAbstractAssetSet> GetAssetSets()
        {
            return new List<VMAbstractAssetSet>() { QuestAssetSet };
        }

        /// <summary>
        /// Builds one PCQuest per quest asset and registers this manager for ticks. Without a
        /// scenario, every asset is added to both the normal list and the skipped list.
        /// </summary>
        public void Initialize()
        {
            foreach (var asset in _QuestAssetSet.GetAssets())
            {
                if (asset == null)
                {
                    Debug.LogError($"There is a null entry in Assets list of {_QuestAssetSet.name} asset. Please make sure you have saved and commited every change made in Unity Editor.");
                    continue;
                }
                
                // Every check below treats a missing scenario as a match, so all quests are
                // accepted when no scenario is set.
                PCScenario scenario = ScenarioManager ? ScenarioManager.ScenarioToRun : null;
                bool mainQuestConditionOk = scenario ? scenario.AvailableQuests.Intersect(asset.Data.Tag).Count() > 0 : true;
                bool idQuestConditionOk = scenario ? scenario.AvailableQuests.Contains(asset.Data.ID) : true;
                // A quest matches a scenario list by a shared tag or by its exact ID; either one
                // is enough.
                bool normalQuestConditionOk = mainQuestConditionOk || idQuestConditionOk;
                bool skippedMainQuestConditionOk = scenario ? scenario.AddFlagsFromQuests.Intersect(asset.Data.Tag).Count() > 0 : true;
                bool skippedIdQuestConditionOk = scenario ? scenario.AddFlagsFromQuests.Contains(asset.Data.ID) : true;
                bool skippedQuestConditionOk = skippedMainQuestConditionOk || skippedIdQuestConditionOk;
                
                // One quest instance can go into both lists. For example, a quest whose ID is
                // listed in both AvailableQuests and AddFlagsFromQuests is added as a normal quest
                // and as a skipped quest.
                if (normalQuestConditionOk || skippedQuestConditionOk)
                {
                    PCQuest quest = GenericFactory.Create<PCQuest>(RuntimeState, "Quests");
                    quest.Initialize(asset);
                    if (normalQuestConditionOk)
                    {
                        RuntimeState.AddQuest(quest);
                    }
                    if (skippedQuestConditionOk)
                    {
                        RuntimeState.AddSkippedQuest(quest);
                    }
                }
            }
            
            // Runs only after every quest has been added, so the state's own setup sees the full
            // lists.
            RuntimeState.Initialize();
            
            // When the arch test controller is present, the manager returns before registering
            // with the time manager, so OnTick is not driven by time.
            if(PCArchTestController.Instance)
            {
                return;
            }
            //Register in the Time Manager - execute quest manager sequence.
            TimeManager.RegisterClient(this, OnTickFrequency);
        }

        /// <summary>
        /// Gives each promise quest its requested law, when its main success target ID is a known
        /// law.
        /// </summary>
        public void LateInitialize()
        {
            foreach (PCQuest quest in RuntimeState.Quests)
            {
                if (quest.IsPromiseQuest)
                {
                    SetRequestedLawForQuest(quest);
                }
            }
        }
    
        /// <summary>
        /// Each early return ends the tick. When a queued, standard or law promise quest starts,
        /// that tick skips the onboarding check and both counter increments. A need promise quest
        /// does not return, so its tick still counts.
        /// </summary>
        public void OnTick(int tickFrequency)
        {
            if (GetState().DebugModeState != PCQuestManagerState.QuestManagerDebugModeType.Default)
            {
                return;
            }

            if (GetState().QuestsBlocked)
            {
                return;
            }

            // A quest queued by ID goes before every other check, and the queue is cleared whether
            // the quest is found or not.
            if (!GetState().QuestIDToStartASAP.IsNullOrEmpty())
            {
                if (!GetState()._QuestsById.TryGetValue(GetState().QuestIDToStartASAP, out PCQuest quest))
                {
                    Debug.LogError("No quest with id [" + GetState().QuestIDToStartASAP + "]");
                    GetState().QuestIDToStartASAP = "";
                    return;
                }
                // If the normal start attempt fails, the quest is started anyway and then given an
                // actor if it needs one.
                if (!quest.TryStartQuest())
                {
                    quest.StartQuest();
                    quest.AssignActorIfNeeded();
                }
                GetState().QuestIDToStartASAP = "";
                return;
            }

            // A counter of zero lets the standard check run right away, outside the usual
            // schedule.
            if (GetState().TicksSinceLastQuestEnded == 0 || TimeManager.ShouldTriggerAtCurrentTick(Defaults.FirstQuestHardCheckTicks(), Defaults.Data.StandardQuestCheckTime))
            {
                SetReadyRepeatableQuestsAsActive();
            
                if (TryStartStandardQuest())
                {
                    return;
                }
            }

            // Law promise quests use their own schedule, and none is attempted while the
            // law-promise lag is on.
            if(TimeManager.ShouldTriggerAtCurrentTick(Defaults.Data.FirstLeaderLawsQuestCheckTime, Defaults.Data.StandardLeaderLawsQuestCheckTime)
               && !EventsManager.GetState().LagsController.IsLagOn(GameEventsLagType.LawPromiseQuestLag))
            {
                if (TryStartPromiseQuest(PromiseQuestType.Law))
                {
                    return;
                }
            }

            if(TimeManager.ShouldTriggerAtCurrentTick(Defaults.Data.FirstLeaderNeedsQuestCheckTime, Defaults.Data.StandardLeaderNeedsQuestCheckTime)
               && !EventsManager.GetState().LagsController.IsLagOn(GameEventsLagType.NeedPromiseQuestLag))
            {
                TryStartPromiseQuest(PromiseQuestType.Need);
            }
            
            TriggerOnboarding();

            ++GetState().TicksSinceLastQuestEnded;
            ++GetState().TicksSinceLastEvent;
        }

        /// <summary>
        /// Each check fires only on the tick where TicksSinceLastEvent equals its number exactly
        /// (2, 4 or 14). It looks at the most recently added active or succeeded quest instance.
        /// The check at 14 uses succeeded quests, and its summary sequence passes an extra true
        /// flag.
        /// </summary>
        private void TriggerOnboarding()
        {
            if (GetState().TicksSinceLastEvent == 2 && !GetState().ActiveQuestInstances.IsNullOrEmpty())
            {
                var lastQuest = GetState().ActiveQuestInstances.Last();
                if (lastQuest != null && lastQuest.Quest.Asset.Data.ID == "Quest_StoryLaw")
                {
                    OnboardingSequenceManager.GetState().TryTriggerSequenceById(PCDataOnboardingSequenceTuple.EStartingIDKey.Seq_Laws_LawCommiteeButton);
                }
                if (lastQuest != null && lastQuest.Quest.Asset.Data.ID == "Quest_StoryWarehouse")
                {
                    OnboardingSequenceManager.GetState().TryTriggerSequenceById(PCDataOnboardingSequenceTuple.EStartingIDKey.Seq_TechTree_Button);
                }
            }
            if (GetState().TicksSinceLastEvent == 4 && !GetState().ActiveQuestInstances.IsNullOrEmpty())
            {
                var lastQuest = GetState().ActiveQuestInstances.Last();
                if (lastQuest != null && lastQuest.Quest.Asset.Data.ID == "Quest_StoryIntroduction")
                {
                    OnboardingSequenceManager.GetState().TryTriggerSequenceById(PCDataOnboardingSequenceTuple.EStartingIDKey.Seq_ScavengeExplore_01);
                }
            }
            if (GetState().TicksSinceLastEvent == 14 && !GetState().SucceededQuestInstances.IsNullOrEmpty())
            {
                var lastQuest = GetState().SucceededQuestInstances.Last();
                if (lastQuest != null && lastQuest.Quest.Asset.Data.ID == "Quest_StoryIntroduction")
                {
                    OnboardingSequenceManager.GetState().TryTriggerSequenceById(PCDataOnboardingSequenceTuple.EStartingIDKey.Seq_Quest_QuestSummary, true);
                }
                if (lastQuest != null && lastQuest.Quest.Asset.Data.ID == "Quest_StoryTents")
                {
                    OnboardingSequenceManager.GetState().TryTriggerSequenceById(PCDataOnboardingSequenceTuple.EStartingIDKey.Seq_Buildings_BuildingPanelButton);
                }
            }
        }

        /// <summary>
        /// Picks one random eligible non-promise quest and starts it. Minor quests are left out
        /// while the minor-quest lag is on, but major quests are always eligible.
        /// </summary>
        private bool TryStartStandardQuest()
        {
            List<PCQuest> consideredQuests = RuntimeState.Quests.ToList();
            // Reseeds Unity's global random generator from the current tick plus the frame count
            // before the shuffle. This also changes the sequence for any other code that uses
            // UnityEngine.Random afterwards.
            Random.InitState(TimeManager.CurrentTick+Time.frameCount );
            consideredQuests.Shuffle();

            bool isLagOnMinorQuest = EventsManager.GetState().LagsController.IsLagOn(GameEventsLagType.MinorQuestLag);
            // Find returns the first match in shuffled order, so which eligible quest starts is
            // random.
            PCQuest questToStart = consideredQuests.Find(q => !q.Asset.Data.IsPromiseQuest && 
                                                              (q.Asset.Data.Type == PCDataQuestsTuple.EType.Major || !isLagOnMinorQuest) &&
                                                              q.CanStartQuest(out var _));

            if (questToStart == null)
            {
                return false;
            }

            questToStart.StartQuest();
            return true;
        }

        /// <summary>
        /// Chooses a promise quest from a random leader among those who have an eligible quest. The
        /// leader who last asked is skipped unless no other leader has one. For example, with
        /// leaders A, B and C, where C asked last and only C has an eligible quest, the random pick
        /// is empty and C's quest is used.
        /// </summary>
        private bool TryStartPromiseQuest(PromiseQuestType promiseQuestType)
        {
            // The Where filter is lazy, so this sequence is evaluated again in the debug string
            // call below.
            IEnumerable<PCCitizenLeader> leaders = CitizenManager.GetActiveTribes()
                .Select(tribe => tribe.TribeLeader).ToList().Where(leader => leader != RuntimeState.LastPromiseQuestLeader);

            PromiseQuestData promiseQuestData = leaders.Select(leader => GetLeadersHighestPriorityAvailableQuestData(leader, promiseQuestType)).
                                                        Where(data => data != null).GetRandomElement() ??
                                                GetLeadersHighestPriorityAvailableQuestData(RuntimeState.LastPromiseQuestLeader, promiseQuestType);
            
            DebugString_AvailableQuest(leaders, promiseQuestType, promiseQuestData);

            if (promiseQuestData != null)
            {
                StartPromiseQuest(promiseQuestData.Quest, promiseQuestData.Leader);
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Walks the list backwards so that RemoveAt does not shift entries that have not been
        /// visited yet.
        /// </summary>
        public void SetReadyRepeatableQuestsAsActive()
        {
            for (int i = GetState().WaitingRepeatableQuests.Count - 1; i >= 0; i--)
            {
                if (GetState().WaitingRepeatableQuests[i].RepeatAsActiveIfTime())
                {
                    GetState().WaitingRepeatableQuests.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Shared path for starting any promise quest: it records the leader, copies the leader's
        /// preset condition context, sets the requested law and then starts the quest. The quest is
        /// started last so that its start logic sees the leader, context and law already set.
        /// </summary>
        public void StartPromiseQuest(PCQuest quest, PCCitizenLeader requestingLeader, bool ignoreConditions = false)
        {
            // Remembered so that TryStartPromiseQuest skips this leader the next time.
            RuntimeState.SetLastPromiseQuestLeader(requestingLeader);
            quest.SetRequestingLeader(requestingLeader);

            PCConditionDefaultContext tempContext = ConditionManager.CreatePresetContextForLeader(requestingLeader);
            if (tempContext != null)
            {
                // The values are copied out before the preset context goes back to the pool,
                // because a pooled object can be reused.
                quest.CopyContextFrom(tempContext);
                PoolingManager.ReturnToPool(tempContext);
            }
            
            SetRequestedLawForQuest(quest);
            
            quest.StartQuest(ignoreConditions);
        }

        /// <summary>
        /// A quest whose main success target ID is not a law ID is left with no requested law.
        /// </summary>
        private void SetRequestedLawForQuest(PCQuest quest)
        {
            string targetId = quest.GetMainSuccessTargetId();
            if (LawManager.GetState().LawsById.TryGetValue(targetId, out PCLaw law))
            {
                quest.SetRequestedLaw(law);
            }
        }

        /// <summary>
        /// Starts a promise quest for the given leader and quest IDs, and logs a warning if either
        /// is not found. The leader is set before CanStartQuest so that conditions are evaluated
        /// with that leader. If the check fails, the leader stays set and the quest does not start.
        /// </summary>
        public void StartPromiseQuestById(string questId, string leaderId)
        {
            if (!CitizenManager.TryGetLeaderById(leaderId, out PCCitizenLeader leader))
            {
                Debug.LogWarning("No leader with id: " + leaderId + " was found!");
                return;
            }

            PCQuest quest = RuntimeState.Quests.FirstOrDefault(quest => quest.GetId() == questId);
            if (quest == null)
            {
                Debug.LogWarning("No quest with id: " + questId + " was found!");
                return;
            }
            
            quest.SetRequestingLeader(leader);
            if (quest.CanStartQuest(out _))
            {
                StartPromiseQuest(quest, leader);
            }
        }

        /// <summary>
        /// Works only when the time manager is a PCTimeManager. It appends each considered leader's
        /// eligible quests, plus the one selected, to PromiseQuestsLog, which keeps growing with
        /// every promise check.
        /// </summary>
        private void DebugString_AvailableQuest(IEnumerable<PCCitizenLeader> leaders, PromiseQuestType promiseQuestType, PromiseQuestData chosenQuestData)
        {
            if (TimeManager is not PCTimeManager timeManager) return;

            string text = $"{timeManager.GetDebugTimeString(TimeManager.CurrentTick)}    Considerded quests of type [{promiseQuestType}]:\n";

            foreach (PCCitizenLeader leader in leaders)
            {
                text += DebugString_LeaderAvailableQuest(leader, promiseQuestType) + "\n";
            }

            if (chosenQuestData != null)
            {
                text += $"  SELECTED: [{chosenQuestData.Quest.Asset.Data.ID}]\n";
            }
            
            GetState().PromiseQuestsLog += text;
        }
        
        private string DebugString_LeaderAvailableQuest(PCCitizenLeader leader, PromiseQuestType promiseQuestType)
        {
            string text = $"  {leader.Asset.Data.ID}|{leader.Actor.GetLocalizedName()}:";

            IReadOnlyDictionary<string, object> context;
            foreach (PCQuest quest in RuntimeState.Quests.Where(quest => leader.PromiseQuests.Contains(quest.GetId())).ToList())
            {
                if (quest.IsPromiseQuestOfType(promiseQuestType) && quest.CanStartQuest(out context))
                {
                    text += $" {quest.Asset.Data.ID}";
                }
            }

            return text;
        }

        /// <summary>
        /// The quest with the fewest occurrences wins. The shuffle comes before a stable OrderBy,
        /// so quests tied on count are tried in random order. For example, with occurrence counts
        /// Q1:0, Q2:3, Q3:0, either Q1 or Q3 is checked first, and Q2 is checked only if neither
        /// can start.
        /// </summary>
        public PromiseQuestData GetLeadersHighestPriorityAvailableQuestData(PCCitizenLeader leader, PromiseQuestType promiseQuestType)
        {
            // A null leader yields null. This covers the fallback in TryStartPromiseQuest when no
            // leader has asked yet.
            if (leader == null)
            {
                return null;
            }

            List<PCQuest> leaderQuests = RuntimeState.Quests
                .Where(quest => leader.PromiseQuests.Contains(quest.GetId())).ToList();
            leaderQuests.Shuffle();

            foreach (PCQuest quest in leaderQuests.OrderBy(quest => quest.OccurrencesCount))
            {
                if (quest.IsPromiseQuestOfType(promiseQuestType) && quest.CanStartQuest(out var _))
                {
                    return new PromiseQuestData(quest, leader);
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the balance saved for the quest in the context when there is one. Otherwise it uses
        /// the live average balance over the default number of cycles. Both results are raised to
        /// at least MinBalanceValue; for example, a saved balance of -5 with a minimum of 1 returns
        /// 1.
        /// </summary>
        public int SavedOrCurrentResourceBalanceCount(IConditionContext context, string resourceID)
        {
            if (context is IConditionQuestContext questContext)
            {
                PCQuest quest = questContext.GetQuest();
                if (quest is not null && quest != null && GetState().QuestsData.TryGetSavedResourceBalanceCount(questContext.GetQuest().GetId(), resourceID, out int value))
                {
                    return Math.Max(Defaults.MinBalanceValue, value);
                }
            }
            
            int currentValue = ResourceManager.GetState().AvarageBalance(resourceID, Defaults.AverageBalanceCyclesCount);
            return Math.Max(Defaults.MinBalanceValue, currentValue);
        }

        /// <summary>
        /// Returns the city population saved for the quest, falling back to the live count of all
        /// citizens. Unlike the resource balance, it is not clamped.
        /// </summary>
        public int SavedOrCurrentCityPopulationCount(IConditionContext context)
        {
            if (context != null)
            {
                if (context is IConditionQuestContext questContext)
                {
                    PCQuest quest = questContext.GetQuest();
                    if (quest is not null && quest != null && GetState().QuestsData.TryGetSavedCityPopulationCount(quest.GetId(), out int value))
                    {
                        return value;
                    }
                }
            }

            return CitizenManager.GetAllCitizens().Count();
        }

        /// <summary>
        /// A saved tribe count comes first, then the live count for the tribe. If the tribe ID is
        /// not found, the count of all citizens in the city is returned.
        /// </summary>
        public int SavedOrCurrentTribePopulationCount(IConditionContext context, string tribeId)
        {
            if (context != null)
            {
                if (context is IConditionQuestContext questContext)
                {
                    PCQuest quest = questContext.GetQuest();
                    if (quest is not null && quest != null && GetState().QuestsData.TryGetSavedTribePopulationCount(questContext.GetQuest().GetId(), tribeId, out int value))
                    {
                        return value;
                    }
                }
            }

            if (CitizenManager.TryGetTribeById(tribeId, out PCCitizenTribe tribe))
            {
                return tribe.Citizens.Count();
            }
            
            return CitizenManager.GetAllCitizens().Count();
        }
        
        public void RefreshQuests()
        {
            RefreshAssetSet(GetDefaultRefreshTuple(new string[] { _QuestAssetSet.Data.WorksheetName }));
        }

        /// <summary>
        /// Reloads the quest asset set only when it is assigned and the given file list includes
        /// its worksheet, using that file's additive flag.
        /// </summary>
        public void RefreshAssetSet(List<Tuple<string, bool>> fileNamesWithIsAdditive)
        {
            if (_QuestAssetSet && ShouldRefreshAssetSet(fileNamesWithIsAdditive, _QuestAssetSet.Data.WorksheetName, out bool isFileAdditive))
            {
                if (_QuestAssetSet.RefreshDataSetWithAssets(null, null, isFileAdditive))
                {
                    // After a reload, each asset has its conditions parsed again before its
                    // dependencies are checked against the condition counts, and its effects are
                    // parsed last.
                    foreach (PCQuestAsset q in _QuestAssetSet.GetAssets())
                    {
                        q.ParseConditions();
                        PCConditionManager.CheckIfDependenciesIsCorrect(q.Data.SuccessDependencies, q.SuccessConditionDescriptions.Count, q.Data.ID);
                        PCConditionManager.CheckIfDependenciesIsCorrect(q.Data.FailureDependencies, q.FailtureConditionDescriptions.Count, q.Data.ID);
                        PCConditionManager.CheckIfDependenciesIsCorrect(q.Data.StartingDependencies, q.StartingConditionDescriptions.Count, q.Data.ID);
                        q.ParseEffects();
                    }
                    Debug.Log("PCQuestManager.RefreshQuests: Refresh successful!!!");
                }
            }
        }
    }
}
