/*
 * When enabled, redistributes a cluster's citizens over the primary workforces of its buildings. A
 * new assignment runs when Enabled changes, when the schedule enters the "Phase_Rest" phase, and
 * when citizens are transferred to a non-null cluster. AssignWorkers empties every manually
 * assignable workforce, queues citizens by tribe, and groups workforces by logistic priority,
 * highest first. It then fills each workforce up to a per-priority fill limit from the defaults,
 * and after that hands out one citizen per workforce per round until it runs out of citizens or
 * open workforces. GetBestCitizen chooses a tribe for each skill slot, and ReleaseCitizen frees
 * one worker of a given tribe. Initialize must run after injection, because it subscribes to the
 * injected schedule manager.
 */
using PC.Citizens;
using System;
using System.Linq;
using IXRANEX;
using UnityEngine;
using PC.Laws;
using System.Collections.Generic;
using Zenject;

namespace PC
{
    public class PCCitizenWorkforceAutoAssigner : VMSerializableScriptableObject
    {
        [Inject] PCDefaults Defaults;
        [Inject] private PCCitizenScheduleManager ScheduleManager;
        [Inject] private PCLawManager LawManager;

        [SerializeField]
        private PCCitizenWorkforceDistributor RelatedDistributor;
        [SerializeField]
        private bool _Enabled;
        public bool Enabled
        {
            get
            {
                return _Enabled;
            }
            // Setting the same value does nothing. Enabling is silently refused while CanEnable is
            // false, but disabling is always accepted. The following AssignWorkers call returns at
            // once when disabled, so turning it off keeps the current assignments.
            set
            {
                if (value == _Enabled)
                {
                    return;
                }

                if (value)
                {
                    if (!CanEnable)
                    {
                        return;
                    }
                }

                _Enabled = value;
                AssignWorkers();
            }
        }

        /// <summary>
        /// Reads the law state on every call, so whether enabling is possible follows the current
        /// laws.
        /// </summary>
        public bool CanEnable { get => LawManager.GetState().IsAvailableDistrictAutonomy; }

        /// <summary>
        /// Stores the distributor and subscribes to phase changes and citizen transfers. Each extra
        /// call adds another subscription.
        /// </summary>
        public PCCitizenWorkforceAutoAssigner Initialize(PCCitizenWorkforceDistributor relatedDistributor)
        {
            this.RelatedDistributor = relatedDistributor;
            ScheduleManager.EventPhase += OnPhaseChanged;
            relatedDistributor.ClusterCitizenManager.EventCitizensTransferred += OnCitizensTransferred;

            return this;
        }

        private void OnPhaseChanged(string phase)
        {
            if(phase == "Phase_Rest")
            {
                AssignWorkers();
            }
        }

        private void OnCitizensTransferred(PCCluster from, PCCluster to)
        {
            // Transfers with a null destination do not trigger a new assignment.
            if (to != null)
            {
                AssignWorkers();
            }
        }

        private void AssignWorkers()
        {
            if (!Enabled)
            {
                return;
            }
            
            PCClusterBuildingManager clusterBuildingManager = RelatedDistributor.ClusterCitizenManager.Cluster.ClusterBuildingManager;
            List<PCCitizenWorkforce> workforces = new List<PCCitizenWorkforce>();
            // Buildings that have no primary workforce, or whose workforce cannot be assigned
            // manually, are left as they are. Every other workforce is emptied, so the passes
            // below start from zero workers.
            foreach (var building in clusterBuildingManager.BuildingInstances)
            {
                PCCitizenWorkforce primaryWorkforce = building.GetPrimaryWorkforce();
                if (primaryWorkforce == null || !primaryWorkforce.CanAssignWorkforceManually())
                {
                    continue;
                }
                primaryWorkforce.ClearWorkers();
                workforces.Add(primaryWorkforce);
            }

            Dictionary<PCCitizenTribe, Queue<PCCitizen>> citizensByTribes = new Dictionary<PCCitizenTribe, Queue<PCCitizen>>();
            // Within a tribe, citizens come out of the queue in the order of the Citizens
            // collection.
            foreach (var citizen in RelatedDistributor.ClusterCitizenManager.Citizens)
            {
                if (!citizensByTribes.TryGetValue(citizen.Tribe, out Queue<PCCitizen> citizensOfTribe))
                {
                    citizensOfTribe = new Queue<PCCitizen>();
                    citizensByTribes.Add(citizen.Tribe, citizensOfTribe);
                }
                
                citizensOfTribe.Enqueue(citizen);
            }

            // The as-cast is dereferenced right away, so every collected workforce's provider must
            // be a PCBuildingInstance.
            var workforcesByPriorities = workforces
                .GroupBy(w => (w.GetWorkforceProvider() as PCBuildingInstance).LogisticPriority.GetPriority())
                .OrderByDescending(g => g.Key)
                .ToList();

            HashSet<PCCitizenWorkforce> workforcesPool = new HashSet<PCCitizenWorkforce>(workforces);
            // The first pass fills each priority group, highest first, only up to that priority's
            // fill limit. Each later call runs one round per group with a limit of 1, so leftover
            // citizens are spread one at a time, still starting from the highest priority.
            AddWorkersToWorkforces(workforcesByPriorities, citizensByTribes, workforcesPool, true);
            while (citizensByTribes.Count > 0 && workforcesPool.Count > 0)
            {
                AddWorkersToWorkforces(workforcesByPriorities, citizensByTribes, workforcesPool, false, 1);
            }
        }

