/*
 * Compares the number of active tribes with the integer after the operator. Inactive tribes are
 * not counted.
 */
using System.Linq;
using PC.Citizens;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityHasTribes", menuName = "PC/Conditions/City/HasTribes")]
    public class PCConditionCityHasTribes : PCConditionCity
    {
        [Inject]
        private PCCitizenManager CitizenManager = null;
        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            // Text that is not an integer fails the check.
            if (!TryParseToInt(conditionDescription.ValuesAfterOperator[0], out var numOfTribes))
                return false;

            return CompareValues(CitizenManager.GetActiveTribes().Count, numOfTribes, conditionDescription, context, PCCondition.EOperator.Undefined);
        }
    }
}
