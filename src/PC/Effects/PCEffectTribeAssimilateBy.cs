/*
 * Merges the target tribe into another tribe through the citizen manager's state, then logs both
 * names as a neutral entry. The second value is the index of the absorbing tribe within the
 * condition context.
 */
using PC.Citizens;
using PC.Conditions;
using PC.GameEvents;
using System.Collections.Generic;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectTribeAssimilateBy", menuName = "PC/Effects/Tribe/AssimilateBy")]
    public class PCEffectTribeAssimilateBy : PCEffectTribe
    {
        [Inject] PCCitizenManager CitizenManager;
        protected override int RequiredNumberOfValues => 2;

        protected override void Execute(PCEffectDescription effectDescription, IConditionTribeContext context, PCCitizenTribe tribe)
        {
            // A non-integer index ends the effect without a log entry; an index the context cannot
            // resolve is logged.
            if (!TryParseToInt(effectDescription.Values[1], out int idOfTheOtherTribe))
            {
                return;
            }

            PCCitizenTribe tribeToAssimilateBy = context.GetTribe(idOfTheOtherTribe);

            if(tribeToAssimilateBy == null)
            {
                Debug.LogError($"Could not get tribe with index: {idOfTheOtherTribe}");
                return;
            }

            // The effect's own tribe goes first and the absorbing tribe second.
            CitizenManager.GetState().AssimilateTribe(tribe, tribeToAssimilateBy);

            this.AddLog(tribe, tribeToAssimilateBy);
        }

        private void AddLog(PCCitizenTribe tribe, PCCitizenTribe secondTribe)
        {
            Dictionary<string, string> values = new Dictionary<string, string>()
            {
                ["Tribe1"] = tribe.GetName(),
                ["Tribe2"] = secondTribe.GetName()
            };

            AddLog(PCGameEventsLogEntry.ELogType.Neutral, values);
        }
    }
}
