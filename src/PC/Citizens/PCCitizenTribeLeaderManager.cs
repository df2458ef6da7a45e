/*
 * Manages one tribe's leaders: a pool of leader instances assigned to the tribe, and the current
 * TribeLeader. LateInitialize chooses a starting leader from the scenario, a random affiliated
 * leader or the tribe asset's default, then duplicates and installs it and fills extra pool slots.
 * Later changes go through TryChangeTribeLeader and SetTribeLeader. These move the leader between
 * tribes' pools, swap effects for an active tribe, record the milestone, send telemetry and raise
 * EventTribeLeaderChanged. Initialize must set the tribe before any of this runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Scenarios;
using UnityEngine;
using IXRANEX;
using Zenject;


namespace PC.Citizens
{
    public class PCCitizenTribeLeaderManager : VMSerializableScriptableObject
    {
        [Inject]
        PCCitizenManager CitizenManager = default;
        [Inject]
        ITimeManager TimeManager = default;
        [Inject]
        private PCScenarioManager ScenarioManager = default;
        [Inject]
        private PCTelemetryManager TelemetryManager = default;

        [SerializeField]
        private List<PCCitizenLeader> LeadersPool = new List<PCCitizenLeader>();

        /// <summary>
        /// With includeCurrentLeader false a new filtered list is built; otherwise the live pool
        /// list itself is returned, so a caller's changes alter the pool.
        /// </summary>
        public List<PCCitizenLeader> GetLeadersPool(bool includeCurrentLeader)
        {
            if (includeCurrentLeader == false)
                return LeadersPool.Where(leader => leader != TribeLeader).ToList();
            else
                return LeadersPool;
        }
        
        public PCCitizenLeader GetLeaderFormPoolByID(string leaderId)
        {
            // Returns null when no pool member has the id.
            return LeadersPool.Find(leader => leader.GetId() == leaderId);
        }

        [field: SerializeField] public PCCitizenLeader TribeLeader { get; private set; }
        [SerializeField]
        private PCCitizenTribe Tribe;

        [field: SerializeField] public int LeaderChangedMilestone {get; private set;}

        [field: SerializeField]
        public event Action<PCCitizenLeader> EventTribeLeaderChanged;

        
        internal void Initialize(PCCitizenTribe tribe)
        {
            Tribe = tribe;
        }

        /// <summary>
        /// Only empties the list and clears TribeLeader; unlike RemoveLeaderFromPool, it does not
        /// reassign any leader's tribe.
        /// </summary>
        public void ResetLeaders()
        {
            TribeLeader = null;
            LeadersPool.Clear();
        }


        //Assign leaders at the start of gameplay, temporarily or start scenario
        public void LateInitialize()
        {
            // With no scenario running, the scenario lookup is skipped and the id is empty.
            var startingLeaderAssetId = ScenarioManager.ScenarioToRun
                ? ScenarioManager.ScenarioToRun.GetStartingLeaderIdByTribeId(Tribe.GetAssetId()) : "";

            var leaders = AffiliatedLeaders();
            var defaultLeader = Tribe.Asset.Data.DefaultLeader;

            //based on ScenarioStartingLeaders
            if (!startingLeaderAssetId.IsNullOrEmpty())
            {
                // Priority order: a scenario starting leader overrides the asset default. Without
                // one, a scenario that asks for randomization substitutes a random affiliated
                // leader's asset id. Otherwise DefaultLeader stays.
                defaultLeader = startingLeaderAssetId;
            }
            else if (ScenarioManager.ScenarioToRun && ScenarioManager.ScenarioToRun.Asset.Data.RandomizeStartingLeader)
            {
                defaultLeader = leaders.GetRandomElement().GetAssetId();
            }

            //based on TribalPresetAssetset
            foreach (var leader in leaders)
            {
                // Only the affiliated leader whose asset id matches is used; its duplicate joins
                // the pool and becomes leader with the initialization flag, so no milestone or
                // telemetry is recorded.
                if (defaultLeader.IsNullOrEmpty() || leader.GetAssetId() != defaultLeader)
                    continue;

                var duplicatedLeader = CitizenManager.DuplicateLeader(leader);
                AddLeaderToPool(duplicatedLeader);
                SetTribeLeader(duplicatedLeader, true);
                break;
            }

            //we use presetTribe that does not match with selected leader
            if(TribeLeader == null && CitizenManager.GetState().LeadersById.TryGetValue(defaultLeader, out var usedLeader))
            {
                // Fallback when no free affiliated leader matched: the id is looked up among all
                // leaders, and if that leader already leads a tribe, a random affiliated leader is
                // duplicated instead. SetTribeLeader then pools the copy if its tribe differs.
                var target = usedLeader.IsTribeLeader ? leaders.GetRandomElement() : usedLeader;
                var duplicatedLeader = CitizenManager.DuplicateLeader(target);
                SetTribeLeader(duplicatedLeader, true);
            }


            if (TribeLeader == null)
            {
                Debug.LogError($"Can't find proper leader. Make sure that actor assigned to leader with id=[{Tribe.Asset.Data.DefaultLeader}] has [{Tribe.GetAssetId()}] at AvailableTribeAffiliations list.");
            }

            // Extra leaders are assigned only when the tribe already has citizens.
            if (Tribe.Citizens.Count > 0)
            {
                AssignExtraLeaders();
            }
        }
        /// <summary>
        /// A random pool member is duplicated and assigned directly, bypassing SetTribeLeader, so
        /// the copy is not pooled and no effects, milestone or events run.
        /// </summary>
        public void AssignLeaderForPresetTribe()
        {
            if(TribeLeader != null) //has leader
            {
                return;
            }

            if (LeadersPool.Count > 0)
            {
                var randomizedLeader = LeadersPool.GetRandomElement();
                TribeLeader = CitizenManager.DuplicateLeader(randomizedLeader);
                return;
            }

            Debug.LogError($"No available leader for tribe [{Tribe.GetId()}]. Any random leader will be assigned instead");
            var leaders = CitizenManager.GetState().LeadersById.Values.ToList();
            leaders.Shuffle();
            foreach (var extraLeader in leaders)
            {
                TribeLeader = extraLeader;
            }
        }

        public void AssignExtraLeaders()
        {
            // Non-preset tribes need a leader first, and a pool with more than one member is left
            // as it is.
            if (TribeLeader == null && !Tribe.IsPreset) return;
            if (LeadersPool.Count > 1) return;

            var leaders = AffiliatedLeaders();
            leaders.Shuffle();

            var leadersUsageById = CitizenManager.GetState().LeadersUsageById;

            // Shuffling first and then sorting by usage puts the least-used leaders first; ties
            // stay in shuffled order because OrderBy is stable. LeadersUsageById needs an entry
            // for every affiliated asset id.
            foreach (var extraLeader in leaders.OrderBy(x => leadersUsageById[x.GetAssetId()]).ToList())
            {
                // The pool cap is AddiotionalLeadersCount, plus one for a preset tribe. For
                // example, with 2 a normal tribe's pool stops at 2 members, leader included, and a
                // preset tribe's at 3.
                if (LeadersPool.Count >= (Tribe.AddiotionalLeadersCount + (Tribe.IsPreset ? 1 : 0))) return;

                // For non-preset tribes the current leader is skipped by instance id and by asset
                // id, so no second copy of it joins.
                if (!Tribe.IsPreset && extraLeader.GetId() == TribeLeader.GetId()) continue;
                if (!Tribe.IsPreset && extraLeader.GetAssetId() == TribeLeader.GetAssetId()) continue;
                // Leaders whose actor disallows tribe creation are skipped; leaders without an
                // actor pass.
                if (extraLeader.Actor != null && !extraLeader.Actor.AllowDuringTribeCreation) continue;

                var duplicatedLeader = CitizenManager.DuplicateLeader(extraLeader);
                AddLeaderToPool(duplicatedLeader);
            }
        }
        
        /// <summary>
        /// Candidates are leaders whose affiliation list contains this tribe's asset id, that are
        /// not locked and that belong to no tribe.
        /// </summary>
        private List<PCCitizenLeader> AffiliatedLeaders()
        {
            return CitizenManager.GetState().LeadersById.Select(leader => leader.Value)
                .Where(leader => leader.TribeAffiliationId().Contains(Tribe.GetAssetId()) && !leader.Locked && leader.Tribe == null).ToList();
        }

        public void ClearLeadersAfterAssimilation()
        {
            LeadersPool.Clear();
        }

        /// <summary>
        /// Takes the first leader found for the asset id, without duplicating it, and pools it;
        /// returns null with a warning when none exist.
        /// </summary>
        public PCCitizenLeader AddLeaderToPoolByAssetId(string leaderAssetId)
        {
            var leaders = CitizenManager.GetLeaderByAssetIds(leaderAssetId);
            if (leaders.Count == 0)
            {
                Debug.LogWarning($"Couldn't add leader {leaderAssetId}. Leader was not found.");
                return null;
            }
            
            var leader = leaders.First();
            AddLeaderToPool(leader);
            return leader;
        }
        
        public PCCitizenLeader AddLeaderToPoolById(string leaderId)
        {
            if (CitizenManager.GetState().LeadersById.TryGetValue(leaderId, out var leader))
            {
                AddLeaderToPool(leader);
                return leader;
            }
            else
            {
                Debug.LogWarning($"Couldn't add leader {leaderId}. Leader was not found.");
                return null;
            }
        }
        
        public void ReplaceCurrentLeaderWithRandomLeader()
        {
            // Draws from the pool without the current leader; a null draw leaves the leader
            // unchanged.
            var newLeader = GetLeadersPool(false).GetRandomElement();
            if (newLeader != null)
            {
                TryChangeTribeLeader(newLeader);
            }
        }

        public bool TryChangeTribeLeader(PCCitizenLeader newLeader)
        {
            // Rejects null, the current leader and any leader already leading a tribe; the event
            // fires only on success here, never for initialization-time sets.
            if (newLeader && newLeader != TribeLeader && !newLeader.IsTribeLeader)
            {
                SetTribeLeader(newLeader, false);
                EventTribeLeaderChanged?.Invoke(newLeader);
                return true;
            }

            return false;
        }

		/// <summary>
		/// prevLeader is captured first so that, after the swap, its effects can be deactivated and
		/// it can be reported to telemetry.
		/// </summary>
		private void SetTribeLeader(PCCitizenLeader newLeader, bool isSetDuringInitialize)
        {
            var prevLeader = TribeLeader;

            if (TribeLeader == newLeader || newLeader.IsTribeLeader) return;

            if (TribeLeader != null)
            {
                TribeLeader = null;
            }
            
            var prevTribe = newLeader.Tribe;
            // A leader coming from another tribe is removed from that tribe's pool before joining
            // this one, and AddLeaderToPool reassigns its tribe.
            if (prevTribe != Tribe)
            {
                prevTribe?.TribeLeaderManager.RemoveLeaderFromPool(newLeader);
                AddLeaderToPool(newLeader);
            }

            TribeLeader = newLeader;

            // Effects switch only while the tribe is active.
            if (Tribe.IsActive())
            {
                if (prevLeader) prevLeader.DeactivateEffects();
                if (newLeader) newLeader.ActivateEffects(isSetDuringInitialize);
            }

            // Only changes after initialization record the milestone and send telemetry.
            if (!isSetDuringInitialize)
            {
                LeaderChangedMilestone = TimeManager.GetCurrentMilestone();
                CallTribeLeaderChangedEventInTelemetry(prevLeader);
            }
        }

        public void AddLeaderToPool(PCCitizenLeader leader)
        {
            // A leader already in the pool is ignored, so its tribe is assigned only on the first
            // add.
            if (!LeadersPool.Contains(leader))
            {
                leader.AssignToTribe(Tribe);
                LeadersPool.Add(leader);
            }
        }

        public void RemoveLeaderFromPool(PCCitizenLeader leader)
        {
            if (LeadersPool.Contains(leader))
            {
                // Removing the current leader also clears TribeLeader.
                if (TribeLeader == leader) TribeLeader = null;
                leader.AssignToTribe(null);
                LeadersPool.Remove(leader);
            }
        }

        private void CallTribeLeaderChangedEventInTelemetry(PCCitizenLeader oldLeader)
        {
            // Nothing is sent until the telemetry host is initialized; a missing previous leader
            // is reported as "none".
            if (!TelemetryManager.HostIsInitialized) return;

            var eventData = new 
            {
                daytime = TelemetryManager.Telemetry_Daytime,
                tribe_id = Tribe.GetId(),
                old_leader_id = oldLeader ? oldLeader.GetId() : "none",
                new_leader_id = TribeLeader.GetId()
            };

            TelemetryManager.TrySetEvent("tribe_leader_changed", eventData);
        }
    }
}
