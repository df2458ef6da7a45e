/*
 * Tracks a numeric relationship score between two citizen tribes and moves it each time a change
 * is calculated, from ideology difference, how mixed the tribes are across clusters, shared social
 * areas and tribe trait modifiers. Initialize must run first: it creates the score, sets it to the
 * default, and subscribes to tribe activation, cycle and idle-citizen events that drive later
 * recounts and notifications. CalculateChange(false) applies a change to the score, while
 * CalculateChange(true), reached through the pending recount, only refreshes the projected
 * LastChange and related fields. Score changes flow into relation levels, citizen statuses,
 * notifications, achievements and telemetry. Everything except the value getters is skipped or
 * reset while either tribe is inactive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PC.Achievements;
using PC.Extensions;
using PC.Notifications;
using PC.Traits;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using Sirenix.Utilities;
using PC.Hyperlinks;
using Zenject;

namespace PC.Citizens
{
    public class PCCitizenTribeRelation : IXRANEX.VMSerializableScriptableObject
    {
        [Inject] PCDefaults                     Defaults;
        [Inject] IClusterManager                ClusterManager;
        [Inject] PCBuildingManager              BuildingManager;
        [Inject] INotificationManager           NotificationManager;
        [Inject] PCHyperlinkManager             HyperlinkManager;
        [Inject] PCTelemetryManager             TelemetryManager;
        [Inject] PCCitizenScheduleManager       ScheduleManager;
        [Inject] PCAchievementsManager          AchievementsManager;
        [Inject] PCCitizenTribeRelationManager  RelationsManager;

        /// <summary>
        /// The two tribes of this pair, assigned once in Initialize; GetTribes, notifications and
        /// telemetry always list them in this order.
        /// </summary>
        [SerializeField] PCCitizenTribe _Tribe1;
        [SerializeField] PCCitizenTribe _Tribe2;
        /// <summary>
        /// Holds the relationship score; CalculateChange and ApplyExternalChangeToValue clamp it
        /// between 0 and the last entry of RelationBrackets.
        /// </summary>
        [SerializeField] PCFloatValue   Value;
        /// <summary>
        /// Effective change from the latest calculation or external change, after clamping, so it
        /// can be smaller than the raw change.
        /// </summary>
        [SerializeField] float          LastChange;
        /// <summary>
        /// Snapshot of LastChange taken at the start of the previous cycle, compared against
        /// LastChange to pick the value-change notification.
        /// </summary>
        [SerializeField] float          LastCycleChange;
        /// <summary>
        /// Cached "both tribes active" flag, refreshed in Initialize, OnTribeActivatedStatusChanged
        /// and CalculateChange.
        /// </summary>
        [SerializeField] bool           _IsActive;

        /// <summary>
        /// Pending delayed recount; non-null means one is already scheduled, which collapses
        /// repeated recount requests into one.
        /// </summary>
        [OdinSerialize] 
        [SerializeField] PCTimeTickBasedEvent RelationChangeRecount;

        public PCCitizenTribe Tribe1 => _Tribe1;
        public PCCitizenTribe Tribe2 => _Tribe2;

        [field: SerializeField] public event Action<PCCitizenTribeRelation> EventValueChanged;
        [field: SerializeField] public event Action<PCCitizenTribeRelation> EventRelationLevelChanged;
        [field: SerializeField] public event Action                         EventExternalValueApplied;      
        /// <summary>
        /// Raised with the predicted change each time CalculatePredictionChangeAfterClusterTransfer
        /// runs; the event is not marked for serialization, unlike the events above.
        /// </summary>
        public event Action<float> EventNonSerializedRelationPredictionAfterClusterTransferChanged;

        public bool IsActive => _IsActive; 
        [field: SerializeField] public int LastIdeologyDifference { get; private set; }
        [field: SerializeField] public float LastSocialEncounters { get; private set; }
        [field: SerializeField] public float LastBaseChange { get; private set; }
        [field: SerializeField] public float LastContact { get; private set; }
        [field: SerializeField] public int CurrentRelationLevel { get; private set;} 
        [field: SerializeField] public int PreviousRelationLevel { get; private set; }
        /// <summary>
        /// Flat amount added to the base change, accumulated by ChangeRelationIdeologyModificator.
        /// </summary>
        [field: SerializeField] public float TraitRelationIdeologyChangeModificator { get; private set; }
        
        /// <summary>
        /// Level whose status is neither added to nor removed from citizens in
        /// RefreshRelationsStatuses.
        /// </summary>
        public const int NeutralRelationLevel = 2;
        public void Initialize(PCCitizenTribe tribe1, PCCitizenTribe tribe2)
        {
            _Tribe1  = tribe1;
            _Tribe2  = tribe2;
            // Set before SetDefaultValue and the subscriptions, so the starting state matches the
            // tribes right away.
            _IsActive = Tribe1.IsActive() && Tribe2.IsActive();

            name     = $"Relation [{_Tribe1.GetId()}][{_Tribe2.GetId()}]";
            // The score object must exist before SetDefaultValue writes to it.
            Value    = CreateInstance<PCFloatValue>();

            SetDefaultValue();

            // Each handler is removed before it is added, so calling Initialize again does not
            // register it twice.
            Tribe1.EventActiveStateChanged -= OnTribeActivatedStatusChanged;
            Tribe2.EventActiveStateChanged -= OnTribeActivatedStatusChanged;
            Tribe1.EventActiveStateChanged += OnTribeActivatedStatusChanged;
            Tribe2.EventActiveStateChanged += OnTribeActivatedStatusChanged;
            
            EventValueChanged -= OnRelationValueChanged;
            EventValueChanged += OnRelationValueChanged;
            ScheduleManager.EventCycle -= OnNewCycleBegin;
            ScheduleManager.EventCycle += OnNewCycleBegin;
            // Any change in idle citizen count schedules a delayed recount instead of an immediate
            // one.
            ClusterManager.GetState().EventIdleCitizenCountChanged -= RequestRelationChangeRecount;
            ClusterManager.GetState().EventIdleCitizenCountChanged += RequestRelationChangeRecount;
        }

        /// <summary>
        /// Resets the score to the configured default. Previous level is captured before the
        /// current level is recomputed, so RefreshRelationsStatuses can swap the old status for the
        /// new one.
        /// </summary>
        private void SetDefaultValue()
        {
            Value.Value                    = Defaults.Data.RelationDefaultValue;
            LastIdeologyDifference         = GetIdeologyDifference();
            PreviousRelationLevel          = CurrentRelationLevel;
            CurrentRelationLevel           = GetRelationLevel();
        }

        /// <summary>
        /// The notification compares LastChange with the previous cycle's value, so it must run
        /// before LastCycleChange is overwritten.
        /// </summary>
        private void OnNewCycleBegin(int a)
        {
            SendRelationshipValueChangedNotification();
            LastCycleChange = LastChange;
        }

        private void OnTribeActivatedStatusChanged(PCCitizenTribe citizenTribe)
        {
            // Either tribe can raise this, so the combined state is recomputed from both.
            bool newActiveStatus = Tribe1.IsActive() && Tribe2.IsActive();

            //Dont exec when we toggle active tribes.
            if (_IsActive == newActiveStatus)
            {
                return;
            }
            
            _IsActive = newActiveStatus;
            
            // On deactivation the relation drops back to default, citizen statuses follow the new
            // level and both tribes recalculate unrest. On reactivation only the flag flips, and
            // the score moves again at the next CalculateChange.
            if (!_IsActive)
            {
                SetDefaultValue();
                RefreshRelationsStatuses();
                Tribe1.TribeUnrest.RecalculateUnrest();
                Tribe2.TribeUnrest.RecalculateUnrest();
            }
        }

        /// <summary>
        /// Raised by CalculateChange, ApplyExternalChangeToValue and the debug setter after the
        /// score changes; skipped while the relation is inactive.
        /// </summary>
        private void OnRelationValueChanged(PCCitizenTribeRelation a)
        {
            if (!_IsActive) return;

            TryUnlockAchievement_Segregation();
            CreateRelationsCrisisTask();
        }

        /// <summary>
        /// Schedules one pooled tick-based event, initialized with 2 and
        /// ExecuteRelationChangeRecount. Requests made while one is pending, or while the relation
        /// is inactive, are ignored.
        /// </summary>
        public void RequestRelationChangeRecount()
        {
            if (_IsActive && RelationChangeRecount == null)
            {
                RelationChangeRecount = PoolingManager
                                       .Create<PCTimeTickBasedEvent>()
                                       .Initialize(2, ExecuteRelationChangeRecount);
            }
        }

        /// <summary>
        /// The field is cleared before recounting, so a new request made during the recount can
        /// schedule again. The null check stops a run after the pending event has already been
        /// consumed.
        /// </summary>
        private void ExecuteRelationChangeRecount(PCTimeTickBasedEvent a)
        {
            if (RelationChangeRecount == null)
            {
                return;
            }   
            
            RelationChangeRecount = null;
            // Recount mode: refreshes the projected LastChange, LastContact and LastBaseChange
            // without moving the score.
            CalculateChange(true);
        }

        /// <summary>
        /// Runs a pending recount now instead of waiting. The event is disposed first so it does
        /// not fire a second time. Nothing happens if no recount is pending.
        /// </summary>
        public void TryForceRecount()
        {
            if (!_IsActive || RelationChangeRecount == null)
            {
                return;
            }
            
            RelationChangeRecount.Dispose();
            ExecuteRelationChangeRecount(null);
        }

        public float GetValue()
        {
            return Value.Value;
        }
        
        public float GetLastChange()
        {
            return LastChange;
        }

        /// <summary>
        /// A new list on each call, so callers can modify it freely.
        /// </summary>
        public List<PCCitizenTribe> GetTribes()
        {
            return new List<PCCitizenTribe>()
            {
                Tribe1,
                Tribe2
            };
        }
        
        public int GetIdeologyDifference()
        {
            int difference = _Tribe1.TribeIdeologyManager.CalculateIdeologyDifference(_Tribe2);
            
            return difference;
        }

        public int GetTotalCitizens()
        {
            int totalCitizens = Tribe1.Citizens.Count + Tribe2.Citizens.Count;

            return totalCitizens;
        }

        /// <summary>
        /// Counts citizens of both tribes in clusters holding at least one citizen of each tribe.
        /// Example: cluster X with 3 and 2 and cluster Y with 4 and 0 gives 5; Y adds nothing.
        /// </summary>
        public int GetCitizensCountInSameClusters()
        {
            var tribe1CitizenClusterDictionary = Tribe1.Citizens
                                                       .GroupBy(c => c.ClusterCitizenManager.Cluster)
                                                       .ToDictionary(g => g.Key, g => g.Count());

            var tribe2CitizenClusterDictionary = Tribe2.Citizens
                                                       .GroupBy(c => c.ClusterCitizenManager.Cluster)
                                                       .ToDictionary(g => g.Key, g => g.Count());


            int count = 0;
            foreach (var tribe1ClusterCount in tribe1CitizenClusterDictionary)
            {
                if (tribe2CitizenClusterDictionary.TryGetValue(tribe1ClusterCount.Key, out int tribe2CitizenCount))
                {
                    count += tribe1ClusterCount.Value + tribe2CitizenCount;
                }
            }

            return count;
        }

        /// <summary>
        /// Contact score from 0 to 1: one minus the summed per-cluster head-count gap divided by
        /// all citizens of both tribes. Example: cluster A has 4 and 4, cluster B has 2 and 0, 10
        /// citizens total, so the gap is 2/10 and the contact is 0.8. Fully split tribes give 0.
        /// </summary>
        public double CalculateContactInDistricts(bool isSimulation = false)
        {
            double inDistrictDifference = 0;

            foreach (PCCluster cluster in ClusterManager.GetState().Clusters)
            {
                // In simulation mode, clusters with a transfer cache use simulated counts. The
                // others use the live counts, so the same method serves both real and predicted
                // contact.
                int tribe1InClusterCount = isSimulation && cluster.ClusterCitizenManager.TransferCache != null ? cluster.ClusterCitizenManager.GetCitizenOfTribeCountForSimulation(Tribe1) :cluster.ClusterCitizenManager.GetCitizenOfTribeCount(Tribe1, true);
                int tribe2InClusterCount = isSimulation && cluster.ClusterCitizenManager.TransferCache != null ? cluster.ClusterCitizenManager.GetCitizenOfTribeCountForSimulation(Tribe2) :cluster.ClusterCitizenManager.GetCitizenOfTribeCount(Tribe2, true);
                // The counts are integers, so the rounding only converts the absolute difference
                // to double.
                inDistrictDifference += Math.Round((tribe1InClusterCount > tribe2InClusterCount) 
                                                             ? tribe1InClusterCount - tribe2InClusterCount 
                                                             : (double)(tribe2InClusterCount - tribe1InClusterCount), 1);
            }

            int citizensCount = Tribe1.Citizens.Count + Tribe2.Citizens.Count;
            // With no citizens the division is skipped and contact is 0.
            if (citizensCount == 0)
            {
                return 0;
            }

            inDistrictDifference /= citizensCount;
            

            return Math.Round(1 - inDistrictDifference,1);
        }
        
        /// <summary>
        /// Builds a social-area score from the building manager's encounter map, where each entry
        /// maps a tribe to the citizens of that tribe present. Contact is one minus the sum of two
        /// parts: the average head-count imbalance per attending citizen, and the share of both
        /// tribes never seen in any area. The result is rounded and scaled by SocialEncountersMax.
        /// </summary>
        private double CalculateSocialEncounters()
        {
            var allTribesInSocialArea1 = new HashSet<PCCitizen>();
            var allTribesInSocialArea2 = new HashSet<PCCitizen>();
            var citizenInSocialAreaCount = 0;
            var differenceInSocialArea = 0;
            // Per-entry counts add up attendance, so a citizen seen in two areas counts twice
            // here. The hash sets count each citizen once for the union.
            foreach(var pair in BuildingManager.GetState().SocialEncouters)
            {
                pair.Value.TryGetValue(Tribe1, out var citizenInSocialAreaForTribe1);
                pair.Value.TryGetValue(Tribe2, out var citizenInSocialAreaForTribe2);
                
                var citizenInSocialArea1Count = citizenInSocialAreaForTribe1?.Count ?? 0;
                var citizenInSocialArea2Count = citizenInSocialAreaForTribe2?.Count ?? 0;
                citizenInSocialAreaCount += citizenInSocialArea1Count;
                citizenInSocialAreaCount += citizenInSocialArea2Count;

                
                if (citizenInSocialAreaForTribe1 != null)
                {
                    allTribesInSocialArea1.AddRange(citizenInSocialAreaForTribe1);
                }  
                       
                if (citizenInSocialAreaForTribe2 != null)
                {
                    allTribesInSocialArea2.AddRange(citizenInSocialAreaForTribe2);
                }

                int tempDifference = Math.Abs(citizenInSocialArea1Count - citizenInSocialArea2Count);
                
                differenceInSocialArea += tempDifference;
            }
            
            int citizensCount = Tribe1.Citizens.Count + Tribe2.Citizens.Count;

            // No citizens present in any social area returns 0, the same as no
            // meetings at all.
            if (citizenInSocialAreaCount == 0 || citizensCount == 0)
            {
                return 0;
            }

            // Worked example: one area with 3 of each tribe and 10 citizens total gives
            // differences 0, absentees 4/10, and 1 - 0.4 = 0.6 times the max. An area with 5 of
            // one tribe only, out of 10, gives 1 + 0.5, so the result is -0.5 times the max and
            // lowers the change.
            var unionCitizens = allTribesInSocialArea1.Union(allTribesInSocialArea2);
            var differences = (float)differenceInSocialArea / citizenInSocialAreaCount;
            var inSocialArea = (float)(citizensCount - unionCitizens.Count()) / citizensCount;
            var contactInSocialAreas = differences + inSocialArea;
            return Math.Round(1 - contactInSocialAreas, 1) * Defaults.Data.SocialEncountersMax;
        }

        /// <summary>
        /// Predicts how a pending cluster transfer would shift the base change. Contact is computed
        /// with and without the transfer cache and both are multiplied by the ideology factor,
        /// indexed by LastIdeologyDifference, which was stored by the last full calculation.
        /// Example: factor 2, contacts 0.7 and 0.5, prediction 0.4.
        /// </summary>
        public float CalculatePredictionChangeAfterClusterTransfer()
        {
            double simulatedContactInDistricts    = CalculateContactInDistricts(true);
            double actualContactInDistricts       = CalculateContactInDistricts();
            
            float simulatedChange   = Defaults.Data.RelationIdeologyChange[LastIdeologyDifference] * (float)simulatedContactInDistricts;
            float actualChange      = Defaults.Data.RelationIdeologyChange[LastIdeologyDifference] * (float)actualContactInDistricts;

            float prediction        =  simulatedChange - actualChange;
            
            EventNonSerializedRelationPredictionAfterClusterTransferChanged?.Invoke(prediction);
            
            return prediction;
        }
        
        /// <summary>
        /// Full mode (false) stores the ideology difference and social encounters and writes the
        /// new score. Recount mode (true) reuses the stored social encounters and only updates the
        /// projected change fields, LastContact and LastBaseChange.
        /// </summary>
        public void CalculateChange(bool districtChangeRelatedValues = false)
        {
            _IsActive = Tribe1.IsActive() && Tribe2.IsActive();
            
            int ideologyDifference = GetIdeologyDifference();
            
            if (!districtChangeRelatedValues)
            {
                // Stored even when the relation is inactive, before the early return, so
                // predictions index with a current difference.
                LastIdeologyDifference = ideologyDifference;
            }

            if (!_IsActive)
            {
                return;
            }

            double contactInDistricts = CalculateContactInDistricts();
            double socialEncounters = districtChangeRelatedValues 
                                          ? LastSocialEncounters 
                                          : CalculateSocialEncounters();
            
            // The ideology factor for this difference is scaled by the district contact. Less
            // mixing means a smaller base change.
            float newRelationValue = Defaults.Data.RelationIdeologyChange[ideologyDifference] * (float)contactInDistricts;
            var baseChange = Math.Round(newRelationValue + TraitRelationIdeologyChangeModificator, 1);

            // Trait modifiers from both tribes: one set depends on the previous change, the other
            // on the current score, and the results of each pair are summed.
            float relationModificator = Tribe1.TribeTraitsManager.GetRelationChangeModifier(LastChange, ECitizenTribeModifiers.TribeRelationChange) +
                                        Tribe2.TribeTraitsManager.GetRelationChangeModifier(LastChange,ECitizenTribeModifiers.TribeRelationChange);
            float relationBracketsModificator = Tribe1.TribeTraitsManager.GetRelationChangeModifier(GetValue(), ECitizenTribeModifiers.TribeRelationChangeByBrackets) +
                                                Tribe2.TribeTraitsManager.GetRelationChangeModifier(GetValue(),ECitizenTribeModifiers.TribeRelationChangeByBrackets);
            var change = Math.Round(baseChange + (float)socialEncounters + relationModificator + relationBracketsModificator, 1);

            // Separation replaces the whole computed change with the separation step. The
            // achievement and normalization notice only fire when the previous calculation had
            // non-zero contact. This runs in recount mode too.
            if (IsSeparation(contactInDistricts))
            {
                change = GetRelationChangeInCaseOfSeparation();
                //Separationist achievement
                if (LastContact != 0)
                {
                    AchievementsManager.UnlockAchievement("ach_separationist");
                    SendRelationshipNormalizationNotification();
                }
            }
            
            // The clamp keeps the score between 0 and the last relation bracket. Example: if that
            // bracket were 100, a score of 98 with change 5 gives 100 and LastChange 2.
            float v          = Mathf.Clamp(Value.Value + (float)change, 0, Defaults.Data.RelationBrackets.Last());
            LastContact      = (float)contactInDistricts;
            LastBaseChange   = (float)baseChange;
            LastChange       = v - Value.Value;

            // Only full mode commits the score. The value-changed event goes out before the level
            // refresh, so its handlers see the new score with the old level.
            if (!districtChangeRelatedValues)
            {
                LastSocialEncounters = (float)socialEncounters;
                Value.Value = v;
                EventValueChanged?.Invoke(this);
                RefreshCurrentRelationLevel();
                if (LastChange != 0)
                {
                    TryUnlockAchievement_FriendsWillBeFriends();
                    CallTribeRelationshipUpdateEventInTelemetry(LastChange);
                }
            }
        }
        
        /// <summary>
        /// Separation means contact falls at or under the first contact bracket, which is bracket
        /// index 0.
        /// </summary>
        public bool IsSeparation(double contactInDistricts) => GetBracketIndex((float)contactInDistricts, Defaults.Data.ContactInDistrictsBrackets) == 0;

        /// <summary>
        /// The step comes from the separation table at the bracket of the current score. If that
        /// step would cross 50 in either direction, it is cut to land exactly on 50. Example: 45 +
        /// 10 becomes +5. A score already at 50 gets 0.
        /// </summary>
        public float GetRelationChangeInCaseOfSeparation()
        {
            int index = GetBracketIndex(Value.Value, Defaults.Data.RelationChangeInCaseOfSeparationBrackets);
            var relationChangeInCaseOfSeparation = Math.Round(Defaults.Data.RelationChangeInCaseOfSeparation[index], 1); 
            //Not passing the value over 50.
            var newRelationValue = Value.Value + relationChangeInCaseOfSeparation;
            
            if (Value.Value <= 50 && newRelationValue > 50  ||
                Value.Value >= 50 && newRelationValue < 50)
            {
                relationChangeInCaseOfSeparation = Math.Round(50 - Value.Value, 1);
            }
            return (float)relationChangeInCaseOfSeparation;
        }

        public int[] GetRelationsBrackets()
        {
            return Defaults.Data.RelationBrackets;
        }

        public int GetRelationLevel()
        {
            return GetRelationLevel(Value.Value, GetRelationsBrackets());
        }
        
        public bool HasMaxRelation()
        {
            return Value.Value >= Defaults.Data.RelationBrackets.Last();
        }

        public string RelationLabel => Defaults.Data.RelationLabelsKeys[CurrentRelationLevel].GetTranslationFromId();

        public string RelationStatus => Defaults.Data.RelationStatuses[CurrentRelationLevel];

        /// <summary>
        /// Returns the first index whose bracket is at or above the value, and the last index when
        /// the value is above every bracket. Example: with brackets 20, 40, 60, 80, 100, a value of
        /// 35 gives level 1 and 150 gives 4. A null bracket array falls back to the relation
        /// brackets.
        /// </summary>
        public int GetRelationLevel(float relationValue, int[] brackets = null)
        {
            if (brackets == null)
            {
                brackets = GetRelationsBrackets();
            }

            for (int i = 0; i < brackets.Length; i++)
            {
                if (relationValue <= brackets[i]) return i;
            }
            return brackets.Length -1;
        }
        
        /// <summary>
        /// Previous level is set on every call, so after an unchanged refresh Previous equals
        /// Current and RefreshRelationsStatuses has nothing to swap.
        /// </summary>
        private void RefreshCurrentRelationLevel()
        {
            if (!_IsActive)
            { 
                return;
            }
            
            bool wasRelationshipStatusUpdated = false;
            PreviousRelationLevel = CurrentRelationLevel;
            var newRelationLevel = GetRelationLevel();

            if (CurrentRelationLevel != newRelationLevel)
            {
                CurrentRelationLevel = newRelationLevel; 
                wasRelationshipStatusUpdated = true;
            }

            if (wasRelationshipStatusUpdated)
            {
                RefreshRelationsStatuses();
                SendRelationshipLevelChangedNotification();
                EventRelationLevelChanged?.Invoke(this); 
            }
        }

        /// <summary>
        /// Adds the new level's status to every citizen of both tribes. The old level's status is
        /// removed from a tribe only when HasAnyRelationOfLevel reports false for that tribe, so a
        /// status shared with another relation stays. The neutral level is never added or removed.
        /// </summary>
        private void RefreshRelationsStatuses()
        {
            if (CurrentRelationLevel == PreviousRelationLevel)
            {
                return;
            }
           
            string statusId = RelationStatus;
            
            if (CurrentRelationLevel != NeutralRelationLevel)
            {
                // ForEach runs the lambdas before statusId is reassigned below, so they add the
                // new level's id.
                Tribe1.Citizens.ForEach(citizen => citizen.AddStatus(statusId, -1, true));
                Tribe2.Citizens.ForEach(citizen => citizen.AddStatus(statusId, -1, true));
            }

            if(PreviousRelationLevel != NeutralRelationLevel)
            {
                statusId = Defaults.Data.RelationStatuses[PreviousRelationLevel];
                if (Tribe1.HasAnyRelationOfLevel(PreviousRelationLevel) == false)
                {
                    Tribe1.Citizens.ForEach(citizen => citizen.RemoveStatus(statusId));
                }

                if (Tribe2.HasAnyRelationOfLevel(PreviousRelationLevel) == false)
                {
                    Tribe2.Citizens.ForEach(citizen => citizen.RemoveStatus(statusId));
                }
            }
        }

        /// <summary>
        /// Applies an outside change with the same clamp as CalculateChange, using LastOrDefault so
        /// an empty bracket array clamps to 0. The level is not refreshed here. LastChange becomes
        /// the effective change after clamping.
        /// </summary>
        public void ApplyExternalChangeToValue(float changeToAdd)
        {
            float oldValue = Value.Value;
            var newMaxBracketValue = Defaults.Data.RelationBrackets.LastOrDefault();

            Value.Value = Mathf.Clamp(oldValue + changeToAdd, 0, newMaxBracketValue);

            LastChange  = Value.Value - oldValue;
            
            EventValueChanged?.Invoke(this);
            EventExternalValueApplied?.Invoke();
        }

        /// <summary>
        /// Activating and then deactivating with the same value cancels out. The new modifier takes
        /// effect through a delayed recount, which only refreshes the projected change.
        /// </summary>
        public void ChangeRelationIdeologyModificator(bool activate, int value)
        {
            TraitRelationIdeologyChangeModificator += activate ? value : -value;
            RequestRelationChangeRecount();
        }

        /// <summary>
        /// Sets the score directly, refreshes the level only when it differs, then runs a recount
        /// so the projected change matches the new score.
        /// </summary>
        public void DEBUG_ChangeRelationValue(float newValue)
        {
            Value.Value = newValue;
            EventValueChanged?.Invoke(this);
            EventExternalValueApplied?.Invoke();
            if (GetRelationLevel() != CurrentRelationLevel)
            {
                RefreshCurrentRelationLevel();
            }
            CalculateChange(true);
        }

        /// <summary>
        /// The index can equal the bracket count for values above the last bracket, so the label
        /// key array needs one more entry than there are brackets.
        /// </summary>
        public string GetRelationContactLabel(float contact, float[] contactBrackets)
        {
            int index = GetBracketIndex(contact, contactBrackets);
            return Defaults.Data.RelationContactLabelsKeys[index].GetTranslationFromId();
        }

        /// <summary>
        /// First bracket at or above the value, or the bracket count when the value is above every
        /// bracket, unlike GetRelationLevel, which caps at the last index. Example: with brackets
        /// 0.2, 0.5, 1, the values 0.1, 0.3 and 2 give 0, 1 and 3.
        /// </summary>
        public int GetBracketIndex(float value, float[] brackets)
        {
            var index = 0;
            foreach (float bracket in brackets)
            {
                if (value <= bracket)
                {
                    return index;
                }
                index++;
            }

            return index;
        }

        private void SendRelationshipValueChangedNotification()
        {
            // Skipped when inactive, when the change matches the last cycle's, or when the change
            // is below the trigger size. Stacking is tried first, and a single log is sent only
            // when no stack applies.
            if (!_IsActive || LastChange == LastCycleChange || Mathf.Abs(LastChange) < Defaults.Data.RelationshipChangeNotificationTriggerValue)
            {
                return;
            }
            if (TrySendRelationshipValueChangedNotification_Stacked())
            {
                return;
            }

            SendRelationshipValueChangedNotification_Unstacked();
        }
        
        /// <summary>
        /// An existing stacked log is extended. Otherwise, with two or more separate relation logs
        /// already shown, a new stacked log is built from this relation plus each of them, and the
        /// separate logs are ended. With fewer, no stack is formed and false is returned. Example:
        /// two logs shown and a third change arriving merge into one log with three entries.
        /// </summary>
        private bool TrySendRelationshipValueChangedNotification_Stacked()
        {
            PCNotificationLog stackedLog    = NotificationManager.TryGetStackedLogByNotificationType(ENotificationType.RelationshipValueChange);
            List<PCNotificationLog> logs    = stackedLog == null ? NotificationManager.GetLogs(ENotificationPriorityLevel.Alarming, ENotificationType.RelationshipValueChange) : new List<PCNotificationLog>();
            
            List<string> tribeNames = GetTribes().Select(t => t.GetName()).ToList();
            if (logs.Count >= 2)
            {
                // Create a new log only for stack elements in spreadsheet
                stackedLog = NotificationManager.CreateNotificationObject<PCNotificationLog>(string.Empty,
                                                                                             Defaults.CommonVisualDefinition.RelationIcon,
                                                                                             ENotificationType.RelationshipValueChange)
                                                .AsAlarming()
                                                .Stack(out PCNotificationStackableEntity entity)
                                                .SetSource(this, entity)
                                                .SetSource(tribeNames);

                // Fill stacked log with received logs
                foreach (PCNotificationLog log in logs)
                {
                    PCCitizenTribeRelation relation = log.SourceData.Relation;
                    stackedLog.Stack(out PCNotificationStackableEntity logEntity)
                              .SetSource(relation, logEntity)
                              .SetSource(relation.GetTribes().Select(t => t.GetName()).ToList());

                    log.ForceDisplayEnd();
                }
                
                NotificationManager.SendLog(stackedLog);
            }
            else if (stackedLog)
            {
                stackedLog.Stack(out PCNotificationStackableEntity entity)
                          .SetSource(this, entity)
                          .SetSource(tribeNames);
            }

            if (!stackedLog)
            {
                return false;
            }
            
            // Rewrites the stacked text with every source string element joined by commas.
            stackedLog.SetText(LocalizationStaticKeys.LOGS_Log_RelationshipChange_Many,
                               new Dictionary<string, string> { { "Value", string.Join(", ", stackedLog.SourceData.StringElements) } });
            return true;
        }
        
        /// <summary>
        /// Picks the message by comparing the last cycle's change with the current one; the first
        /// matching branch wins. Example: 1.5 then 2.0 skips the begin and stop cases and matches
        /// Improvement_Rise. Sign flips count as a new trend, for example 1.0 then -0.5 gives
        /// Deterioration_Begin.
        /// </summary>
        private void SendRelationshipValueChangedNotification_Unstacked()
        {
            string key = "";
            if (LastCycleChange <= 0 && LastChange > 0)
            {
                key = LocalizationStaticKeys.LOGS_Log_RelationshipChange_Improvement_Begin;
            }
            else if (LastCycleChange >= 0 && LastChange < 0)
            {
                key = LocalizationStaticKeys.LOGS_Log_RelationshipChange_Deterioration_Begin;
            }
            else if (LastCycleChange > 0 && LastChange == 0)
            {
                key = LocalizationStaticKeys.LOGS_Log_RelationshipChange_Improvement_Stop;
            }
            else if (LastCycleChange < 0 && LastChange == 0)
            {
                key = LocalizationStaticKeys.LOGS_Log_RelationshipChange_Deterioration_Stop;
            }
            else if (LastCycleChange > 0 && LastCycleChange < LastChange)
            {
                key = LocalizationStaticKeys.LOGS_Log_RelationshipChange_Improvement_Rise;
            }
            else if (LastChange > 0 && LastCycleChange > LastChange)
            {
                key = LocalizationStaticKeys.LOGS_Log_RelationshipChange_Improvement_Drop;
            }
            else if (LastCycleChange < 0 && LastCycleChange > LastChange)
            {
                key = LocalizationStaticKeys.LOGS_Log_RelationshipChange_Deterioration_Rise;
            }
            else if (LastChange < 0 && LastCycleChange < LastChange)
            {
                key = LocalizationStaticKeys.LOGS_Log_RelationshipChange_Deterioration_Drop;
            }

            PCNotificationLog log = NotificationManager.CreateNotificationObject<PCNotificationLog>(key, 
                                                                                                    Defaults.CommonVisualDefinition.RelationIcon, 
                                                                                                    ENotificationType.RelationshipValueChange,
                                                                                                    new Dictionary<string, string>{ {"TribeA", Tribe1.GetName()}, {"TribeB", Tribe2.GetName()} }
                                                                                                   )
                                                       .AsAlarming()
                                                       .SetSource(this);

            NotificationManager.SendLog(log);
        }

        /// <summary>
        /// Low-priority log naming both tribes and the label of the newly reached level; skipped
        /// while inactive.
        /// </summary>
        private void SendRelationshipLevelChangedNotification()
        {
            if (!_IsActive)
            {
                return;
            }
            
            PCNotificationLog log = NotificationManager.CreateNotificationObject<PCNotificationLog>(LocalizationStaticKeys.LOGS_Log_RelationshipChange,
                                                                                                    Defaults.CommonVisualDefinition.RelationIcon, 
                                                                                                    ENotificationType.RelationshipLevelChange,
                                                                                                    new Dictionary<string, string>
                                                                                                    {
                                                                                                        {"Tribe1", Tribe1.GetName()},
                                                                                                        {"Tribe2", Tribe2.GetName()},
                                                                                                        {"Relationship", RelationLabel},
                                                                                                    })
                                                       .AsLow()
                                                       .SetSource(this);

            NotificationManager.SendLog(log);
        }

        /// <summary>
        /// Only scores below the second relation bracket count as a crisis. When a stacked crisis
        /// task already exists, no second task is created.
        /// </summary>
        private void CreateRelationsCrisisTask()
        {
            if (Value.Value >= GetRelationsBrackets()[1])
            {
                return;
            }

            PCNotificationTask task = NotificationManager.TryGetStackedTaskByNotificationType(ENotificationType.RelationsCrisis);
            if (task)
            {
                IReadOnlyList<PCCitizenTribeRelation> pcCitizenTribeRelations = RelationsManager.Relations;
                HashSet<string> uniqueTribesWithBadRelationships = GetUniqueTribesWithBadRelationships(pcCitizenTribeRelations);
                if (pcCitizenTribeRelations.Contains(this) == false)
                {
                    task.SetText(LocalizationStaticKeys.LOGS_Task_RelationshipCrisis, 
                                 new Dictionary<string, string> { { "Value", uniqueTribesWithBadRelationships.Count.ToString() } })
                        .Stack(out PCNotificationStackableEntity entity)
                        .SetSource(this, entity);
                }

                return;
            }


            IReadOnlyList<PCCitizenTribeRelation> citizenTribeRelations = RelationsManager.Relations;
            HashSet<string> uniqueTribes = GetUniqueTribesWithBadRelationships(citizenTribeRelations);
            // The count shown is the number of distinct tribes in crisis relations, not the number
            // of relations.
            task = NotificationManager.CreateNotificationObject<PCNotificationTask>(LocalizationStaticKeys.LOGS_Task_RelationshipCrisis, 
                                                                                    ENotificationType.RelationsCrisis, 
                                                                                    new Dictionary<string, string> { { "Value", uniqueTribes.Count.ToString() } })
                                      .AsAlarming()
                                      .Stack(out PCNotificationStackableEntity stackableEntity)
                                      .SetSource(this, stackableEntity);

            NotificationManager.SendTask(task);
        }

        /// <summary>
        /// Collects tribe ids from every relation below the second bracket. A set is used so a
        /// tribe in several bad relations counts once. Example: A-B and A-C below the bracket give
        /// {A, B, C}, which is 3.
        /// </summary>
        private HashSet<string> GetUniqueTribesWithBadRelationships(IEnumerable<PCCitizenTribeRelation> pcCitizenTribeRelations)
        {
            HashSet<string> uniqueTribes = new HashSet<string>();
            foreach (PCCitizenTribeRelation tribeRelation in pcCitizenTribeRelations)
            {
                if (tribeRelation.GetValue() < Defaults.Data.RelationBrackets[1])
                {
                    uniqueTribes.Add(tribeRelation.Tribe1.GetId());
                    uniqueTribes.Add(tribeRelation.Tribe2.GetId());
                }
            }

            return uniqueTribes;
        }

        /// <summary>
        /// Sent from CalculateChange when a relation moves into separation from non-zero contact;
        /// skipped while inactive.
        /// </summary>
        private void SendRelationshipNormalizationNotification()
        {
            if (!_IsActive)
            {
                return;
            }
            
            PCNotificationLog log = NotificationManager.CreateNotificationObject<PCNotificationLog>(LocalizationStaticKeys.LOGS_Log_RelationshipChange_Normalization,
                                                                                                    Defaults.CommonVisualDefinition.RelationIcon,
                                                                                                    ENotificationType.RelationshipNormalization,
                                                                                                    new Dictionary<string, string>
                                                                                                    {
                                                                                                        {"TribeA", Tribe1.GetName()},
                                                                                                        {"TribeB", Tribe2.GetName()}
                                                                                                    })
                                                       .AsLow()
                                                       .SetSource(this);

            NotificationManager.SendLog(log);
        }

        public void ShowInRelationshipPanel()
        {
            HyperlinkManager.RequestCustomHyperlinkActivation(PCDataHyperlinksTuple.EDestination.RelationshipPanel, PCDataHyperlinksTuple.EChildDestination.Category, Tribe1.GetId(), Tribe2.GetId());
        }

        /// <summary>
        /// Unlocked only when the score has reached the top bracket, which the clamp in
        /// CalculateChange allows exactly.
        /// </summary>
        private void TryUnlockAchievement_FriendsWillBeFriends()
        {
            if (AchievementsManager.IsAchievementUnlocked("ach_friends_will_be_friends"))
            {
                return;
            }

            if (!HasMaxRelation())
            {
                return;
            }
            
            AchievementsManager.UnlockAchievement("ach_friends_will_be_friends");
        }

        
        /// <summary>
        /// Reads LastContact, so it judges the most recent calculation's contact. From
        /// CalculateChange this already includes the current contact, because LastContact is set
        /// before the event fires.
        /// </summary>
        private void TryUnlockAchievement_Segregation()
        {
            if (AchievementsManager.IsAchievementUnlocked("ach_separationist"))
            {
                return;
            }

            if (!IsSeparation(LastContact))
            {
                return;
            }
            
            AchievementsManager.UnlockAchievement("ach_separationist");
        } 
        
        /// <summary>
        /// Sent only for non-zero full-mode changes, and skipped until the telemetry host is
        /// initialized. Change and score are rounded to whole numbers, so a 0.4 change reports 0.
        /// </summary>
        private void CallTribeRelationshipUpdateEventInTelemetry(float relationChange)
        {
            if (!TelemetryManager.HostIsInitialized)
            {
                return;
            }
            
            object paramsTable = new
            {
                game_time              = TelemetryManager.Telemetry_Daytime,
                tribe_one_name         = Tribe1.GetId(),
                tribe_two_name         = Tribe2.GetId(),
                relation_status_name   = RelationStatus,
                relation_change_amount = Mathf.RoundToInt(relationChange),
                relation_amount        = Mathf.RoundToInt(Value.Value),
            };

            TelemetryManager.TrySetEvent("tribe_relationship_update", paramsTable);
        }
    }
}
