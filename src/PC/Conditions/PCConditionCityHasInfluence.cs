/*
 * Tests the city's influence against a required amount and, since autofill is allowed, can top it
 * up. The amount is parsed from the single value after the operator and then passed through the
 * defaults' difficulty recalculation. Checking, the displayed required value and fulfilment all
 * use that one cost, while the current value is read directly from the influence manager.
 */
using PC.Citizens;
using Zenject;

namespace PC.Conditions
{
    [UnityEngine.CreateAssetMenu(fileName = "ConditionCityHasInfluence", menuName = "PC/Conditions/City/HasInfluence")]
    public class PCConditionCityHasInfluence : PCConditionCity
    {
        [Inject] private PCCitizenManager CitizenManager;

        [Inject] private PCDefaults Defaults;

        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        public override ConditionAutofillModeType AutofillMode => ConditionAutofillModeType.Allowed;

        protected override bool TryFullfillCondition(PCConditionDescription conditionDescription, IConditionContext context, PCCondition.EOperator @operator)
        {
            int influenceCost = GetInfluenceCost(conditionDescription, context);
            // The shortfall under the given operator is added when it is non-zero. The second
            // MissingQuantity call re-reads influence, so the result tells whether the addition
            // actually satisfied the condition.
            int missingQuantity = PCCondition.MissingQuantity(CitizenManager.InfluenceManager.Influence, influenceCost, @operator);
            if(missingQuantity != 0) {
                CitizenManager.InfluenceManager.AddInfluence(missingQuantity);
            }

            return PCCondition.MissingQuantity(CitizenManager.InfluenceManager.Influence, influenceCost, @operator) == 0;
        }

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            int influenceCost = GetInfluenceCost(conditionDescription, context);
            return CompareValues(CitizenManager.InfluenceManager.Influence, influenceCost, conditionDescription, context, PCCondition.EOperator.Undefined);
        }

        public override int GetConditionCurrentValue(PCConditionDescription conditionDescription, IConditionContext context) => CitizenManager.InfluenceManager.Influence;

        public override int GetConditionRequiredValue(PCConditionDescription conditionDescription, IConditionContext context) => GetInfluenceCost(conditionDescription, context);

        public override int GetInfluenceCost(PCConditionDescription conditionDescription, IConditionContext context)
        {
            int answer;
            // On a parse failure the error is logged, but answer keeps the out default of 0, so a
            // cost is still computed from zero.
            if(!TryParseToInt(conditionDescription.ValuesAfterOperator[0], out answer))
            {
                UnityEngine.Debug.LogError($"{nameof(PCConditionCityHasInfluence)}: incorrect int format: [{conditionDescription.ValuesAfterOperator[0]}]");
            }

            int baseLineInfluence = answer;
            // The requirement is passed in negated and the result is negated back. For example, a
            // required 10 goes in as -10, and a returned -12 becomes a cost of 12.
            return -Defaults.RecalculateInfluenceLossByDifLvl(-baseLineInfluence);
        }
    }
}
