/*
 * Keeps one tribe's skill instances and its pool of skill points. Initialize seeds instances from
 * the tribe asset's skill list, and later calls add or level them through points or experience
 * unlocks. Every instance created here is subscribed so level changes report telemetry through the
 * tribe and raise the change events, and reductions are forwarded with the tribe attached.
 * Initialize must run first, since the add and event paths use the tribe reference.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using UnityEngine;
using IXRANEX;
using Zenject;
using static PC.Extensions.LocalizationExtensionMethods;

namespace PC.Citizens
{
    public class PCCitizenTribeSkillsManager : VMSerializableScriptableObject
    {
        #region Dependencies

        [Inject] private PCCitizenManager CitizenManager;
        [Inject] private Scenarios.PCScenarioManager ScenarioManager;

        #endregion Dependencies

        #region State and Events

        [SerializeField] [UsedImplicitly] private List<PCCitizenSkillInstance> Skills = new List<PCCitizenSkillInstance>();
        [SerializeField] [UsedImplicitly] private PCCitizenTribe Tribe;

        /// <summary>
        /// One point is spent per skill added or improved through points; AddSkillPoints raises the
        /// count event, but setting the property directly does not.
        /// </summary>
        [field: SerializeField] public int SkillPoints { get; set; }

        [field: SerializeField] public event Action SkillLevelChangedAction;
        [field: SerializeField] public event Action SkillPointsCountChangedAction;
        [field: SerializeField] public event Action<PCCitizenSkill> NewSkillAddedAction;

        #endregion State and Events

        [field: SerializeField] public event Action<PCCitizenTribe> EventSkillsChanged;
        [field: SerializeField] public event Action<PCCitizenTribe, PCCitizenSkillInstance> EventSkillsReduced;

        #region Controllers

        internal void Initialize(PCCitizenTribe tribe)
        {
            Tribe = tribe;

            // Each tuple pairs a skill ID (Item1), resolved through the citizen manager's skill
            // lookup, with a starting level (Item2); no telemetry or change events are raised
            // while seeding.
            foreach (PCDataCitizenTribesTuple.SkillsTuple tupleData in Tribe.Asset.Data.Skills)
            {
                PCCitizenSkillInstance tmpCitizenSkillInstance = GenericFactory.Create<PCCitizenSkillInstance>(this, "Skills");

                tmpCitizenSkillInstance.Initialize(
                    CitizenManager.GetState().SkillsById.Get(tupleData.Item1),
                    tupleData.Item2);

                tmpCitizenSkillInstance.SkillLvlChanged += OnSkillLevelChanged;
                tmpCitizenSkillInstance.SkillLvlReduced += OnSkillLevelReduced;

                Skills.Add(tmpCitizenSkillInstance);
            }
        }

        #endregion Controllers

        #region Logic

        #region Setters/Getters

        public List<PCCitizenSkillInstance> GetSkills()
        {
            return Skills;
        }

        public PCCitizenSkillInstance GetSkill(string skillId)
        {
            // First instance whose skill ID matches, or null when none does.
            return Skills.Find((PCCitizenSkillInstance skill) => skill.GetSkill().GetId() == skillId);
        }

        public bool HasUnlockedSkill(PCCitizenSkill skill)
        {
            // Relies on the instance's conversion to bool, so a missing skill reads as false
            // whatever its level.
            return GetSkill(skill.GetId());
        }

        public bool HasSkill(PCCitizenSkill skill)
        {
            // Needs level 1 or more; a null skill returns false.
            return skill != null && HasSufficientSkillLvl(skill.GetId(), 1);
        }

        public bool HasSkillInstance(PCCitizenSkillInstance skill)
        {
            return GetSkills().Contains(skill);
        }

        public bool HasSufficientSkillLvl(string skillId, int level)
        {
            // True only if a matching instance is at least at level; e.g. an instance at level 2
            // with 3 requested gives false.
            return Skills.Find((PCCitizenSkillInstance skill) =>
                skill.GetSkill().GetId() == skillId && skill.GetLevel() >= level);
        }

        #endregion Setters/Getters

        #region Skills Addition/Core logic

        public void AddNewSkill(PCCitizenSkill skill, int skillLvl = 1)
        {
            PCCitizenSkillInstance newSkill = null;

            // Telemetry receives skillLvl as both the change and the new level, then
            // NewSkillAddedAction fires before EventSkillsChanged.
            newSkill = GenericFactory.Create<PCCitizenSkillInstance>(this, "Skills");
            newSkill.Initialize(skill, skillLvl);
            newSkill.SkillLvlChanged += OnSkillLevelChanged;
            newSkill.SkillLvlReduced += OnSkillLevelReduced;

            Skills.Add(newSkill);

            Tribe.CallTribeUpdateEventInTelemetry(skill.GetId(), skillLvl, skillLvl);
            NewSkillAddedAction?.Invoke(skill);
            EventSkillsChanged?.Invoke(Tribe);
        }

        public void AddNewSkillUsingPoints(PCCitizenSkill skill)
        {
            AddNewSkill(skill);

            // One point is spent after the skill is added at level 1.
            SkillPoints--;
            SkillPointsCountChangedAction?.Invoke();
        }

        public void AddSkillPoints(int skillPointsToAdd)
        {
            SkillPoints += skillPointsToAdd;
            SkillPointsCountChangedAction?.Invoke();
        }

        public PCCitizenSkillInstance ImproveSkill(PCCitizenSkill skill)
        {
            if (skill is null)
            {
                return null;
            }

            // Matches the instance's object name against the skill ID rather than using
            // GetSkill(); no match returns null and spends nothing.
            PCCitizenSkillInstance foundSkill =
                Skills.Find((PCCitizenSkillInstance instance) => instance.name == skill.GetId());

            if (foundSkill)
            {
                foundSkill.ChangeLevel(1);
                SkillPoints--;
                SkillPointsCountChangedAction?.Invoke();
            }

            return foundSkill;
        }

        public void ImproveSkill(PCCitizenSkillInstance skill)
        {
            // Only instances held by this tribe are levelled and paid for.
            if (Skills.Contains(skill))
            {
                skill.ChangeLevel(1);
                SkillPoints--;
                SkillPointsCountChangedAction?.Invoke();
            }
        }

        public void UnlockExperienceTierSkill(string skillIdToLevelUp)
        {
            IReadOnlyDictionary<string, PCCitizenSkill> allSkills = CitizenManager.GetState().SkillsById;
            // Unknown IDs are ignored; a held skill gains one level, otherwise it is added at
            // level 1, and no skill points are spent either way.
            if (allSkills.ContainsKey(skillIdToLevelUp))
            {
                if (HasUnlockedSkill(allSkills[skillIdToLevelUp]))
                {
                    GetSkill(skillIdToLevelUp).ChangeLevel(1);
                }
                else
                {
                    AddNewSkill(allSkills[skillIdToLevelUp]);
                }
            }
        }

        public void ResetAllSkills()
        {
            // Drops the instances without unsubscribing them or raising any event.
            Skills.Clear();
        }

        #endregion Skills Addition/Core logic

        #endregion Logic

        #region Event handling

        private void OnSkillLevelChanged(PCCitizenSkillInstance skillInstance, int change)
        {
            // Telemetry gets the skill ID, the level delta and the resulting level, e.g. +1 taking
            // level 2 to 3.
            Tribe.CallTribeUpdateEventInTelemetry(skillInstance.GetSkill().GetId(), change,
                skillInstance.GetLevel());
            SkillLevelChangedAction?.Invoke();
            EventSkillsChanged?.Invoke(Tribe);
        }

        private void OnSkillLevelReduced(PCCitizenSkillInstance skillInstance)
        {
            EventSkillsReduced?.Invoke(Tribe, skillInstance);
        }

        #endregion Event handling
    }
}
