/*
 * Quest effect asset that declares one required value; its private helper formats a log entry
 * holding a tribe name and an unrest change.
 */
using PC.Citizens;
using PC.Conditions;
using PC.GameEvents;
using PC.Quests;
using System.Collections.Generic;
using UnityEngine;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectQuestModifyQuestingTribeUnrest", menuName = "PC/Effects/Quest/QuestingTargets/ModifyQuestingTribeUnrest")]
    public class PCEffectQuestModifyQuestingTribeUnrest : PCEffectQuest
    {
        protected override int RequiredNumberOfValues => 1;

        protected override void Execute(PCEffectDescription effectDescription, IConditionQuestContext questContext, PCQuest quest)
        {
        }

        /// <summary>
        /// The change is rated by passing false to GetEffectValueProfit, whereas the citizen,
        /// resource and relation effects pass true.
        /// </summary>
        private void AddLog(PCCitizenTribe tribe, int unrestChange)
        {
            Dictionary<string, string> values = new Dictionary<string, string>()
            {
                ["Tribe"] = tribe.GetName(),
                ["Value"] = unrestChange.ToString()
            };

            AddLog(GetEffectValueProfit(unrestChange, false), values);
        }
    }
}
