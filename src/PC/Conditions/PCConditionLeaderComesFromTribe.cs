/*
 * Checks whether the leader's tribe has the asset ID given after the operator.
 */
using PC.Citizens;
using PC.Comments;
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionLeaderComesFromTribe", menuName = "PC/Conditions/Leader/ComesFromTribe", order = 0)]
    public class PCConditionLeaderComesFromTribe : PCConditionLeader
    {
        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckLeaderCondition(
            PCCitizenLeader leader,
            IConditionalDescription conditionalDescription)
        {
            // Returns the string equality directly without CompareValues, so the condition's
            // operator plays no part here.
            return leader.Tribe.GetAssetId() == conditionalDescription.ValuesAfterOperator[0];
        }
    }
}
