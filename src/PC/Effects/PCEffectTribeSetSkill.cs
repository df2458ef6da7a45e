/*
 * Sets a tribe skill to an absolute level by applying its difference from the current level. For a
 * non-negative duration it also schedules a pooled tick-based event that subtracts that difference
 * again. Values are skill id, duration and target level; a missing skill or an unparsable number
 * stops the effect.
 */
using System;
using System.Collections.Generic;
using PC.Citizens;
using PC.Conditions;
using UnityEngine;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectTribeSetSkill", menuName = "PC/Effects/Tribe/SetSkill")]
    public class PCEffectTribeSetSkill : PCEffectTribe
    {
        protected override int RequiredNumberOfValues => 3;

        protected override void Execute(PCEffectDescription effectDescription, IConditionTribeContext context, PCCitizenTribe tribe)
        {
            var skill = tribe.GetSkill(effectDescription.Values[0]);
            if (skill == null)
            {
                Debug.LogError($"Could not find skill with id: {effectDescription.Values[0]}");
                return;
            }

            if (TryParseToInt(effectDescription.Values[1], out var time) && TryParseToInt(effectDescription.Values[2], out var value))
            {
                // For example, level 2 with target 5 gives a difference of 3, so the revert
                // subtracts 3 and returns the skill to 2 if nothing else changed the level in the
                // meantime.
                var diff = value - skill.GetLevel();
                skill.ChangeLevel(diff);

                if (time >= 0)
                {
                    var timeEvent = PoolingManager.Create<PCTimeTickBasedEvent>();
                    timeEvent.Initialize(time, OnDurationFinished, skill, diff);
                }
                
                // The log shows the target level, but its tone comes from the difference.
                AddLog(tribe, skill, value, diff);
            }
        }

        private void OnDurationFinished(PCTimeTickBasedEvent timeTickBasedEvent)
        {
            var skillInstance = timeTickBasedEvent.Parameters[0] as PCCitizenSkillInstance;
            var value = Convert.ToInt32(timeTickBasedEvent.Parameters[1]);

            skillInstance.ChangeLevel(-(value));
        }

        private void AddLog(PCCitizenTribe tribe, PCCitizenSkillInstance skill, int newValue, int change)
        {
            var logParams = new Dictionary<string, string>()
            {
                ["Tribe"] = tribe.GetName(),
                ["Skill"] = skill.GetSkill().GetId(),
                ["Value"] = newValue.ToString(),
            };
            
            AddLog(GetEffectValueProfit(change, true), logParams);
        }
    }
}
