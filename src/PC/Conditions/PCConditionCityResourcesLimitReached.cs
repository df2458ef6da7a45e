/*
 * Reports whether any tracked resource can no longer be gathered, and compares that with the bool
 * after the operator.
 */
using System.Linq;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityResourcesLimitReached", menuName = "PC/Conditions/City/ResourcesLimitReached")]
    public class PCConditionCityResourcesLimitReached : PCConditionCity
    {
        [Inject]
        private PCResourceManager ResourceManager = null;

        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            // One capped resource is enough, and with no resources Any yields false. The out value
            // from CanGatherMoreResource is discarded.
            var limitReached = ResourceManager.GetState().ResourceById.Values.Any(r => {
                return !ResourceManager.CanGatherMoreResource(r, out _);
            });
            return PCCondition.CompareValues(limitReached, conditionDescription.ValuesAfterOperator[0]);
        }
    }
}
