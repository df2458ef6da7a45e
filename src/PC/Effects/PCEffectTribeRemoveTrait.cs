/*
 * Removes a trait from a tribe by the id in the first description value and writes a log only when
 * a trait instance comes back.
 */
using PC.Citizens;
using PC.Conditions;
using PC.GameEvents;
using UnityEngine;
using PC.Traits;

namespace PC.Effects
{
    [CreateAssetMenuAttribute(fileName = "EffectTribeRemoveTrait", menuName = "PC/Effects/Tribe/RemoveTrait")]
    public class PCEffectTribeRemoveTrait : PCEffectTribeTrait
    {
        protected override void Execute(PCEffectDescription effectDescription, IConditionTribeContext context, PCCitizenTribe tribe)
        {
            var trait = tribe.TribeTraitsManager.RemoveTrait(effectDescription.Values[0]);
            if (trait != null)
            {
                AddLog(tribe, trait);
            }
        }

        /// <summary>
        /// Affection is inverted for removal: losing a positive trait logs as Negative and losing a
        /// negative one logs as Positive, while Neutral and any unlisted value stay Neutral.
        /// </summary>
        protected override PCGameEventsLogEntry.ELogType GetTraitLogType(PCTraitInstance trait)
        {
            var afection = trait.Affection;
            switch (afection)
            {
                case PCDataTraitsTuple.EAffection.Neutral: 
                    return PCGameEventsLogEntry.ELogType.Neutral;
                
                case PCDataTraitsTuple.EAffection.Positive:
                    return PCGameEventsLogEntry.ELogType.Negative;
                
                case PCDataTraitsTuple.EAffection.Negative:
                    return PCGameEventsLogEntry.ELogType.Positive;
            }

            return PCGameEventsLogEntry.ELogType.Neutral;
        }
    }
}
