/*
 * Tribe-pair condition that checks whether both tribes report equal ideology combinations and
 * matches that against the single value after the operator.
 */
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionTribeHasTheSameIdeologyCombination", menuName = "PC/Conditions/Tribe/HasTheSameIdeologyCombination")]
    public class PCConditionTribeHasTheSameIdeologyCombination : PCConditionTribeSecondTribe
    {
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(Citizens.PCCitizenTribe targetTribe, Citizens.PCCitizenTribe secondTribe, IConditionalDescription conditionalDescription)
        {
            // No operator is passed here; the boolean result is compared directly with the
            // configured value text.
            return CompareValues(
                targetTribe.GetIdeologyCombination() == secondTribe.GetIdeologyCombination(),
                conditionalDescription.ValuesAfterOperator[0]);
        }
    }
}