        private void AddWorkersToWorkforces(List<IGrouping<int, PCCitizenWorkforce>> workforcesByPriorities, 
            Dictionary<PCCitizenTribe, Queue<PCCitizen>> citizensByTribes, HashSet<PCCitizenWorkforce> workforcesPool,
            bool checkPrioritySlots, int passes = -1)
        {
            foreach (var priorityGroup in workforcesByPriorities)
            {
                if (citizensByTribes.Count == 0)
                {
                    return;
                }

                // The pass budget resets for each group, so passes counts rounds within a group,
                // and -1 means rounds continue until the group's list is empty.
                var passesRemaining = passes;
                
                // The list is reversed here and then walked from its last index, so workforces are
                // visited in their original group order. Walking backwards lets RemoveAt drop the
                // current entry without skipping the next one.
                var workforcesByPriority = priorityGroup.Reverse().ToList();
                while (citizensByTribes.Count > 0 && workforcesByPriority.Count > 0 && (passesRemaining == -1 || passesRemaining > 0))
                {
                    if (passesRemaining > 0)
                    {
                        passesRemaining--;
                    }

                    for (int wIndex = workforcesByPriority.Count - 1; wIndex >= 0; wIndex--)
                    {
                        if (citizensByTribes.Count == 0)
                        {
                            break;
                        }

                        var workforce = workforcesByPriority[wIndex];

                        // Workforces removed from the shared pool in earlier passes are dropped
                        // from this group's list when they are reached.
                        if (!workforcesPool.Contains(workforce))
                        {
                            workforcesByPriority.RemoveAt(wIndex);
                            continue;
                        }
                        
                        // For example, 2 workers in 5 slots gives 0.4. With a limit of 0.5 the
                        // workforce takes one more worker, reaching 0.6, and then stops. With zero
                        // slots the ratio is NaN or infinity, so the comparison below fails.
                        float currentPriorityFilled = (float)workforce.WorkingCitizens.Count / (float)workforce.GetWorkforceSlots();
                        // The priority key must be a valid index or key in
                        // WorkforcePrioritiesLimits.
                        float priorityLimit = checkPrioritySlots ? Defaults.Data.WorkforcePrioritiesLimits[priorityGroup.Key] : 1f;

                        PCCitizen nextCitizen = null;

                        // Only the first skill slot that has space and a matching citizen gets a
                        // worker in a round. continue keeps the workforce in the list for the next
                        // round.
                        if (priorityLimit > currentPriorityFilled)
                        {
                            foreach (var skillSlots in workforce.WorkforceSkillsSlots)
                            {
                                if (!skillSlots.HasFreeSlots())
                                {
                                    continue;
                                }

                                nextCitizen = GetBestCitizen(skillSlots.Skill, citizensByTribes);

                                if (nextCitizen)
                                {
                                    workforce.TryToAddWorker(nextCitizen, skillSlots);
                                    break;
                                }
                            }

                            if (nextCitizen)
                            {
                                continue;
                            }

                            // No free skill slot found a fitting citizen, so the workforce leaves
                            // the pool for the rest of this assignment.
                            workforcesPool.Remove(workforce);
                        }
                        else
                        {
                            // Above a limit below 1, the workforce only leaves this pass's list
                            // and stays open for the later one-by-one rounds. At a limit of 1 it
                            // is full, so it leaves the pool.
                            if (priorityLimit == 1f)
                            {
                                workforcesPool.Remove(workforce);
                            }
                        }

                        workforcesByPriority.RemoveAt(wIndex);
                    }
                }
            }
        }

