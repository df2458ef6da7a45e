/*
 * Compares the city's total citizen count with the integer after the operator, and also exposes
 * that total as the current value. Autofill is allowed: TryFullfillCondition finds the gap with
 * MissingQuantity, adds any shortfall to the first tribe, trims a surplus tribe by tribe, and
 * finally reports whether the gap is now zero.
 */
using System.Linq;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityHasCitizens",
        menuName = "PC/Conditions/City/HasCitizens")]
    public class PCConditionCityHasCitizens : PCConditionCity
    {
        [Inject] private PC.Citizens.PCCitizenManager CitizenManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        public override PCCondition.ConditionAutofillModeType AutofillMode => PCCondition.ConditionAutofillModeType.Allowed;

        protected override bool TryFullfillCondition(PCConditionDescription conditionDescription, IConditionContext context, PCCondition.EOperator eoperator)
        {
            if (TryParseToInt(conditionDescription.ValuesAfterOperator[0], out var value))
            {
                int missingCount = MissingQuantity(CitizenManager.GetTotalCitizenCount(), value, eoperator);
                // Zero and positive gaps both take this branch, so a zero gap calls
                // AddCitizens(0). First needs at least one tribe, because it throws on an empty
                // sequence.
                if (missingCount >= 0)
                {
                    CitizenManager.GetTribes().First().TribeCitizensManager.AddCitizens(missingCount);
                }
                else
                {
                    foreach (var tribe in CitizenManager.GetTribes())
                    {
                        // The negative gap is applied to the current tribe's count. For example,
                        // if MissingQuantity returned -4 and the first tribe has 7 citizens, it is
                        // set to 3.
                        tribe.TribeCitizensManager.SetCitizenCountTo(tribe.Citizens.Count + missingCount, out var countOfCitizensToAdd);
                        // The gap is recomputed after each tribe, so later tribes shrink only by
                        // what is still in excess. If a tribe has fewer citizens than the surplus,
                        // the requested target goes below zero.
                        missingCount = MissingQuantity(CitizenManager.GetTotalCitizenCount(), value, eoperator);
                        if (missingCount == 0)
                            break;
                    }
                }

                // Success is judged on the recomputed total, not on the branch that was taken.
                return MissingQuantity(CitizenManager.GetTotalCitizenCount(), value, eoperator) == 0;
            }

            return false;
        }

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            // An unparsable value makes the condition false without logging.
            return TryParseToInt(conditionDescription.ValuesAfterOperator[0], out var value) && CompareValues(CitizenManager.GetTotalCitizenCount(), value, conditionDescription, context, PCCondition.EOperator.Undefined);
        }

        public override int GetConditionCurrentValue(PCConditionDescription conditionDescription, IConditionContext context)
        {
            return CitizenManager.GetTotalCitizenCount();
        }
    }
}
