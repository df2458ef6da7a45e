/*
 * Declares one value on each side of the operator, yet CheckCondition ignores them and the context
 * and returns false on every call.
 */
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityDayLasts", menuName = "PC/Conditions/City/DayLasts")]
    public class PCConditionCityDayLasts : PCConditionCity
    {
        protected override int RequiredNumberOfValuesBeforeOperator => 1;

        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            return false;
        }
    }
}
