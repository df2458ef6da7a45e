/*
 * Manages a workforce's worker slots for one skill, or for no skill. It holds a maximum slot
 * count, the assigned citizens and a per-tribe telemetry tally. Opening a slot asks the workforce
 * distributor for a worker, and closing one goes through RelatedWorkforce.RemoveWorker. The
 * assigned list itself changes only in AssignCitizen and UnassignCitizen, each of which raises
 * EventCitizenAssignmentChanged. When a skill is set, Initialize subscribes to the citizen state's
 * tribe-skill-reduced event and OnDestroy unsubscribes, so citizens whose tribe loses the skill
 * are dropped. Production points add each counted citizen's skill bonus to the citizen's own
 * points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using Zenject;

namespace PC.Citizens
{
    public class PCCitizenWorkforceSkillSlots : IXRANEX.VMSerializableScriptableObject
    {
        /// <summary>
        /// The JsonProperty names are the serialized keys, so changing them changes the saved
        /// format.
        /// </summary>
        [SerializeField] [JsonProperty(PropertyName = "C")] private List<PCCitizen> _AssignedCitizens = new List<PCCitizen>();
        [SerializeField] [JsonProperty(PropertyName = "M")] private int _MaxSlotsCount;
        [SerializeField] [JsonProperty(PropertyName = "S")] private PCCitizenSkill _Skill;
        [SerializeField] [JsonProperty(PropertyName = "W")] private PCCitizenWorkforce _RelatedWorkforce;

        [field: SerializeField] [field: JsonProperty(PropertyName = "ECS")] public event Action<PCCitizenWorkforceSkillSlots, List<PCCitizen>> EventClosingSlots;
        [field: SerializeField] [field: JsonProperty(PropertyName = "ESC")] public event Action<PCCitizenWorkforceSkillSlots> EventOpenedSlotsCountChanged;
        [field: SerializeField] [field: JsonProperty(PropertyName = "ESR")] public event Action<PCCitizenWorkforceSkillSlots> EventSlotsCountChangedRefreshOnly;
        [field: SerializeField] [field: JsonProperty(PropertyName = "EAC")] public event Action<PCCitizenWorkforceSkillSlots> EventCitizenAssignmentChanged;

        /// <summary>
        /// Net assignments minus unassignments per tribe, updated only while the telemetry host is
        /// initialized.
        /// </summary>
        [SerializeField] [JsonProperty(PropertyName = "T")] public Dictionary<PCCitizenTribe, int> Telemetry_LastWorkersAssignmentChange = new Dictionary<PCCitizenTribe, int>();

        public int MaxSlotsCount => _MaxSlotsCount;
        public PCCitizenSkill Skill => _Skill;
        public IReadOnlyList<PCCitizen> AssignedCitizens => _AssignedCitizens;
        public PCCitizenWorkforce RelatedWorkforce => _RelatedWorkforce;

        public void Initialize(PCCitizenSkill relatedSkill, int maxSlotsCount, PCCitizenWorkforce relatedWorkforce)
        {
            _Skill = relatedSkill;
            _MaxSlotsCount = maxSlotsCount;
            _RelatedWorkforce = relatedWorkforce;

            // Slots without a skill never subscribe, and OnDestroy checks _Skill the same way
            // before unsubscribing.
            if (_Skill)
                relatedWorkforce.CitizenManager.GetState().EventTribeSkillReduced += OnTribeSkillReduced;
        }

        private PCCitizenWorkforceDistributor GetWorkforceDistributor() => _RelatedWorkforce.WorkforceDistributor;
        public bool HasFreeSlots() => AssignedCitizens.Count < _MaxSlotsCount;

        /// <summary>
        /// When calculateIncoming is true, every assigned citizen counts. Otherwise only those
        /// currently active users of the workforce's usage slots count.
        /// </summary>
        public int CalculateProductionPoints(bool calculateIncoming = false)
        {
            int productionPoints = 0;

            void AddProductionPoints(PCCitizen citizen)
            {
                productionPoints += GetCitizenSkillBonus(citizen);
                productionPoints += citizen.CalculateProductionPoints();
            }

            int assignedCitizensCount = _AssignedCitizens.Count;

            if (calculateIncoming)
                for (int i = 0; i < assignedCitizensCount; i++)
                    AddProductionPoints(_AssignedCitizens[i]);
            else
            {
                PCStructureContentUsageSlots ussages = _RelatedWorkforce.GetUsageSlots();
                for (int i = 0; i < assignedCitizensCount; i++)
                {
                    PCCitizen citizen = _AssignedCitizens[i];
                    if (ussages.ContainsActiveUser(citizen))
                        AddProductionPoints(citizen);
                }
            }

            return productionPoints;
        }

        /// <summary>
        /// Finds the tribe's instance of this slot's skill by reference and returns its bonus, or 0
        /// when the tribe lacks it.
        /// </summary>
        public int GetCitizenSkillBonus(PCCitizen citizen)
        {
            PCCitizenSkillInstance skill = null;
            foreach (PCCitizenSkillInstance tribeSkill in citizen.Tribe.GetSkills())
            {
                if (tribeSkill.GetSkill() == Skill)
                {
                    skill = tribeSkill;
                    break;
                }
            }
            return skill ? skill.GetBonus() : 0;
        }

        private void OnTribeSkillReduced(PCCitizenTribe tribe, PCCitizenSkillInstance skillInstance)
        {
            if (skillInstance.GetSkillID() != Skill.GetId()) return;
            // The level test does not depend on the citizen, so either every assigned citizen of
            // that tribe is removed (effective level 0 or below) or none is. ToList finishes the
            // query before any removal.
            var citizens = _AssignedCitizens
                .Where(c => c.Tribe == tribe)
                .Where(c => !(skillInstance.GetLevel() > 0))
                .ToList();
            foreach (PCCitizen citizen in citizens)
            {
                RelatedWorkforce.RemoveWorker(citizen, true, this, false, true);
            }
        }

        /// <summary>
        /// Slots without a skill accept any level, while skilled slots require at least level 1.
        /// </summary>
        public bool OpenSlot() => OpenSlot(Skill != null ? 1 : int.MinValue, int.MaxValue);

        /// <summary>
        /// Requires a free slot. The event fires only when the distributor accepts the request, and
        /// assignment itself is left to that path.
        /// </summary>
        public bool OpenSlot(int minLevelLimit, int maxLevelLimit)
        {
            if (HasFreeSlots())
            {
                PCCitizenWorkforceDistributor workforceDistributor = GetWorkforceDistributor();
                if (workforceDistributor && workforceDistributor.RequestWorker(this, minLevelLimit, maxLevelLimit))
                {
                    EventOpenedSlotsCountChanged?.Invoke(this);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// For a slot with no skill and a preferred tribe, the first citizen of another tribe goes
        /// first. Otherwise the most recently added citizen is removed.
        /// </summary>
        private bool CloseSlot()
        {
            if (AssignedCitizens.Count > 0)
            {
                PCCitizen citizenToRemove = null;
                if (Skill == null && RelatedWorkforce.PreferredTribe != null)
                    citizenToRemove = AssignedCitizens.FirstOrDefault(c => c.Tribe != RelatedWorkforce.PreferredTribe);
                if (citizenToRemove == null)
                    citizenToRemove = AssignedCitizens[AssignedCitizens.Count - 1];
                RelatedWorkforce.RemoveWorker(citizenToRemove, true, this, false, true);
                return true;
            }
            return false;
        }

        public void OpenSlots(int count)
        {
            // Stops at the first request that fails.
            for (int i = 0; i < count; i++)
                if (!OpenSlot())
                    break;
        }
        
        public void CloseSlots(int count)
        {
            // The event receives the last count assigned citizens. When tribe preference picks
            // someone else, these may differ from the ones CloseSlot removes.
            // EventOpenedSlotsCountChanged fires even when count is 0.
            count = Mathf.Clamp(count, 0, AssignedCitizens.Count);
            EventClosingSlots?.Invoke(this, _AssignedCitizens.GetRange(AssignedCitizens.Count - count, count));
            for (int i = 0; i < count; i++)
                if (!CloseSlot())
                    break;

            EventOpenedSlotsCountChanged?.Invoke(this);
        }

        public void CloseSlots(List<PCCitizen> citizensToRemove)
        {
            int count = Mathf.Clamp(citizensToRemove.Count, 0, AssignedCitizens.Count);
            // The event receives the tail of the assigned list with as many entries as
            // citizensToRemove, not that list itself.
            EventClosingSlots?.Invoke(this, _AssignedCitizens.GetRange(AssignedCitizens.Count - count, count));
            for (int i = 0; i < citizensToRemove.Count; i++)
                RelatedWorkforce.RemoveWorker(citizensToRemove[i], true, this, false, true);

            EventOpenedSlotsCountChanged?.Invoke(this);
       }

        public void NotifyOpenedSlotsCountChanged() => EventOpenedSlotsCountChanged?.Invoke(this);
        public void NotifyOpenedSlotsCountChangedRefreshOnly(PCCitizenWorkforceSkillSlots obj) => EventSlotsCountChangedRefreshOnly?.Invoke(this);

        public bool ContainsCitizen(PCCitizen citizen) => AssignedCitizens.Contains(citizen);

        public void AssignCitizen(PCCitizen citizen)
        {
            _AssignedCitizens.Add(citizen);
            Telemetry_UpdateWorkerAssigmentData(citizen, 1);
            EventCitizenAssignmentChanged?.Invoke(this);
        }
        public void UnassignCitizen(PCCitizen citizen)
        {
            _AssignedCitizens.Remove(citizen);
            Telemetry_UpdateWorkerAssigmentData(citizen, -1);
            EventCitizenAssignmentChanged?.Invoke(this);
        }

        public int FreeSlotsCount => MaxSlotsCount - AssignedCitizens.Count;
        /// <summary>
        /// Example: 4 free citizens, 2 with the skill and maxCount 3 give 2. functionProvider is
        /// null when the workforce provider is not a building.
        /// </summary>
        public int GetPossibleSlotsCountToOpen(int maxCount)
        {
            PCBuildingInstance buildingProvider = RelatedWorkforce.GetWorkforceProvider() as PCBuildingInstance;
            IPCBuildingFunctionModuleTravelersHolderProvider functionProvider = buildingProvider?.ActiveFunction as IPCBuildingFunctionModuleTravelersHolderProvider;
            int possibleCount = Mathf.Min(
                GetWorkforceDistributor().GetFreeCitizensCount(functionProvider),
                GetWorkforceDistributor().GetAvailableCitizensWithSkillCount(Skill, functionProvider));

            if (maxCount > possibleCount)
                return possibleCount;

            return maxCount;
        }

        /// <summary>
        /// Lowering closes excess assigned citizens before shrinking the maximum. Example: max 5, 4
        /// assigned, value 2 closes 2 and sets the max to 2. Raising only sets the maximum and
        /// opens no slot. The notification fires even when the value is unchanged.
        /// </summary>
        public void ChangeSlotsCountToValue(int value)
        {
            if (value < 0) return;

            int diff = value - MaxSlotsCount;

            if (diff < 0)
            {
                if(_AssignedCitizens.Count > value)
                    CloseSlots(Mathf.Abs(value - _AssignedCitizens.Count));
                // Adding a negative diff leaves _MaxSlotsCount equal to value.
                _MaxSlotsCount += diff;
            }
            else if (diff > 0) 
            {
                _MaxSlotsCount = value;
            }

            NotifyOpenedSlotsCountChanged();
        }

        private void Telemetry_UpdateWorkerAssigmentData(PCCitizen citizen, int value)
        {
            if (!_RelatedWorkforce.TelemetryManager.HostIsInitialized)
                return;

            if (!Telemetry_LastWorkersAssignmentChange.ContainsKey(citizen.Tribe))
                Telemetry_LastWorkersAssignmentChange.Add(citizen.Tribe, value);
            else
                Telemetry_LastWorkersAssignmentChange[citizen.Tribe] += value;
        }
        
        public override void OnDestroy()
        {
            // Unsubscribes only when a subscription could have been made and the workforce still
            // exists.
            if (PCGameController.CanExecuteOnDestroyMethod(this) && _Skill && RelatedWorkforce)
                RelatedWorkforce.CitizenManager.GetState().EventTribeSkillReduced -= OnTribeSkillReduced;
            base.OnDestroy();
        }
    }
}
