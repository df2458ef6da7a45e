/*
 * Tribe effect asset that declares one required value; its private helper builds a log entry with
 * the tribe name and an unrest change.
 */
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using PC.Citizens;
using PC.Conditions;
using UnityEngine;
using PC.GameEvents;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectTribeAddUnrest", menuName = "PC/Effects/Tribe/AddUnrest")]
    public class PCEffectTribeAddUnrest : PCEffectTribe
    {
        protected override int RequiredNumberOfValues => 1;

        protected override void Execute(PCEffectDescription effectDescription, IConditionTribeContext context, PCCitizenTribe tribe)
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
