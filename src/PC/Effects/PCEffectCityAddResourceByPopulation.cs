/*
 * Adds an amount of a resource scaled by the city's population. Value 0 is the resource id, and
 * value 1 is a float multiplier or, if it fails to parse, a runtime event variable name. The
 * multiplier is applied to the saved-or-current population count that the quest manager reports
 * for the context. The result is added under the Event source and then logged.
 */
using PC.Conditions;
using PC.Quests;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityAddResourceByPopulation", menuName = "PC/Effects/City/AddResourceByPopulation")]
    public class PCEffectCityAddResourceByPopulation : PCEffectCity
    {
        [Inject] private PCResourceManager ResourceManager;
        [Inject] private PCQuestManager QuestManager;
        
        /// <summary>
        /// Overrides the log key so entries use the shared add_resource text for the effect's
        /// Target.
        /// </summary>
        protected override string LogId => $"EventsConditionsAndEffects/Effect_{Target}_add_resource";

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
            // The int cast truncates toward zero, e.g. a multiplier of 0.1 with 57 citizens gives
            // 5.7 and adds 5.
            int valueToAdd = (int) (resourceValueMultiplier * QuestManager.SavedOrCurrentCityPopulationCount(context));
            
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
