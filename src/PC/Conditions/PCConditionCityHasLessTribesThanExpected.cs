/*
 * Compares a yes/no fact with the value after the operator: whether the city has fewer active
 * tribes than the state's suggested tribe count. For example, 2 active tribes against a suggestion
 * of 3 gives true, while equal counts give false.
 */
using System;
using System.Linq;
using PC.Citizens;
using Zenject;

namespace PC.Conditions
{
    [UnityEngine.CreateAssetMenu(fileName = "ConditionCityHasLessTribesThanExpected", menuName = "PC/Conditions/City/HasLessTribesThanExpected")]
    public class PCConditionCityHasLessTribesThanExpected : PCConditionCity
    {
        [Inject] private PCCitizenManager CitizenManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            return CompareValues(CitizenManager.GetActiveTribes().Count < CitizenManager.GetState().GetSuggestedTribesCount(), conditionDescription.ValuesAfterOperator[0]);
        }
    }
}
