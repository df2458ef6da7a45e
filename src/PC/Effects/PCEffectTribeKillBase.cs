/*
 * Shared base for tribe kill effects: the subclass turns the description into how many citizens
 * die, the base shrinks the tribe to the remaining count and writes a Negative log.
 */
using System.Collections.Generic;
using PC.Citizens;
using PC.Conditions;
using PC.Extensions;
using PC.GameEvents;

namespace PC.Effects
{
    public abstract class PCEffectTribeKillBase : PCEffectTribe
    {
        protected abstract int GetNumberOfCitizensToKill(PCEffectDescription effectDescription, int citizensCount);

        protected override int RequiredNumberOfValues => 1;

        protected override void Execute(PCEffectDescription effectDescription, IConditionTribeContext context, PCCitizenTribe tribe)
        {
            var citizensCount = tribe.Citizens.Count;

            var killedCitizens = GetNumberOfCitizensToKill(effectDescription, citizensCount);
            // The target is the current count minus the killed count, so 20 citizens with 5 to
            // kill sets the count to 15; the log shows the affected number the manager reports,
            // not the requested one.
            tribe.TribeCitizensManager.SetCitizenCountTo(citizensCount - killedCitizens, out var affectedCitizens);
            
            AddLog(tribe, affectedCitizens);
        }

        private void AddLog(PCCitizenTribe tribe, int affectedCitizens)
        {
            var logParams = new Dictionary<string, string>()
            {
                ["Tribe"] = tribe.GetName(),
                ["AffectedCitizens"] = affectedCitizens.ToString()
            };
            AddLog(PCGameEventsLogEntry.ELogType.Negative, logParams);
        }
    }
}
