/*
 * Changes one tribe ideology by an integer amount, with the ideology id in the first value and the
 * amount in the second, then adds the base tribe log.
 */
using PC.Citizens;
using PC.Conditions;
using UnityEngine;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectTribeModifyIdeology", menuName = "PC/Effects/Tribe/ModifyIdeology")]
    public class PCEffectTribeModifyIdeology : PCEffectTribe
    {
        protected override int RequiredNumberOfValues => 2;

        protected override void Execute(PCEffectDescription effectDescription, IConditionTribeContext context, PCCitizenTribe tribe)
        {
            if (!tribe.TribeIdeologyManager.TryGetIdeology(effectDescription.Values[0], out var ideology))
            {
                Debug.LogError($"Could not find ideology with id: {effectDescription.Values[0]}");
                return;
            }
            
            // If the amount does not parse, the ideology stays as it is and no log entry is added.
            if (TryParseToInt(effectDescription.Values[1], out var value))
            {
                ideology.ModifyIdeology(value);
                AddTribeLog(tribe);
            }
        }
    }
}
