/*
 * Checks whether the named ideology is currently the most supported one in the choice statistics,
 * and compares that with the bool after the operator.
 */
using PC.Citizens;
using PC.GameEvents;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityIsTheMostSupportedIdeology", menuName = "PC/Conditions/City/IsTheMostSupportedIdeology")]
    public class PCConditionCityIsTheMostSupportedIdeology : PCConditionCity
    {
        [Inject]
        private PCGameEventsManager GameEventsManager = null;

        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            // This Enum.TryParse overload is case-sensitive and also accepts numeric text. A name
            // that does not parse is logged and fails.
            if (!System.Enum.TryParse<EIdeologyType>(conditionDescription.ValuesBeforeOperator[0], out EIdeologyType ideologyType))
            {
                Debug.LogError($"PCConditionCitySupportedIdeologyValue: parameter [{conditionDescription.ValuesBeforeOperator[0]}] in incorrect format");
                return false;
            }

            // Text that is not a bool fails here, before the statistics are read.
            if (!bool.TryParse(conditionDescription.ValuesAfterOperator[0], out var expected))
                return false;

            var isMostSupportedIdeology = GameEventsManager.GetState().ChoicesStatisticsManager.IsMostSupportedIdeology(ideologyType);

            // The real state is compared with the stored bool as CompareValues interprets it.
            return PCCondition.CompareValues(isMostSupportedIdeology, conditionDescription.ValuesAfterOperator[0]);
        }

        /// <summary>
        /// Appends an underscore and the ideology name to the base log id, so each ideology gets
        /// its own log id.
        /// </summary>
        protected override string GetLogId(PCConditionDescription conditionDescription)
        {
            return base.GetLogId(conditionDescription) + "_" + conditionDescription.ValuesBeforeOperator[0];
        }
    }
}
