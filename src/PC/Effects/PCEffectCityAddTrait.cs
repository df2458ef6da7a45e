/*
 * Adds the event trait named by the first value to the city's trait holder, keyed by the context
 * id, and logs the trait only when the add returns an instance.
 */
using PC.Conditions;
using PC.GameEvents;
using PC.Traits;
using UnityEngine;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityAddTrait", menuName = "PC/Effects/City/AddTrait")]
    public class PCEffectCityAddTrait : PCEffectCityTrait
    {
        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            var traitInstance = TraitsManager.TraitsHolder.AddEventTrait(effectDescription.Values[0], context.GetContextId());
            // A null instance means nothing was added, so no log is written.
            if (traitInstance != null)
            {
                AddLog(context.GetContextId(), traitInstance, false);
            }
        }
    }
}
