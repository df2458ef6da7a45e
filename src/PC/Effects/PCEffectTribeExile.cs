/*
 * Exiles the whole target tribe through its citizens manager and records a negative log entry
 * naming it.
 */
using PC.Citizens;
using PC.Conditions;
using UnityEngine;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectTribeExile", menuName = "PC/Effects/Tribe/Exile")]
    public class PCEffectTribeExile : PCEffectTribe
    {
        protected override int RequiredNumberOfValues => 0;

        protected override void Execute(PCEffectDescription effectDescription, IConditionTribeContext context, PCCitizenTribe tribe)
        {
            tribe.TribeCitizensManager.Exile();
            this.AddTribeLog(tribe);
        }
    }
}