        /// <summary>
        /// With no required skill, every tribe that still has queued citizens is a candidate.
        /// Otherwise only the tribes with the highest positive level in that skill qualify. Among
        /// the candidates it picks those with the fewest skills at level 1 or above, then the
        /// lowest total of skill levels. For example, if tribes A and B both have the skill at
        /// level 2 and C has it at level 1, then A and B qualify, and B wins if it has 2 skills at
        /// level 1 or above against A's 3. It returns null when no tribe has the skill.
        /// </summary>
        PCCitizen GetBestCitizen(PCCitizenSkill requiredSkill, Dictionary<PCCitizenTribe, Queue<PCCitizen>> citizensByTribes)
        {
            List<PCCitizenTribe> citizensOfTribes = null;
            if (requiredSkill == null)
            {
                citizensOfTribes = citizensByTribes.Select(t => t.Key).ToList();
            }
            else
            {
                citizensOfTribes = new List<PCCitizenTribe>();
                int bestTribeRank = 0;
                foreach (var tribePair in citizensByTribes)
                {
                    var tribe = tribePair.Key;
                    var tribeSkill = tribe.GetSkills().FirstOrDefault(s => s.GetSkill() == requiredSkill);
                    if (tribeSkill && tribeSkill.GetLevel() > 0)
                    {
                        if(tribeSkill.GetLevel() > bestTribeRank)
                        {
                            bestTribeRank = tribeSkill.GetLevel();
                            citizensOfTribes.Clear();
                            citizensOfTribes.Add(tribe);
                        }
                        else if(tribeSkill.GetLevel() == bestTribeRank)
                        {
                            citizensOfTribes.Add(tribe);
                        }
                    }
                }
            }
            
            PCCitizenTribe bestTribe = null;
            
            // by rank
            var groupByRank = citizensOfTribes
                .GroupBy(t => t.GetSkills().Count(s => s.GetLevel() >= 1))
                .OrderBy(g => g.Key)
                .FirstOrDefault();

            if (groupByRank != null)
            {
                // by strength
                bestTribe = groupByRank
                    .OrderBy(t => t.GetSkills().Sum(s => s.GetLevel()))
                    .FirstOrDefault();
            }

            if (bestTribe == null)
            {
                return null;
            }
            
            var queue = citizensByTribes[bestTribe];
            var citizen = queue.Dequeue();
            // Removing an emptied tribe is what makes citizensByTribes.Count reach zero, which
            // ends the assignment loops.
            if (queue.Count == 0)
            {
                citizensByTribes.Remove(bestTribe);
            }
            
            return citizen;
        }
        
        /// <summary>
        /// Frees at most one citizen of the tribe whose main workplace is a building. It picks the
        /// lowest logistic priority first, and on a tie the workplace with the most workers. If no
        /// citizen matches, nothing happens.
        /// </summary>
        public void ReleaseCitizen(PCCitizenTribe tribe)
        {
            var possibleCitizensToRelease = RelatedDistributor.ClusterCitizenManager.Citizens
                .Where(c =>
                    c.Tribe == tribe
                    && c.Workplace != null
                    && c.Workplace.IsMainCitizenWorkplaceAssigment
                    && c.Workplace.GetWorkforceProvider() is PCBuildingInstance)
                .OrderBy(c => (c.Workplace.GetWorkforceProvider() as PCBuildingInstance).LogisticPriority.GetPriority())
                .ThenByDescending(c => c.Workplace.WorkingCitizens.Count);
            
            var citizenToRelease = possibleCitizensToRelease.FirstOrDefault();
            
            if (citizenToRelease != null)
            {
                citizenToRelease.Workplace.RemoveWorker(citizenToRelease, true, null, false, true);
            }
        }

        public override void OnDestroy()
        {
            // Removes the phase handler only when the game controller allows OnDestroy logic and
            // ScheduleManager is still set.
            if (PCGameController.CanExecuteOnDestroyMethod(this) && ScheduleManager)
            {
                ScheduleManager.EventPhase -= OnPhaseChanged;
            }
            base.OnDestroy();
        }
    }
}
