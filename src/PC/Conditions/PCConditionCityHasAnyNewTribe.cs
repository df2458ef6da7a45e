/*
 * Reports whether any tribe has arrived; the condition takes no values.
 */
using System.Linq;
using UnityEngine;
using PC.Citizens;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityHasAnyNewTribe",
        menuName = "PC/Conditions/City/HasAnyNewTribe")]
    public class PCConditionCityHasAnyNewTribe : PCConditionCity
    {
        [Inject] private PCCitizenManager CitizenManager;
        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 0;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            // The operator is not read here; the result is false when there are no tribes, and
            // true as soon as one tribe's DidArrive is set.
            return CitizenManager.GetTribes().Any(tribe => tribe.TribeCitizensManager.DidArrive);
        }
    }
}
