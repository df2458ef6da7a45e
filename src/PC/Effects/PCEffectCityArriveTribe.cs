/*
 * Brings a new tribe into the city, sized as a fraction of the current population. The single
 * value is a float multiplier on the total citizen count. ArriveTribe on the citizen state
 * receives the truncated result and reports the tribe, whose name is then logged.
 */
using System.Linq;
using PC.Citizens;
using PC.Conditions;
using PC.GameEvents;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityArriveTribe", menuName = "PC/Effects/City/ArriveTribe")]
    public class PCEffectCityArriveTribe : PCEffectCity
    {
        [Inject] private PCCitizenManager CitizenManager;

        protected override int RequiredNumberOfValues => 1;

        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            float populationPercent;

            // A value that fails to parse returns before any tribe arrives or anything is logged.
            if (!TryParseToFloat(effectDescription.Values[0], out populationPercent))
            {
                return;
            }

            // For example, 0.2 with 43 citizens requests 8 arrivals (8.6 truncated by the int
            // cast).
            CitizenManager.GetState()
                .ArriveTribe((int) (populationPercent * CitizenManager.GetAllCitizens().Count()), out PCCitizenTribe tribe);
            
            AddLog(tribe);
        }
        
        private void AddLog(PCCitizenTribe tribe)
        {
             var placeholders = new System.Collections.Generic.Dictionary<string, string>()
             {
                 ["Tribe"] = tribe.GetName()
             };
             AddLog(PCGameEventsLogEntry.ELogType.Neutral, placeholders);
        }
    }
}
