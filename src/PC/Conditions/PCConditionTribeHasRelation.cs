/*
 * Tribe-pair condition that compares the target tribe's relation value toward the second tribe,
 * rounded to an int, with the single configured integer.
 */
using PC.Citizens;
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionTribeHasRelation", menuName = "PC/Conditions/Tribe/HasRelation")]
    public class PCConditionTribeHasRelation : PCConditionTribeSecondTribe
    {
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        protected override bool CheckCondition(PCCitizenTribe targetTribe, PCCitizenTribe secondTribe, IConditionalDescription conditionalDescription)
        {
            if (!TryParseToInt(conditionalDescription.ValuesAfterOperator[0], out int valueToCompare))
            {
                return false;
            }

            // Relations are looked up from the target tribe's side only; no entry for the second
            // tribe yields false.
            if (!targetTribe.GetRelations().TryGetValue(secondTribe, out PCCitizenTribeRelation relation))
            {
                return false;
            }

            // Rounding happens before the comparison, so a relation value of 49.6 is compared as
            // 50.
            return CompareValues(Mathf.RoundToInt(relation.GetValue()), valueToCompare, conditionalDescription.Operator);
        }
    }
}
