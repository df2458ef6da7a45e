/*
 * Adds a trait to a tribe using the trait id in the first description value, then logs the trait
 * with a tone that follows its affection.
 */
using PC.Citizens;
using PC.Conditions;
using PC.GameEvents;
using UnityEngine;
using PC.Traits;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectTribeAddTrait", menuName = "PC/Effects/Tribe/AddTrait")]
    public class PCEffectTribeAddTrait : PCEffectTribeTrait
    {
        protected override void Execute(PCEffectDescription effectDescription, IConditionTribeContext context, PCCitizenTribe tribe)
        {
            var trait = tribe.TribeTraitsManager.AddTrait(effectDescription.Values[0], true);
            // A null result means no trait instance came back, so no log entry is written.
            if (trait != null)
            {
                AddLog(tribe, trait);
            }
        }

        /// <summary>
        /// Affection maps one to one: gaining a positive trait logs as Positive and a negative one
        /// as Negative, and any unlisted affection falls back to Neutral.
        /// </summary>
        protected override PCGameEventsLogEntry.ELogType GetTraitLogType(PCTraitInstance trait)
        {
            var afection = trait.Affection;
            switch (afection)
            {
                case PCDataTraitsTuple.EAffection.Neutral: 
                    return PCGameEventsLogEntry.ELogType.Neutral;
                
                case PCDataTraitsTuple.EAffection.Positive:
                    return PCGameEventsLogEntry.ELogType.Positive;
                
                case PCDataTraitsTuple.EAffection.Negative:
                    return PCGameEventsLogEntry.ELogType.Negative;
            }

            return PCGameEventsLogEntry.ELogType.Neutral;
        }
    }
}
