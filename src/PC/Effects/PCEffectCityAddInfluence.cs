/*
 * Adds influence to the city. The single value is parsed as an integer, adjusted by
 * PCDefaults.RecalculateInfluenceLossByDifLvl and passed to the influence manager, and the
 * adjusted amount is then written to the event log.
 */
using PC.Conditions;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityAddInfluence", menuName = "PC/Effects/City/AddInfluence")]
    public class PCEffectCityAddInfluence : PCEffectCity
    {
        [Inject] private IGameManager GameManager;
        [Inject] private PCDefaults Defaults;
        
        protected override int RequiredNumberOfValues => 1;

        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            // get raw influence value
            int influenceToAdd;
            if (!TryParseToInt(effectDescription.Values[0], out influenceToAdd))
            {
                // An unparseable value returns before any influence is added or anything is
                // logged.
                return;
            }
            
            // recalculate value 
            influenceToAdd = Defaults.RecalculateInfluenceLossByDifLvl(influenceToAdd);

            GameManager.InfluenceManager().AddInfluence(influenceToAdd);
            
            AddLog(influenceToAdd);
        }
        
        /// <summary>
        /// Logs the adjusted amount, not the raw value, under the Value placeholder; the entry type
        /// comes from GetEffectValueProfit for that amount.
        /// </summary>
        private void AddLog(int valueToAdd)
        {
            var placeholders = new System.Collections.Generic.Dictionary<string, string>()
            {
                ["Value"] = valueToAdd.ToString()
            };
            AddLog(GetEffectValueProfit(valueToAdd, true), placeholders);
        }
    }
}
