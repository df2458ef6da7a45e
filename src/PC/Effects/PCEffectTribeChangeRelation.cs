/*
 * Adjusts the relation value between the target tribe and another tribe from the condition
 * context. Value 1 is the other tribe's context index and value 2 is the integer change.
 */
using PC.Citizens;
using PC.Conditions;
using System.Collections.Generic;
using UnityEngine;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectTribeChangeRelation", menuName = "PC/Effects/Tribe/ChangeRelation")]
    public class PCEffectTribeChangeRelation :  PCEffectTribe
    {
        protected override int RequiredNumberOfValues => 3;

        protected override void Execute(PCEffectDescription effectDescription, IConditionTribeContext context, PCCitizenTribe tribe)
        {
            // Both integers must parse; if either one fails, the effect returns without a log
            // entry.
            if (!TryParseToInt(effectDescription.Values[1], out int idOfTheOtherTribe) ||
                !TryParseToInt(effectDescription.Values[2], out int changeValue))
            {
                return;
            }

            PCCitizenTribe tribeToChange = context.GetTribe(idOfTheOtherTribe);

            if (tribeToChange == null)
            {
                Debug.LogError($"Could not get tribe with id: {idOfTheOtherTribe}");
                return;
            }

            // The relation is read from the target tribe's relation map, keyed by the other tribe;
            // a missing entry is logged and nothing changes.
            if (!tribe.GetRelations().TryGetValue(tribeToChange, out PCCitizenTribeRelation relation))
            {
                Debug.LogError("Could not relation of " + tribe.GetName() + " and " + tribeToChange.GetName());
                return;
            }
                    
            relation.ApplyExternalChangeToValue(changeValue);

            // Logs both tribe names and the signed change, for example -5.
            this.AddLog(tribe, tribeToChange, changeValue);

        }

        private void AddLog(PCCitizenTribe tribe, PCCitizenTribe secondTribe, int change)
        {
            Dictionary<string, string> values = new Dictionary<string, string>()
            {
                ["Tribe1"] = tribe.GetName(),
                ["Tribe2"] = secondTribe.GetName(),
                ["Value"] = change.ToString()
            };

            AddLog(GetEffectValueProfit(change, true), values);
        }
    }
}
