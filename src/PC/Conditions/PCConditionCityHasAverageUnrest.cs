/*
 * Compares the city's average unrest, taken from the statistics manager, with the float after the
 * operator. It also exposes that average as the condition's current value, truncated to an
 * integer.
 */
using PC.Statistics;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    /// <summary>
    /// Returns average unrest in the city
    /// </summary>
    [CreateAssetMenu(fileName = "ConditionCityHasAverageUnrest",
        menuName = "PC/Conditions/City/HasAverageUnrest")]
    public class PCConditionCityHasAverageUnrest : PCConditionCity
    {
        [Inject] private IGameManager GameManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            // An unparsable threshold returns false without logging an error.
            if (!TryParseToFloat(conditionDescription.ValuesAfterOperator[0], out float value))
            {
                return false;
            }

            float unrest = GameManager.StatisticsManager().GetAvarageValue(PCStatisticsManager.StatusticValueType.Unrest);
            // Uses the float overload of CompareValues, so fractional unrest such as 2.5 is
            // compared without rounding.
            return CompareValues(unrest, value, conditionDescription, context);
        }

        public override int GetConditionCurrentValue(PCConditionDescription conditionDescription, IConditionContext context)
        {
            // The cast truncates toward zero, so an average of 3.9 is reported as 3, although
            // CheckCondition compares the full float.
            return (int)GameManager.StatisticsManager().GetAvarageValue(PCStatisticsManager.StatusticValueType.Unrest);
        }
    }
}
