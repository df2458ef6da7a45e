/*
 * Grants a resource in proportion to a tribe's population. Values are the resource ID and a
 * multiplier, which is either a float literal or the name of a runtime event variable.
 */
using PC.Citizens;
using PC.Conditions;
using PC.Quests;
using UnityEngine;
using System.Collections.Generic;
using Zenject;
using System;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectTribeAddResourceByPopulation", menuName = "PC/Effects/Tribe/AddResourceByPopulation")]
    public class PCEffectTribeAddResourceByPopulation : PCEffectTribe
    {
        [Inject] private PCResourceManager ResourceManager;
        [Inject] private PCQuestManager QuestManager;

        protected override int RequiredNumberOfValues => 2;

        protected override void Execute(PCEffectDescription effectDescription, IConditionTribeContext context, PCCitizenTribe tribe)
        {
            string resourceID = effectDescription.Values[0];
            PCResource resource = ResourceManager.GetResource(resourceID);

            if(!TryParseToFloat(effectDescription.Values[1], out float percentage))
            {
                // When the second value is not a float, it is read as a variable name from the
                // runtime event state.
                percentage = RuntimeEventManager.GetState().GetVariable(effectDescription.Values[1]);
            }

            // The product is truncated toward zero: 0.15 times 27 citizens gives 4.05, so 4 units
            // are added.
            int valueToAdd = (int)(percentage * QuestManager.SavedOrCurrentTribePopulationCount(context, tribe.GetId()));

            // The change is tagged with the Event source type and the context ID.
            ResourceManager.AddResource(resourceID, valueToAdd, new Tuple<string,string>(nameof(EResourceChangeSourceType.Event), context.GetContextId()));

            AddLog(resource, valueToAdd);
        }

        private void AddLog(PCResource resource, int valueToAdd)
        {
            Dictionary<string, string> values = new Dictionary<string, string>()
            {
                ["Resource"] = resource.Asset.TextIconWithName,
                ["Value"] = valueToAdd.ToString()
            };

            AddLog(GetEffectValueProfit(valueToAdd, true), values);
        }
    }
}
