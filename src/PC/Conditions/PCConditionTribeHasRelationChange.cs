/*
 * Tribe-pair condition that compares the last change of the target tribe's relation toward the
 * second tribe, rounded to an int, with one integer threshold.
 */
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionTribeHasRelationChange", menuName = "PC/Conditions/Tribe/HasRelationChange")]
    public class PCConditionTribeHasRelationChange : PCConditionTribeSecondTribe
    {
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        protected override bool CheckCondition(Citizens.PCCitizenTribe targetTribe, Citizens.PCCitizenTribe secondTribe, IConditionalDescription conditionalDescription)
        {
            // An unparsable threshold, or no relation entry for the second tribe, returns false.
            if (!TryParseToInt(conditionalDescription.ValuesAfterOperator[0], out int valueToCompare))
            {
                return false;
            }

            if (!targetTribe.GetRelations().TryGetValue(secondTribe, out Citizens.PCCitizenTribeRelation relation))
            {
                return false;
            }

            // The change is rounded first, so -0.4 compares as 0 and -1.6 as -2.
            return CompareValues(Mathf.RoundToInt(relation.GetLastChange()), valueToCompare, conditionalDescription.Operator);
        }
    }
}
