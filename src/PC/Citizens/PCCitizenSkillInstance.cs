/*
 * Tracks one skill's level together with a trait-driven level cap and bonus multiplier. The raw
 * Level is stored separately from the cap, and GetLevel clamps it into LevelCap, so a cap hides
 * levels without discarding them. GetBonus reads the productivity table at the effective level and
 * scales it by the multiplier. SkillLvlChanged reports changes, and SkillLvlReduced fires only
 * when the effective level drops.
 */
using System;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Citizens
{
    public class PCCitizenSkillInstance : VMSerializableScriptableObject
    {
        [field: SerializeField] public event Action<PCCitizenSkillInstance, int> SkillLvlChanged;
        [field: SerializeField] public event Action<PCCitizenSkillInstance> SkillLvlReduced;

        [SerializeField] private int Level;
        [SerializeField] private PCCitizenSkill Skill;
        [SerializeField] private float TraitBonusModificator = 1;
        [SerializeField] private Vector2Int LevelCap;

        [Inject] private PCDefaults Defaults;

        public void Initialize(PCCitizenSkill skill, int level)
        {
            name = skill.GetId();
            Skill = skill;
            Level = level;
            TraitBonusModificator = 1;
            LevelCap = new Vector2Int(0, Defaults.Data.MaxSkillLevel);
        }

        public PCCitizenSkill GetSkill() => Skill;
        public string GetSkillID() => Skill.GetId();

        public int GetMaxLevel() => LevelCap.y;
        /// <summary>
        /// Example: with Level 7 and cap (0, 5) this returns 5. Removing the cap makes it return 7
        /// again.
        /// </summary>
        public int GetLevel() => Mathf.Clamp(Level, LevelCap.x, LevelCap.y);

        /// <summary>
        /// The bonus table is indexed by the effective level, so it needs an entry for every level
        /// from the cap's minimum to its maximum. Example: an entry of 10 with a multiplier of 1.5
        /// gives 15.
        /// </summary>
        public int GetBonus() => Mathf.RoundToInt(Skill.Asset.Data.ProductivitySkilBonus[GetLevel()] * TraitBonusModificator);

        public void TryActivateTraitBonusModificator(float value)
        {
            if (!TraitBonusModificatorActivated)
                TraitBonusModificator = value;
        }

        public void DeactivateTraitBonusModificator()
        {
            if (TraitBonusModificatorActivated)
                TraitBonusModificator = 1.0f;
        }

        /// <summary>
        /// A value of 1 means inactive. Activating with 1 therefore has no effect, and a second
        /// activation is ignored until DeactivateTraitBonusModificator runs.
        /// </summary>
        private bool TraitBonusModificatorActivated => TraitBonusModificator != 1;

        public void TraitCapSkill(bool activate, (int Min, int Max) range)
        {
            int lvl = GetLevel();

          
            if (activate && !TraitCapSkillActivated)
            {
                // The range is clamped to 0 through MaxSkillLevel. A cap is applied only when none
                // is active, so caps never stack, and a range equal to (0, MaxSkillLevel) leaves
                // the skill counted as uncapped.
                LevelCap = new Vector2Int(range.Min < 0 ? 0 : range.Min, range.Max > Defaults.Data.MaxSkillLevel ? Defaults.Data.MaxSkillLevel : range.Max);
            }
            else if (!activate && TraitCapSkillActivated)
                LevelCap = new Vector2Int(0, Defaults.Data.MaxSkillLevel);

            // The difference is taken between effective levels. Example: Level 7 capped to (0, 5)
            // gives -2, which raises both events.
            int diff = GetLevel() - lvl;

            if (diff != 0) SkillLvlChanged?.Invoke(this, diff);
            if (diff < 0) SkillLvlReduced?.Invoke(this);
        }

        public bool TraitCapSkillActivated => LevelCap.x != 0 || LevelCap.y != Defaults.Data.MaxSkillLevel;

        public void ChangeLevel(int change)
        {
            if (change == 0) return;

            int lvl = GetLevel();

            // The raw level may move outside the cap, and even below zero. The event reports the
            // requested change, not the effective one. Example: at cap maximum 5, Level 5 plus 1
            // reports +1 while GetLevel stays 5.
            Level += change;
            SkillLvlChanged?.Invoke(this, change);

            if (lvl > GetLevel()) SkillLvlReduced?.Invoke(this);
        }
    }
}
