/*
 * Compares, with the text after the operator, whether the city flag named before the operator is
 * set. Autofill works by toggling that flag when the current result disagrees with the result the
 * requested operator wants. Log IDs include the flag name.
 */
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityHasFlag",
        menuName = "PC/Conditions/City/HasFlag")]
    public class PCConditionCityHasFlag : PCConditionCity
    {
        [Inject] IGameManager GameManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        public override PCCondition.ConditionAutofillModeType AutofillMode => PCCondition.ConditionAutofillModeType.Allowed;

        /// <summary>
        /// Toggles the flag when the current result differs from what the operator expects. The
        /// expected result is true for the condition's own operator and false for its opposite
        /// (unfulfil). This always reports success.
        /// </summary>
        protected override bool TryFullfillCondition(PCConditionDescription conditionDescription, IConditionContext context, PCCondition.EOperator eoperator)
        {
            bool compare = CheckCondition(conditionDescription, context);
            // For example, with the operator ==, a value of true and the flag absent, compare is
            // false while the expected result is true, so the flag is added.
            if (compare != (eoperator == conditionDescription.Operator))
            {
                string condition = conditionDescription.ValuesBeforeOperator[0];
                // Toggles the flag: it is added when absent and removed when present.
                if (!GameManager.FlagsController().HasCityFlag(condition))
                {
                    GameManager.FlagsController().AddCityFlag(condition);
                }
                else
                {
                    GameManager.FlagsController().RemoveCityFlag(condition);
                }
            }

            return true;
        }

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            return PCCondition.CompareValues(GameManager.FlagsController().HasCityFlag(conditionDescription.ValuesBeforeOperator[0]), conditionDescription.ValuesAfterOperator[0]);
        }
        
        protected override string GetLogId(PCConditionDescription conditionDescription)
        {
            // Appending the flag name gives each flag its own log ID, such as the base ID followed
            // by "_" and the name.
            return base.GetLogId(conditionDescription) + "_" + conditionDescription.ValuesBeforeOperator[0];
        }
    }
}
