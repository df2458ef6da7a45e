/*
 * Gives the scavenger's citizen the status named by the first value, either activating it at once
 * or queueing it as a scavenger status.
 */
using PC.Conditions;
using PC.Effects;
using PC.Logistics;
using UnityEngine;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectScavengerSetStatus", menuName = "PC/Effects/Scavenger/SetStatus")]
    public class PCEffectScavengerSetStatus : PCEffectScavenger
    {
        protected override int RequiredNumberOfValues => 1;

        protected override int MaxAllowedNumberOfValues => 2;

        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context, PCLogisticRequestExecutor scavenger)
        {
            if (scavenger == null)
            {
                Debug.LogError($"{nameof(PCEffectScavengerSetStatus)}: no scavenger available, status {effectDescription.Values[0]} not set.");
                return;
            }

            // Queueing needs exactly two values with the second parsing as true, such as [id,
            // true]; false, an unparsable string or a single value all activate immediately.
            if (effectDescription.Values.Count == 2 && bool.TryParse(effectDescription.Values[1], out bool noOwnerExit) && noOwnerExit)
            {
                scavenger.Citizen.StatusManager.EnqueueScavengerStatus(effectDescription.Values[0]);
            }
            else
            {
                scavenger.Citizen.StatusManager.ActivateStatus(effectDescription.Values[0]);
            }
        }
    }
}
