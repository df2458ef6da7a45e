/*
 * Abstract base for trait-related city effects. It expects one value and holds the trait manager
 * for subclasses. It also turns a trait's affection into the log type for an entry that carries
 * the event id and the translated trait name.
 */
using System.Collections.Generic;
using PC.Extensions;
using PC.GameEvents;
using PC.Traits;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    public abstract class PCEffectCityTrait : PCEffectCity
    {
        [Inject] protected PCTraitsManager TraitsManager;


        protected override int RequiredNumberOfValues => 1;
        

        protected void AddLog(string eventId, PCTraitInstance trait, bool reverseLogType = false)
        {
            Dictionary<string, string> colorsToInject = new(){
                {"Event", eventId},
                {"Trait", trait.NameKey.GetTranslationFromId()}
            };
			
            AddLog(GetTraitLogType(trait, reverseLogType), colorsToInject);
        }
        
        protected PCGameEventsLogEntry.ELogType GetTraitLogType(PCTraitInstance trait, bool reverseLogType = false)
        {
            // Positive and Negative affection map to the matching log type, or swap when
            // reverseLogType is set; any other affection is Neutral either way.
            switch (trait.Affection)
            {
                case PCDataTraitsTuple.EAffection.Positive:
                    return reverseLogType
                        ? PCGameEventsLogEntry.ELogType.Negative
                        : PCGameEventsLogEntry.ELogType.Positive;

                case PCDataTraitsTuple.EAffection.Negative:
                    return reverseLogType
                        ? PCGameEventsLogEntry.ELogType.Positive
                        : PCGameEventsLogEntry.ELogType.Negative;

                default:
                    return PCGameEventsLogEntry.ELogType.Neutral;
            }
        }
    }
}
