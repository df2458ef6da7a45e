/*
 * Grants a resource through an event. Value 0 is the resource id, and value 1 is either an integer
 * literal or the name of a runtime event variable that holds the amount. The log entry is written
 * before the change. If the resource is tied to a tech tree perk, the perk is unlocked instead and
 * no amount is added.
 */
using PC.Conditions;
using PC.TechTree;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityAddResource", menuName = "PC/Effects/City/AddResource")]
    public class PCEffectCityAddResource : PCEffectCity
    {
        [Inject] private PCResourceManager ResourceManager;

        protected override int RequiredNumberOfValues => 2;

        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            string resourceId = effectDescription.Values[0];
            PCResource resource = ResourceManager.GetResource(resourceId);
            int valueToAdd;
            // A non-integer value is read as a variable name, e.g. "Reward" takes the current
            // value of the runtime variable Reward.
            if (!int.TryParse(effectDescription.Values[1], out valueToAdd))
            {
                valueToAdd = RuntimeEventManager.GetState().GetVariable(effectDescription.Values[1]);
            }
            
            AddLog(resource, valueToAdd);

            if (ResourceManager.IsTechResource(resource, out PCTechTreePerk techTreePerk))
            {
                techTreePerk.TryUnlock(false);
            }
            else
            {
                // The change is tagged with the Event source type and the context id, so it can be
                // traced to the triggering event.
                ResourceManager.AddResource(resourceId, valueToAdd,
                    new (EResourceChangeSourceType.Event.ToString(), context.GetContextId()));
            }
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
