/*
 * Compares the current day, read as a float from the time manager, with a day count parsed from
 * the after-operator value. The comparison uses the operator carried by the description.
 */
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityDaysAfterGameStart", menuName = "PC/Conditions/City/DaysAfterGameStart")]
    public class PCConditionCityDaysAfterGameStart : PCConditionCity
    {
        [Inject]
        private PCDefaults Defaults;
        [Inject]
        public PCTimeManager TimeManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 0;

        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            // A value that fails to parse short-circuits to false before the time manager is read.
            // A value such as 2.5 allows comparison with a fractional current day.
            return TryParseToFloat(conditionDescription.ValuesAfterOperator[0], out float requiredDaysPassed) 
                && CompareValues(TimeManager.GetCurrentDayAsFloat(), requiredDaysPassed, conditionDescription, context);
        }
    }
}
