/*
 * Compares the mean unrest of the active tribes with a float threshold, and reports that mean,
 * truncated to an int, as the current value.
 */
using System.Linq;
using PC.Citizens;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityHasUnrest", menuName = "PC/Conditions/City/HasUnrest")]
    public class PCConditionCityHasUnrest : PCConditionCity
    {
        [Inject] 
        private PCCitizenManager CitizenManager = null;
        
        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            if (!PCCondition.TryParseToFloat(conditionDescription.ValuesAfterOperator[0], out float unrest))
                return false;

            var tribesList = CitizenManager.GetActiveTribes();
            
            // Average throws on an empty sequence, so a city with no active tribes fails here
            // instead.
            if(tribesList.IsNullOrEmpty())
                return false;
            
            // Every tribe carries equal weight in the mean, whatever its size.
            double average = tribesList.Average(tribe => tribe.TribeUnrest.UnrestValue);

            return CompareValues((float)average, unrest, conditionDescription, context);
        }

        public override int GetConditionCurrentValue(PCConditionDescription conditionDescription, IConditionContext context)
        {
            var tribes = CitizenManager.GetActiveTribes();
            // Returns 0 with no tribes, for the same reason as in CheckCondition.
            if (tribes.IsNullOrEmpty())
                return 0;

            // The cast truncates: tribes at 10 and 15 average 12.5 and report 12.
            return (int)tribes.Average(tribe => tribe.TribeUnrest.UnrestValue);
        }
    }
}
