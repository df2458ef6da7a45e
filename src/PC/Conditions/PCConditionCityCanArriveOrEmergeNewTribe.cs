/*
 * Asks the citizen state whether a new tribe can currently arrive or emerge. It compares that
 * answer with a bool parsed from the after-operator value.
 */
using UnityEngine;
using PC.Citizens;
using Zenject;
using VM.ResultDescription;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityCanArriveOrEmergeNewTribe", menuName = "PC/Conditions/City/CanArriveOrEmergeNewTribe")]
    public class PCConditionCityCanArriveOrEmergeNewTribe : PCConditionCity
    {
        [Inject]
        private PCCitizenManager CitizenManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 0;

        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            // A value that does not parse as a bool makes the condition false, whatever the
            // citizen state is.
            if (bool.TryParse(conditionDescription.ValuesAfterOperator[0], out bool expectedValue) == false)
            {
                return false;
            }

            EIdeologyCombinationType combination;
            VMResultDescriptionSet description;
            // The combination and result description produced by the query are discarded; only the
            // bool is used.
            bool canGenerateTribe = CitizenManager.GetState().CanGenerateTribeForArriveOrEmerge(out combination, out description);

            return canGenerateTribe == expectedValue;
        }
    }
}
