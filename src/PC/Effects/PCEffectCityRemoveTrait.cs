/*
 * Removes the event trait named by the first value from the city's trait holder, and logs the
 * removal only when an instance comes back.
 */
using PC.Conditions;
using PC.GameEvents;
using PC.Traits;
using UnityEngine;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityRemoveTrait", menuName = "PC/Effects/City/RemoveTrait")]
    public class PCEffectCityRemoveTrait : PCEffectCityTrait
    {
        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            var traitInstance = TraitsManager.TraitsHolder.RemoveEventTrait(effectDescription.Values[0]);
            // A null result means no such trait was removed, so no log is written.
            if (traitInstance != null)
            {
                AddLog(context.GetContextId(), traitInstance, true);
            }
        }
    }
}
