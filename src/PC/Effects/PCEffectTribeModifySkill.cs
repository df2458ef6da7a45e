/*
 * Shifts a tribe skill level by a signed amount. For a non-negative duration it also schedules a
 * pooled tick-based event that later reverses the shift on the same skill instance. Values are
 * skill id, duration and amount, in that order; a missing skill or an unparsable number stops the
 * effect.
 */
using System;
using System.Collections.Generic;
using PC.Citizens;
using PC.Conditions;
using UnityEngine;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectTribeModifySkill", menuName = "PC/Effects/Tribe/ModifySkill")]
    public class PCEffectTribeModifySkill : PCEffectTribe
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
                skill.ChangeLevel(value);

                // A negative duration makes the change permanent; with time 10 and value 3, the
                // skill rises by 3 now and drops by 3 when the event finishes.
                if (time >= 0)
                {
                    var timeEvent = PoolingManager.Create<PCTimeTickBasedEvent>();
                    // The skill and amount go in this order because OnDurationFinished reads them
                    // back as Parameters[0] and Parameters[1].
                    timeEvent.Initialize(time, OnDurationFinished, skill, value);
                }
                
                AddLog(tribe, skill, value);
            }
        }

        private void OnDurationFinished(PCTimeTickBasedEvent timeTickBasedEvent)
        {
            var skillInstance = timeTickBasedEvent.Parameters[0] as PCCitizenSkillInstance;
            var value = Convert.ToInt32(timeTickBasedEvent.Parameters[1]);

            skillInstance.ChangeLevel(-(value));
        }

        private void AddLog(PCCitizenTribe tribe, PCCitizenSkillInstance skill, int change)
        {
            var logParams = new Dictionary<string, string>()
            {
                ["Tribe"] = tribe.GetName(),
                ["Skill"] = skill.GetSkill().GetId(),
                ["Value"] = change.ToString(),
            };
            
            // The base helper derives the log tone from the change.
            AddLog(GetEffectValueProfit(change, true), logParams);
        }
    }
}
