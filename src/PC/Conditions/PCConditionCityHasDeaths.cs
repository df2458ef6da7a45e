/*
 * Compares the integer after the operator with the total number of citizen deaths in the current
 * month, summed across all tribes. An unparsable value returns false.
 */
using System.Linq;
using PC.Citizens;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    /// <summary>
    /// Checks how many citizens of all tribes have died in the current month
    /// </summary>
    [CreateAssetMenu(fileName = "ConditionCityHasDeaths",
        menuName = "PC/Conditions/City/HasDeaths")]
    public class PCConditionCityHasDeaths : PCConditionCity
    {
        [Inject] private PCCitizenManager CitizenManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            if (TryParseToInt(conditionDescription.ValuesAfterOperator[0], out var value))
            {
                // For example, tribes with 2 and 1 deaths this month give 3.
                int currentValue = CitizenManager.GetTribes().Sum(tribe => tribe.TribeCitizensManager.TotalCitizenDeathsInCurrentMonthCount);
                return CompareValues(currentValue, value, conditionDescription, context, PCCondition.EOperator.Undefined);
            }

            return false;
        }
    }
}
