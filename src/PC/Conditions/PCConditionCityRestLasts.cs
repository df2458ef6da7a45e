/*
 * Always reports false, whatever values the description holds.
 */
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityRestLasts", menuName = "PC/Conditions/City/RestLasts")]
    public class PCConditionCityRestLasts : PCConditionCity
    {

        protected override int RequiredNumberOfValuesBeforeOperator => 1;

        protected override int RequiredNumberOfValuesAfterOperator => 1;


        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            return false;
        }
    }
}
