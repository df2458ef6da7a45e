/*
 * Hands out a cluster's citizens to building workforce skill slots, matching each slot's skill
 * against the skill levels of the citizens' tribes. Candidates come from the cluster's idle
 * citizens first. When a building's active function holds travelers, they are transferred into the
 * cluster one at a time as further candidates. RequestWorkers fills one workforce from the highest
 * useful level down, and RequestWorker fills a single slot within a level range.
 * RequestAutoAssigment runs on the rest phase and swaps assigned workers for better-levelled free
 * or unskilled-slot citizens across the cluster. Initialize must run first, since it sets the
 * cluster manager every query reads and subscribes to the phase event that OnDestroy removes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    /// <summary>
    /// Keeps no assignment state of its own between calls; each query rebuilds its view from
    /// ClusterCitizenManager and the cluster's buildings.
    /// </summary>
    public class PCCitizenWorkforceDistributor : VMSerializableScriptableObject
    {
        private const int UNSKILLED_LEVEL = 0;

        [Inject]
        private PCCitizenScheduleManager ScheduleManager;

        [Inject]
        private PCCitizenManager CitizenManager;

        /// <summary>
        /// Set by Initialize; all lookups of idle citizens, tribes and buildings go through it, so
        /// it must be assigned before any other public call.
        /// </summary>
        [field: SerializeField] public PCClusterCitizenManager ClusterCitizenManager { get; private set; }

        [field: SerializeField] public PCCitizenWorkforceAutoAssigner WorkforceAutoAssigner { get; private set; }

        public void Initialize(PCClusterCitizenManager clusterCitizenManager)
        {
            ClusterCitizenManager = clusterCitizenManager;
            // The auto assigner is created with this distributor as its owner and initialised
            // against it; RequestAutoAssigment reads its Enabled flag on each call.
            WorkforceAutoAssigner = GenericFactory.Create<PCCitizenWorkforceAutoAssigner>(this).Initialize(this);
            // Matched by the unsubscribe in OnDestroy.
            ScheduleManager.EventPhase += OnPhaseChanged;
        }

        private void OnPhaseChanged(string phase)
        {
            // Only the rest phase triggers a rebalance; other phase names are ignored.
            if (phase == "Phase_Rest")
            {
                RequestAutoAssigment();
            }
        }

        #region Citizens  

        /// <summary>
        /// True when at least one candidate exists: an idle cluster citizen or, when a traveler
        /// holder is given, any tribe entry that still has a traveler. GetBestWorker uses it as an
        /// early exit.
        /// </summary>
        public bool CanAddCitizen(IPCBuildingFunctionModuleTravelersHolderProvider travelersHolderProvider = null)
        {
            if (ClusterCitizenManager.IdleCitizens.Count > 0) { return true; }

            if (travelersHolderProvider != null)
            {
                return travelersHolderProvider.TravelersHolderModule.Travelers.Any((t) => t.Value.Count > 0);
            }

            return false;
        }

        public int GetFreeCitizensCount(IPCBuildingFunctionModuleTravelersHolderProvider travelersHolderProvider = null)
        {
            // Counts idle cluster citizens plus every traveler in the holder across all tribes;
            // with no holder only idle citizens count.
            int travelersCount = travelersHolderProvider != null ? travelersHolderProvider.TravelersHolderModule.Travelers.Sum((t) => t.Value.Count) : 0;

            return ClusterCitizenManager.IdleCitizens.Count + travelersCount;
        }

        public int GetAvailableCitizensWithSkillCount(PCCitizenSkill skill, IPCBuildingFunctionModuleTravelersHolderProvider travelersHolderProvider = null)
        {
            // A null skill stands for an unskilled slot, so any free citizen qualifies.
            if (skill == null) { return GetFreeCitizensCount(travelersHolderProvider); }

            int travelersCount = travelersHolderProvider != null ? travelersHolderProvider.TravelersHolderModule.Travelers.Where((t) => t.Key.TribeSkills.HasSkill(skill)).Sum((t) => t.Value.Count) : 0;

            // A cluster citizen counts when its tribe has the skill and it either has no workplace
            // or sits in an unskilled slot there, since such a worker can be moved. Travelers
            // count when their tribe has the skill. For example, 2 such citizens without a
            // workplace, 1 in an unskilled slot and 3 matching travelers give 6.
            return ClusterCitizenManager.Citizens.Count((c) => c.Tribe.TribeSkills.HasSkill(skill) && (!c.HasAnyWorkplace || c.Workplace.GetSkillSlotsAssigment(c).Skill == null)) + travelersCount;
        }

        public void RequestAutoAssigment()
        {
            // The rebalance only runs while the auto assigner is enabled.
            if (!WorkforceAutoAssigner.Enabled) { return; }

            // Per-skill ceiling of what could be brought in: the highest level among tribes that
            // have free citizens or members in unskilled slots.
            var maxAvailableSkillLevels = GetMaxSkillsLevelsFromFreeAndUnskilledCitizens();
            // Only occupied skilled slots are candidates for upgrading; unskilled slots are the
            // source of replacements, not targets.
            var skillSlots = GetSkillSlots((skillSlots) => skillSlots.Skill != null);
            // Sorted ascending by their skill's ceiling, so the reverse loop below visits slots
            // with the highest attainable level first.
            var reorderedSkillSlots = ReoderSkillSlots(skillSlots);
            // Snapshot of the skill ranking, used to detect when a change to the ceilings reorders
            // the skills.
            var skillsOrder = GetCurrentSkillsOrder();

            // One pass over the slots. Returns false to ask for a fresh pass after the skill
            // ranking changed, and true once a pass completes without such a change.
            bool CheckSkillSlotConditionals()
            {
                for (int i = reorderedSkillSlots.Count - 1; i >= 0; i--)
                {
                    var skillSlots = reorderedSkillSlots[i];

                    // Skills no available tribe has, or whose ceiling has dropped to zero, cannot
                    // be improved.
                    if (maxAvailableSkillLevels.TryGetValue(skillSlots.Skill, out int levelToCheck) && levelToCheck > 0)
                    {
                        for (int j = 0; j < skillSlots.AssignedCitizens.Count; j++)
                        {
                            PCCitizen citizen = skillSlots.AssignedCitizens[j];
                            var citizenSkill = citizen.Tribe.GetSkills().FirstOrDefault((s) => s.GetSkill() == skillSlots.Skill);
                            // A citizen whose tribe lacks the skill counts as level 0.
                            int workerLevel = citizenSkill != null ? citizenSkill.GetLevel() : 0;

                            if (workerLevel < levelToCheck)
                            {
                                // Asks for a worker of exactly the ceiling level to replace this
                                // citizen. On success the replaced citizen becomes available, so
                                // its tribe's levels are merged into the ceilings.
                                if (TryToAddBestWorker(skillSlots, levelToCheck, levelToCheck, citizen))
                                {
                                    if (AddSkillsLevel(citizen.Tribe, maxAvailableSkillLevels))
                                    {
                                        // A raised ceiling can reorder the skills; if it does, the
                                        // slot list is re-sorted and the pass restarts so the
                                        // highest slots are visited first again.
                                        if (!ReorderSkillSlotsAndCount())
                                        {
                                            reorderedSkillSlots = ReoderSkillSlots(reorderedSkillSlots);
                                            return false;
                                        }
                                    }
                                }
                                else
                                {
                                    // No worker at that level could be placed, so this skill's
                                    // ceiling drops by one for the remaining citizens in this slot
                                    // and for later passes. Example: ceiling 3, worker level 1, no
                                    // level-3 worker found, so the ceiling becomes 2 and the next
                                    // citizen is tested against 2.
                                    levelToCheck--;
                                    maxAvailableSkillLevels[skillSlots.Skill] = levelToCheck;
                                    if (!ReorderSkillSlotsAndCount())
                                    {
                                        reorderedSkillSlots = ReoderSkillSlots(reorderedSkillSlots);
                                        return false;
                                    }
                                }
                            }
                        }

                    }
                }

                return true;
            }

            // Recomputes the ranking of skills by ceiling and compares it element by element with
            // the stored one. Any difference, including a different count, stores the new ranking
            // and returns false.
            bool ReorderSkillSlotsAndCount()
            {
                var order = GetCurrentSkillsOrder();

                if (order.Count == skillsOrder.Count)
                {
                    for (int i = 0; i < order.Count; i++)
                    {
                        if (order[i] != skillsOrder[i])
                        {
                            skillsOrder = order;
                            return false;
                        }
                    }

                    return true;
                }
                else
                {
                    skillsOrder = order;
                    return false;
                }
            }
            List<PCCitizenSkill> GetCurrentSkillsOrder()
            {
                // Ascending by ceiling; ties keep the dictionary's enumeration order.
                return maxAvailableSkillLevels.OrderBy((s) => s.Value).Select((s) => s.Key).ToList();
            }

            // Slots whose skill has no ceiling entry sort as 0, so they come first in the list and
            // are visited last.
            List<PCCitizenWorkforceSkillSlots> ReoderSkillSlots(IEnumerable<PCCitizenWorkforceSkillSlots> initialList) => initialList.OrderBy((s) => maxAvailableSkillLevels.TryGetValue(s.Skill, out var v) ? v : 0).ToList();

            // Passes repeat until one finishes without the skill ranking changing.
            do
            {
            } while (!CheckSkillSlotConditionals());
        }

        /// <summary>
        /// Fills one workforce level by level. Each round takes the slots whose remaining level is
        /// highest and calls OpenSlot on each until it returns false, with that level as both
        /// bounds. It then lowers those slots' levels by one, and stops once every level is below
        /// zero.
        /// </summary>
        public void RequestWorkers(PCCitizenWorkforce workforce)
        {
            if (workforce.WorkforceSkillsSlots.Count == 0) { return; }

            // Each slot starts at the best level any cluster tribe has in its skill, or 0 for
            // unskilled slots and skills no tribe has.
            var slotsSkillsHighestsLevels = GetSlotSkillsHighestsLevels(workforce);

            bool TryToAddWorkerByLevels()
            {
                // Example: a skilled slot starting at 2 and an unskilled slot at 0 are handled as
                // level 2 (skilled only), level 1 (skilled only) and level 0 (both). The maximum
                // is then -1 and the loop ends.
                int highestLevel = slotsSkillsHighestsLevels.Values.Max();

                if (highestLevel < 0) { return false; }

                var skills = slotsSkillsHighestsLevels.Where((s) => s.Value == highestLevel);

                if (highestLevel == 0)
                {
                    // At level 0, slots with no related workforce go first: the key is true for
                    // them, and descending order puts true before false.
                    skills = skills.OrderByDescending((s) => s.Key.RelatedWorkforce == null);
                }

                // Materialised so the set of slots at this level is fixed before the loop writes
                // decremented levels back into the same dictionary.
                skills = skills.ToList();

                foreach (var skill in skills)
                {
                    while (skill.Key.OpenSlot(highestLevel, highestLevel)) { }
                    // Lowering by one lets the slot take part again in the next round, at the next
                    // lower level.
                    slotsSkillsHighestsLevels[skill.Key]--;
                }

                return true;
            }

            do { } while (TryToAddWorkerByLevels());
        }
        /// <summary>
        /// Public entry that fills one slot with the best worker whose level lies in the inclusive
        /// range minLevelValue..maxLevelValue, without naming a citizen to replace.
        /// </summary>
        public bool RequestWorker(PCCitizenWorkforceSkillSlots skillSlots, int minLevelValue, int maxLevelValue)
        {
            return TryToAddBestWorker(skillSlots, minLevelValue, maxLevelValue);
        }
        /// <summary>
        /// Reads the tribe filter and traveler holder from the building's active function when the
        /// workforce provider is a building; otherwise neither applies. Returns true only when a
        /// worker was found and the workforce accepted it into this slot.
        /// </summary>
        private bool TryToAddBestWorker(PCCitizenWorkforceSkillSlots skillSlots, int minLevelValue, int maxLevelValue, PCCitizen citizenToReplace = null)
        {
            var buildingInstance = skillSlots.RelatedWorkforce.GetWorkforceProvider() as PCBuildingInstance;
            var tribeFilterHandler = buildingInstance ? buildingInstance.ActiveFunction as IPCBuildingCitizenTribeFilterHandlerProvider : null;

            var travelersHolderProvider = buildingInstance ? buildingInstance.ActiveFunction as IPCBuildingFunctionModuleTravelersHolderProvider : null;
            PCCitizen bestCitizen = GetBestWorker(skillSlots.Skill, minLevelValue, maxLevelValue, travelersHolderProvider, tribeFilterHandler, citizenToReplace, skillSlots.RelatedWorkforce.PreferredTribe);

            if (bestCitizen && skillSlots.RelatedWorkforce.TryToAddWorker(bestCitizen, skillSlots))
            {
                return true;
            }

            return false;
        }
        private PCCitizen GetBestWorker(PCCitizenSkill citizenSkill, int minLevelValue, int maxLevelValue, IPCBuildingFunctionModuleTravelersHolderProvider travelersHolderProvider, IPCBuildingCitizenTribeFilterHandlerProvider tribeFilterProvider, PCCitizen citizenToReplace = null, PCCitizenTribe preferredTribe = null)
        {
            // With no idle citizens or travelers there is nothing to hand out, unless a citizen is
            // being replaced, because an unskilled-slot worker can still be swapped in.
            if (!CanAddCitizen(travelersHolderProvider) && !citizenToReplace) { return null; }

            // A building's filter narrows the tribes; without one, every tribe known to
            // CitizenManager is allowed.
            var allowedTribes = tribeFilterProvider != null ? tribeFilterProvider.GetCitizenTribeFilterHandler().CitizenTribeFilter.GetAllowedTribes() : CitizenManager.GetTribes();

            // Unskilled slot: any free citizen will do, preferring the workforce's preferred
            // tribe.
            if (citizenSkill == null)
            {
                PCCitizen citizen = null;

                if (tribeFilterProvider != null)
                {
                    TryToGetFreeCitizenFromTribes(allowedTribes, travelersHolderProvider, out citizen, preferredTribe);
                }
                else
                {
                    TryToGetAnyFreeCitizen(travelersHolderProvider, out citizen, preferredTribe);
                }

                return citizen;
            }

            // Tribes are grouped by their level in the skill, 0 when they lack it; the
            // allowed-tribe list is applied only when a building supplies a filter.
            var tribesBySkillLevel = GetTribesBySkillLevel(citizenSkill, tribeFilterProvider != null ? allowedTribes : null);

            // Levels are scanned from highest down. Those above maxLevelValue are skipped and the
            // first below minLevelValue ends the search, so the best allowed level wins. Example:
            // levels 4, 3, 1 with range 1..3 try 3, then 1.
            foreach (int key in tribesBySkillLevel.Keys.OrderByDescending((k) => k))
            {
                if (key > maxLevelValue) { continue; }
                if (key < minLevelValue) { break; }

                var tribes = tribesBySkillLevel[key];
                // A free citizen of a tribe at this level is taken first, and any citizen being
                // replaced leaves its slot for this skill to make room.
                if (TryToGetFreeCitizenFromTribes(tribes, travelersHolderProvider, out var citizen))
                {
                    if (citizenToReplace) { RemoveCitizenFromWorkplaceBySkill(citizenToReplace, citizenSkill); }

                    return citizen;
                }
                else if (TryToGetCitizenAssignedToUnskilledSlotsFromTribes(tribes, out var citizenInUnskilledSlot, out var assignedUnskilledSlots))
                {
                    // Replace this unskilled worker for the better one
                    if (citizenToReplace == null)
                    {
                        // The displaced unskilled worker's slot needs a filler: a free citizen
                        // from the allowed tribes, or any free citizen when there is no filter.
                        if (tribeFilterProvider != null)
                        {
                            TryToGetFreeCitizenFromTribes(allowedTribes, travelersHolderProvider, out citizenToReplace);
                        }
                        else
                        {
                            TryToGetAnyFreeCitizen(travelersHolderProvider, out citizenToReplace);
                        }
                    }
                    else
                    {
                        // When replacing, the outgoing skilled worker leaves its skilled slot and
                        // becomes the filler for the unskilled slot instead.
                        RemoveCitizenFromWorkplaceBySkill(citizenToReplace, citizenSkill);
                    }

                    // Kept so the filler can be put into the same workforce once the skilled-tribe
                    // worker has left it.
                    var targetWorkforce = citizenInUnskilledSlot.Workplace;

                    RemoveCitizenFromWorkplaceBySkillSlots(citizenInUnskilledSlot, assignedUnskilledSlots);
                    // The variable is rebound to whichever free citizen the tribe's own manager
                    // hands out, and that citizen is returned to the caller for the skilled slot.
                    citizenInUnskilledSlot.Tribe.TribeCitizensManager.TryGetFreeCitizen(out citizenInUnskilledSlot, true);

                    // The filler takes the exact unskilled slot set that was vacated.
                    targetWorkforce.TryToAddWorker(citizenToReplace, assignedUnskilledSlots);

                    return citizenInUnskilledSlot;
                }
            }

            // No level in range yielded a free or movable citizen.
            return null;

            void RemoveCitizenFromWorkplaceBySkill(PCCitizen citizen, PCCitizenSkill skill)
            {
                // Removes the citizen from the first slot set in its workplace that has this
                // skill.
                RemoveCitizenFromWorkplaceBySkillSlots(citizen, citizen.Workplace.WorkforceSkillsSlots.FirstOrDefault((s) => s.Skill == skill));
            }

            void RemoveCitizenFromWorkplaceBySkillSlots(PCCitizen citizen, PCCitizenWorkforceSkillSlots skillSlots)
            {
                citizen.Workplace.RemoveWorker(citizen, true, skillSlots, false, true);
            }
        }

        /// <summary>
        /// Transfers one traveler of the first matching tribe that still has travelers into the
        /// cluster, then picks the first living idle citizen there. Without a holder nothing
        /// happens. The bool result is taken from the citizen reference itself.
        /// </summary>
        private bool TryToGetFreeCitizenFromTravelers(IPCBuildingFunctionModuleTravelersHolderProvider travelersHolderProvider, out PCCitizen citizen, IEnumerable<PCCitizenTribe> tribes = null)
        {
            citizen = null;

            if (travelersHolderProvider == null)
            {
                return false;
            }

            List<KeyValuePair<PCCitizenTribe, List<PCCitizen>>> travelerTribes;

            if (tribes != null)
            {
                travelerTribes = travelersHolderProvider.TravelersHolderModule.Travelers.Where((t) => t.Value.Count > 0 && tribes.Contains(t.Key)).ToList();
            }
            else
            {
                travelerTribes = travelersHolderProvider.TravelersHolderModule.Travelers.Where((t) => t.Value.Count > 0).ToList();
            }

            if (travelerTribes.Any())
            {
                travelersHolderProvider.TravelersHolderModule.TransferTravelersToClusterFromHolder(travelerTribes.First().Key, 1, true);
                citizen = ClusterCitizenManager.IdleCitizens.FirstOrDefault((c) => c.IsAlive());
            }

            return citizen;
        }

        /// <summary>
        /// Fallback order: a living idle citizen of the preferred tribe, then any living idle
        /// citizen, then a traveler of any tribe.
        /// </summary>
        private bool TryToGetAnyFreeCitizen(IPCBuildingFunctionModuleTravelersHolderProvider travelersHolderProvider, out PCCitizen citizen, PCCitizenTribe preferredTribe = null)
        {
            citizen = null;

            if (preferredTribe != null) { citizen = ClusterCitizenManager.IdleCitizens.FirstOrDefault((c) => c.Tribe == preferredTribe && c.IsAlive()); }
            if (!citizen) { citizen = ClusterCitizenManager.IdleCitizens.FirstOrDefault((c) => c.IsAlive()); }
            if (!citizen) { TryToGetFreeCitizenFromTravelers(travelersHolderProvider, out citizen); }

            return citizen != null;
        }

        /// <summary>
        /// Same fallback order as TryToGetAnyFreeCitizen but limited to the given tribes. The
        /// preferred tribe is used only when it is among them, and its idle citizens are not
        /// checked for being alive.
        /// </summary>
        private bool TryToGetFreeCitizenFromTribes(IEnumerable<PCCitizenTribe> tribes, IPCBuildingFunctionModuleTravelersHolderProvider travelersHolderProvider, out PCCitizen citizen, PCCitizenTribe preferredTribe = null)
        {
            citizen = null;

            if (preferredTribe != null && tribes.Contains(preferredTribe))
            {
                citizen = ClusterCitizenManager.IdleCitizens.FirstOrDefault((c) => preferredTribe == c.Tribe);
            }
            if (!citizen) { citizen = ClusterCitizenManager.IdleCitizens.FirstOrDefault((c) => tribes.Contains(c.Tribe)); }
            if (!citizen) { TryToGetFreeCitizenFromTravelers(travelersHolderProvider, out citizen, tribes); }

            return citizen != null;
        }

        /// <summary>
        /// Looks for a citizen of the given tribes, in this cluster, who works in an unskilled
        /// slot. The first scan skips workers whose tribe is their workplace's preferred tribe, so
        /// those stay put. If nothing else is found, one recursive scan with checkPreferred false
        /// accepts them too.
        /// </summary>
        private bool TryToGetCitizenAssignedToUnskilledSlotsFromTribes(IEnumerable<PCCitizenTribe> tribes, out PCCitizen citizenInUnskilledSlot, out PCCitizenWorkforceSkillSlots assignedUnskilledSlots, bool checkPreferred = true)
        {
            foreach (var tribe in tribes)
            {
                foreach (var citizen in tribe.Citizens)
                {
                    // Citizens with no cluster manager, or in another cluster, are not considered.
                    if (citizen.ClusterCitizenManager == null || citizen.ClusterCitizenManager.Cluster != this.ClusterCitizenManager.Cluster) { continue; }
                    if (!citizen.Workplace)
                    {
                        // A living citizen with no workplace is logged as an error; dead ones are
                        // skipped silently.
                        if (citizen.IsAlive()){
                            Debug.LogError("TryToGetCitizenAssignedToUnskilledSlotsFromTribes -> citizen.Workplace == null");
                        }
                       
                        continue;
                    }

                    if (citizen.Workplace.IsAssignedToSkillSlots(citizen, null, out assignedUnskilledSlots))
                    {
                        if (!checkPreferred || citizen.Workplace.PreferredTribe != citizen.Tribe)
                        {
                            citizenInUnskilledSlot = citizen;
                            return true;
                        }
                    }
                }
            }

            if (checkPreferred)
            {
                return TryToGetCitizenAssignedToUnskilledSlotsFromTribes(tribes, out citizenInUnskilledSlot, out assignedUnskilledSlots, false);
            }

            citizenInUnskilledSlot = null;
            assignedUnskilledSlots = null;
            return false;
        }
        /// <summary>
        /// Maps each level to the cluster tribes at that level in the skill, with tribes lacking
        /// the skill under 0; given a tribe list, only those tribes are grouped. Example: tribes at
        /// 2, 0 and 2 give {2: two tribes, 0: one tribe}.
        /// </summary>
        private Dictionary<int, List<PCCitizenTribe>> GetTribesBySkillLevel(PCCitizenSkill citizenSkill, List<PCCitizenTribe> tribes = null)
        {
            return (tribes == null ? ClusterCitizenManager.Tribes : ClusterCitizenManager.Tribes.Where(tribes.Contains)).GroupBy((t) =>
            {
                var skill = t.GetSkills().FirstOrDefault((s) => s.GetSkill() == citizenSkill);
                return skill != null ? skill.GetLevel() : 0;
            }).ToDictionary((g) => g.Key, (g) => g.ToList());
        }

        /// <summary>
        /// Collects per-skill ceilings from tribes that could supply a worker: first each tribe
        /// with a free citizen, then tribes of workers in occupied unskilled slots. Each tribe is
        /// merged once, and scanning stops as soon as every cluster tribe has been merged.
        /// </summary>
        private Dictionary<PCCitizenSkill, int> GetMaxSkillsLevelsFromFreeAndUnskilledCitizens()
        {
            var maxSkillsLevels = new Dictionary<PCCitizenSkill, int>();
            var tribes = new HashSet<PCCitizenTribe>();

            foreach (var tribe in ClusterCitizenManager.Tribes)
            {
                if (tribe.TribeCitizensManager.FreeCitizens.Count == 0) { continue; }

                AddSkillsLevel(tribe, maxSkillsLevels);
                tribes.Add(tribe);
            }

            if (tribes.Count != ClusterCitizenManager.Tribes.Count)
            {
                var unskilledSlotsCitizens = GetSkillSlots((skillSlots) => skillSlots.Skill == null).SelectMany((s) => s.AssignedCitizens);

                foreach (var citizen in unskilledSlotsCitizens)
                {
                    if (tribes.Contains(citizen.Tribe)) { continue; }

                    AddSkillsLevel(citizen.Tribe, maxSkillsLevels);
                    tribes.Add(citizen.Tribe);

                    if (tribes.Count == ClusterCitizenManager.Tribes.Count)
                    {
                        return maxSkillsLevels;
                    }
                }
            }

            return maxSkillsLevels;
        }

        /// <summary>
        /// Raises each skill's entry to the tribe's level where the entry is missing or lower, and
        /// returns true if any entry was added or raised; equal or lower levels leave it unchanged.
        /// </summary>
        private bool AddSkillsLevel(PCCitizenTribe tribe, Dictionary<PCCitizenSkill, int> maxSkillsLevels)
        {
            var orderChanged = false;

            foreach (var citizenSkill in tribe.GetSkills())
            {
                if (!maxSkillsLevels.TryGetValue(citizenSkill.GetSkill(), out var levelValue) || citizenSkill.GetLevel() > levelValue)
                {
                    maxSkillsLevels[citizenSkill.GetSkill()] = citizenSkill.GetLevel();
                    orderChanged = true;
                }
            }

            return orderChanged;
        }

        /// <summary>
        /// Highest level per skill over every cluster tribe, whether or not its citizens are free.
        /// </summary>
        private Dictionary<PCCitizenSkill, int> GetMaxSkillsLevels()
        {
            var maxSkillsLevels = new Dictionary<PCCitizenSkill, int>();

            foreach (var tribe in ClusterCitizenManager.Tribes)
            {
                foreach (var citizenSkill in tribe.GetSkills())
                {
                    if (!maxSkillsLevels.TryGetValue(citizenSkill.GetSkill(), out var levelValue))
                    {
                        maxSkillsLevels.Add(citizenSkill.GetSkill(), citizenSkill.GetLevel());
                    }
                    else if (citizenSkill.GetLevel() > levelValue)
                    {
                        maxSkillsLevels[citizenSkill.GetSkill()] = citizenSkill.GetLevel();
                    }
                }
            }

            return maxSkillsLevels;
        }

        /// <summary>
        /// One entry per slot set of the workforce, keyed by slot set so RequestWorkers can lower
        /// each slot's level on its own.
        /// </summary>
        private Dictionary<PCCitizenWorkforceSkillSlots, int> GetSlotSkillsHighestsLevels(PCCitizenWorkforce workforce)
        {
            var slotsSkillHighestLevels = new Dictionary<PCCitizenWorkforceSkillSlots, int>();

            foreach (var skillSlots in workforce.WorkforceSkillsSlots)
            {
                int highestLevel = 0;

                if (skillSlots.Skill != null)
                {
                    // DefaultIfEmpty keeps Max from throwing when no tribe has the skill, giving
                    // 0.
                    highestLevel = ClusterCitizenManager.Tribes.Select((t) => t.GetSkills().FirstOrDefault((s) => s.GetSkill() == skillSlots.Skill)).Where((s) => s != null).Select((s) => s.GetLevel()).DefaultIfEmpty(0).Max();
                }

                slotsSkillHighestLevels.Add(skillSlots, highestLevel);
            }

            return slotsSkillHighestLevels;
        }

        #endregion

        #region Utilities

        public override void OnDestroy()
        {
            // Unsubscribes only when the game controller allows OnDestroy logic for this object
            // and the schedule manager still exists.
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                if (ScheduleManager)
                {
                    ScheduleManager.EventPhase -= OnPhaseChanged;
                }
            }

            base.OnDestroy();
        }

        /// <summary>
        /// Walks each cluster building whose active function has workforces and skips workforces
        /// with a total count of zero or less. Returns the slot sets that have at least one
        /// assigned citizen and pass the condition.
        /// </summary>
        private List<PCCitizenWorkforceSkillSlots> GetSkillSlots(Func<PCCitizenWorkforceSkillSlots, bool> condition)
        {
            List<PCCitizenWorkforceSkillSlots> workforcesSlots = new List<PCCitizenWorkforceSkillSlots>();

            foreach (PCBuildingInstance building in ClusterCitizenManager.Cluster.ClusterBuildingManager.BuildingInstances)
            {
                if (building.ActiveFunction is PCBuildingFunctionWithWorkforces function)
                {
                    foreach (var workforce in function.Workforces)
                    {
                        if (workforce.GetTotalWorkforceCount() <= 0) { continue; }

                        foreach (var skillSlots in workforce.WorkforceSkillsSlots)
                        {
                            if (skillSlots.AssignedCitizens.Count > 0 && condition(skillSlots))
                            {
                                workforcesSlots.Add(skillSlots);
                            }
                        }
                    }
                }
            }

            return workforcesSlots;
        }

        #endregion
    }
}
