/*
 * Tests whether any active tribe is led by a leader whose asset id equals the value before the
 * operator, and compares that yes/no fact with the value after the operator. With no active tribes
 * the tested fact is false.
 */
using System.Linq;
using PC.Citizens;
using Zenject;

namespace PC.Conditions
{
    [UnityEngine.CreateAssetMenu(fileName = "ConditionCityHasLeader", menuName = "PC/Conditions/City/HasLeader")]
    public class PCConditionCityHasLeader : PCConditionCity
    {
        [Inject] private PCCitizenManager CitizenManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            return CompareValues(CitizenManager.GetActiveTribes().Any(tribe => tribe.TribeLeader.GetAssetId() == conditionDescription.ValuesBeforeOperator[0]), conditionDescription.ValuesAfterOperator[0]);
        }
    }
}
