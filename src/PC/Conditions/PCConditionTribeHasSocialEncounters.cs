/*
 * Tribe-pair condition that compares the last social encounters figure of the target tribe's
 * relation toward the second tribe with one numeric threshold.
 */
using PC.Citizens;
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionTribeHasSocialEncounters", menuName = "PC/Conditions/Tribe/HasSocialEncounters")]
    public class PCConditionTribeHasSocialEncounters : PCConditionTribeSecondTribe
    {
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        protected override bool CheckCondition(Citizens.PCCitizenTribe targetTribe, Citizens.PCCitizenTribe secondTribe, IConditionalDescription conditionalDescription)
        {
            // The threshold is parsed as a float, unlike the sibling relation conditions, so a
            // value such as 1.5 is accepted.
            if (!TryParseToFloat(conditionalDescription.ValuesAfterOperator[0], out float valueToCompare))
            {
                return false;
            }

            if (!targetTribe.GetRelations().TryGetValue(secondTribe, out PCCitizenTribeRelation relation))
            {
                return false;
            }

            // Compared without rounding; a missing relation entry has already returned false
            // above.
            return CompareValues(relation.LastSocialEncounters, valueToCompare, conditionalDescription.Operator);
        }
    }
}
