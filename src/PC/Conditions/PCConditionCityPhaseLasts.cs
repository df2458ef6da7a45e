/*
 * True only while the schedule is in the named day phase and its progress through that phase
 * passes the comparison with the float after the operator.
 */
using PC.Citizens;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityPhaseLasts", menuName = "PC/Conditions/City/PhaseLasts")]
    public class PCConditionCityPhaseLasts : PCConditionCity
    {
        [Inject]
        private PCCitizenScheduleManager CitizenScheduleManager = null;

        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            // A phase name or number that fails to parse makes the check false.
            if (!TryParseToDayPhase(conditionDescription.ValuesBeforeOperator[0], out string phase) ||
                !PCCondition.TryParseToFloat(conditionDescription.ValuesAfterOperator[0], out var percent))
                return false;

            // The && short-circuits, so the phase percentage is not read while another phase is
            // running.
            return CitizenScheduleManager.Phase == phase && CompareValues(CitizenScheduleManager.CurrentPhasePercentage(), percent, conditionDescription, context);
        }
    }
}
