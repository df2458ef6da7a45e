/*
 * Makes a tribe emerge in the city and needs no values. EmergeTribe on the citizen state picks the
 * tribe and reports it, and the tribe's name is logged as a neutral entry.
 */
using PC.Citizens;
using PC.Conditions;
using PC.GameEvents;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityEmergeTribe", menuName = "PC/Effects/City/EmergeTribe")]
    public class PCEffectCityEmergeTribe : PCEffectCity
    {
        [Inject] private PCCitizenManager CitizenManager;

        protected override int RequiredNumberOfValues => 0;

        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            CitizenManager.GetState().EmergeTribe(out PCCitizenTribe tribe);

            AddLog(tribe);
        }
        
        /// <summary>
        /// Fills the Tribe placeholder with the reported tribe's name; the entry type is always
        /// neutral.
        /// </summary>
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
