/*
 * Tribe-pair condition that compares the signed unrest difference between the two tribes with one
 * integer.
 */
using PC.Citizens;
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionTribeHasUnrestDifference", menuName = "PC/Conditions/Tribe/HasUnrestDifference")]
    public class PCConditionTribeHasUnrestDifference : PCConditionTribeSecondTribe
    {
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        protected override bool CheckCondition(PCCitizenTribe targetTribe, PCCitizenTribe secondTribe, IConditionalDescription conditionalDescription)
        {
            if (!TryParseToInt(conditionalDescription.ValuesAfterOperator[0], out int requiredValue))
            {
                return false;
            }

            // Order matters: a target at 30 and a second tribe at 10 give 20, and swapped they
            // give -20. An unparsable value has already returned false.
            int difference = targetTribe.TribeUnrest.UnrestValue - secondTribe.TribeUnrest.UnrestValue;
            return CompareValues(difference, requiredValue, conditionalDescription.Operator);
        }
    }
}
