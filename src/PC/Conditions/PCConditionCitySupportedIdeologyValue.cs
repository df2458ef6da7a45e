/*
 * Reads a stored choices value for a single ideology and compares it with a float threshold. The
 * value before the operator names the ideology and the value after it is the threshold. If either
 * fails to parse, the condition is false.
 */
using System;
using PC.Citizens;
using PC.GameEvents;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCitySupportedIdeologyValue", menuName = "PC/Conditions/City/SupportedIdeologyValue", order = 0)]
    public class PCConditionCitySupportedIdeologyValue : PCConditionCity
    {
        [Inject] private PCGameEventsManager GameEventsManager;
        
        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        
        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            // The text must exactly match an EIdeologyType member name, since Enum.TryParse is
            // case-sensitive in this form. Otherwise an error is logged and the result is false.
            if (!Enum.TryParse(conditionDescription.ValuesBeforeOperator[0], out EIdeologyType valueToCompare))
            {
                Debug.LogError($"{nameof(PCConditionCitySupportedIdeologyValue)}: parameter [{conditionDescription.ValuesBeforeOperator[0]}] in incorrect format");
                return false;
            }
            
            if (!TryParseToFloat(conditionDescription.ValuesAfterOperator[0], out float valueToCompareWith)) 
            {
                return false;
            }
            
            // Reads the current statistic from the game events state's choices statistics manager.
            float value = GameEventsManager.GetState().ChoicesStatisticsManager.GetChoicesValueForIdeology(valueToCompare);
            return CompareValues(value, valueToCompareWith, conditionDescription, context);
        }
        
        /// <summary>
        /// Suffixes the base log ID with the ideology name so each ideology gets its own log entry.
        /// </summary>
        protected override string GetLogId(PCConditionDescription conditionDescription)
        {
            return base.GetLogId(conditionDescription) + "_" + conditionDescription.ValuesBeforeOperator[0];
        }
    }
}
