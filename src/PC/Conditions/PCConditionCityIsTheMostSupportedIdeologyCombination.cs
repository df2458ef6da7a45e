/*
 * Checks whether the named ideology combination currently leads the choice statistics, and
 * compares that answer with the bool after the operator.
 */
using PC.Citizens;
using PC.GameEvents;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityIsTheMostSupportedIdeologyCombination", menuName = "PC/Conditions/City/IsTheMostSupportedIdeologyCombination")]
    public class PCConditionCityIsTheMostSupportedIdeologyCombination : PCConditionCity
    {
        [Inject]
        private PCGameEventsManager GameEventsManager = null;

        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            // Case-sensitive parse that also accepts numeric text. An unrecognized combination
            // name is logged and the check fails.
            if (!System.Enum.TryParse<EIdeologyCombinationType>(conditionDescription.ValuesBeforeOperator[0], out EIdeologyCombinationType ideologyCombinationType))
            {
                Debug.LogError($"PCConditionCitySupportedIdeologyCombinationValue: parameter [{conditionDescription.ValuesBeforeOperator[0]}] in incorrect format");
                return false;
            }

            // Non-bool text after the operator fails before the statistics are queried.
            if (!bool.TryParse(conditionDescription.ValuesAfterOperator[0], out var expected))
                return false;

            var isMostSupportedIdeologyCombination = GameEventsManager.GetState().ChoicesStatisticsManager.IsMostSupportedIdeologyCombination(ideologyCombinationType);

            // The stored text is passed on as a string, and CompareValues does the comparison with
            // the live answer.
            return PCCondition.CompareValues(isMostSupportedIdeologyCombination, conditionDescription.ValuesAfterOperator[0]);
        }

        /// <summary>
        /// Appends an underscore and the combination name to the base log id, keeping separate log
        /// ids per combination.
        /// </summary>
        protected override string GetLogId(PCConditionDescription conditionDescription)
        {
            return base.GetLogId(conditionDescription) + "_" + conditionDescription.ValuesBeforeOperator[0];
        }
    }
}
