/*
 * Base for tribe trait effects: it requires one value and builds the log from the tribe name and
 * the translated trait name, while each subclass picks the log tone through GetTraitLogType.
 */
using System.Collections.Generic;
using PC.Citizens;
using PC.Extensions;
using PC.GameEvents;
using PC.Traits;


namespace PC.Effects
{
    public abstract class PCEffectTribeTrait : PCEffectTribe
    {
        protected abstract PCGameEventsLogEntry.ELogType GetTraitLogType(PCTraitInstance trait);
        
        protected override int RequiredNumberOfValues => 1;

        protected void AddLog(PCCitizenTribe tribe, PCTraitInstance trait)
        {
            var logParams = new Dictionary<string, string>()
            {
                ["Tribe"] = tribe.GetName(),
                ["Trait"] = trait.NameKey.GetTranslationFromId(),
            };
            
            AddLog(GetTraitLogType(trait), logParams);
        }
    }
}
