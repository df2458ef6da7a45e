/*
 * Passes straight through to the law manager's check of whether a new law can be established. It
 * declares no values before or after the operator, and neither the description nor the context
 * affects the result.
 */
using Zenject;
using UnityEngine;
using PC.Laws;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityCanEstablishNewLaw", menuName = "PC/Conditions/City/CanEstablishNewLaw")]
    public class PCConditionCityCanEstablishNewLaw : PCConditionCity
    {
        [Inject]
        private PCLawManager LawManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 0;

        protected override int RequiredNumberOfValuesAfterOperator => 0;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            return LawManager.CanEstablishNewLaw();
        }
    }
}
