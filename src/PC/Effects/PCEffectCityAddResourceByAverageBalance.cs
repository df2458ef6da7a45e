/*
 * Adds an amount of a resource that is proportional to that resource's own balance. Value 1 is a
 * float multiplier or, if it doesn't parse, the name of a runtime event variable. It is multiplied
 * by the saved-or-current balance that the quest manager reports for the resource in this context.
 * The result is added under the Event source and logged afterwards.
 */
using PC.Conditions;
using PC.Quests;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityAddResourceByAverageBalance", menuName = "PC/Effects/City/AddResourceByAverageBalance")]
    public class PCEffectCityAddResourceByAverageBalance : PCEffectCity
    {
        [Inject] private PCResourceManager ResourceManager;
        [Inject] private PCQuestManager QuestManager;

        protected override int RequiredNumberOfValues => 2;

        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            string resourceId = effectDescription.Values[0];
            PCResource resource = ResourceManager.GetResource(resourceId);
            float resourceValueMultiplier;
            if (!TryParseToFloat(effectDescription.Values[1], out resourceValueMultiplier))
            {
                resourceValueMultiplier = RuntimeEventManager.GetState().GetVariable(effectDescription.Values[1]);
            }
            // The int cast truncates toward zero, e.g. 0.25 × 30 = 7.5 adds 7, and a negative
            // multiplier gives a negative amount.
            int valueToAdd = (int) (resourceValueMultiplier * QuestManager.SavedOrCurrentResourceBalanceCount(context, resourceId));
            
            // There is no tech perk check here; the amount goes straight to AddResource.
            ResourceManager.AddResource(resourceId, valueToAdd,
                new (EResourceChangeSourceType.Event.ToString(), context.GetContextId()));
            AddLog(resource, valueToAdd);
        } 
        
        private void AddLog(PCResource resource, int valueToAdd)
        {
            var placeholders = new System.Collections.Generic.Dictionary<string, string>()
            {
                ["Resource"] = resource.Asset.TextIconWithName, 
                ["Value"] = valueToAdd.ToString()
            };
            AddLog(GetEffectValueProfit(valueToAdd, true), placeholders);
        }
    }
}
