/*
 * Reports whether the tribe ID given after the operator is among the citizen manager's cached
 * active tribe IDs.
 */
using System.Linq;
using UnityEngine;
using PC.Citizens;
using Zenject;

namespace PC.Conditions
{
    /// <summary>
    /// Returns whether the tribe with the given id is active
    /// </summary>
    [CreateAssetMenu(fileName = "ConditionCityHasActiveTribe",
        menuName = "PC/Conditions/City/HasActiveTribe")]
    public class PCConditionCityHasActiveTribe : PCConditionCity
    {
        [Inject] private PCCitizenManager CitizenManager;
        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            // This method never reads the operator: the value after it is used as an ID, and the
            // result is a plain membership test on the cached set.
            return CitizenManager.GetCachedActiveTribesIDs().Contains(conditionDescription.ValuesAfterOperator[0]);
        }
    }
}
