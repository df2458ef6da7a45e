/*
 * Always reports false. The value before and the value after the operator are never read.
 */
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityLeisureLasts", menuName = "PC/Conditions/City/LeisureLasts")]
    public class PCConditionCityLeisureLasts : PCConditionCity
    {
        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            return false;
        }
    }
}
