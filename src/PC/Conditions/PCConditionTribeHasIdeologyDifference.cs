/*
 * Tribe-pair condition that compares the rounded last ideology difference of the target tribe's
 * relation toward the second tribe with one integer threshold.
 */
using PC.Citizens;
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionTribeHasIdeologyDifference", menuName = "PC/Conditions/Tribe/HasIdeologyDifference")]
    public class PCConditionTribeHasIdeologyDifference : PCConditionTribeSecondTribe
    {
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        protected override bool CheckCondition(PCCitizenTribe targetTribe, PCCitizenTribe secondTribe, IConditionalDescription conditionalDescription)
        {
            // An unparsable threshold or a missing relation entry makes the condition false
            // instead of comparing against a default.
            if (!TryParseToInt(conditionalDescription.ValuesAfterOperator[0], out int valueToCompare))
                return false;

            if (!targetTribe.GetRelations().TryGetValue(secondTribe, out PCCitizenTribeRelation relation))
            {
                return false;
            }

            // Mathf.RoundToInt rounds halves to the even number, so 2.5 compares as 2 and 3.5 as
            // 4.
            return CompareValues(Mathf.RoundToInt(relation.LastIdeologyDifference), valueToCompare, conditionalDescription.Operator);
        }
    }
}
