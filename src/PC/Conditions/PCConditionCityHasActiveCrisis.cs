/*
 * Compares the events manager's any-crisis-active state with the text after the operator.
 */
using UnityEngine;

namespace PC.Conditions
{
    // Checks if any crisis is active
    [CreateAssetMenu(fileName = "ConditionCityHasActiveCrisis",
        menuName = "PC/Conditions/City/HasActiveCrisis")]
    public class PCConditionCityHasActiveCrisis : PCConditionCity
    {
        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            // EventsManager is not injected here, so it must come from the base class; no values
            // before the operator are read.
            return PCCondition.CompareValues(EventsManager.GetState().AnyCrisisActive(), conditionDescription.ValuesAfterOperator[0]);
        }
    }
}
