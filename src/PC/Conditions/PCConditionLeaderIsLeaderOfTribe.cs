/*
 * Checks whether a leader both belongs to the target tribe and is that tribe's leader. The tribe
 * comes from extra context, and the combined boolean is matched against the expected value.
 */
using PC.Citizens;
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionLeaderIsLeaderOfTribe", menuName = "PC/Conditions/Leader/IsLeaderOfTribe", order = 0)]
    public class PCConditionLeaderIsLeaderOfTribe : PCConditionLeader
    {
        protected override int RequiredNumberOfValuesBeforeOperator => 2;
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        
        protected override ExtraContextType ExtraContextType => ExtraContextType.Tribe;
        
        protected override bool CheckLeaderAndTribeCondition(
            PCCitizenLeader leader, 
            PCCitizenTribe targetTribe, 
            IConditionalDescription conditionalDescription)
        {
            // Tribe membership compares IDs, while the leadership test below compares the leader
            // object by reference.
            bool sameTribe = leader.Tribe.GetId() == targetTribe.GetId();
            bool isTribeLeader = leader.Tribe.TribeLeader == leader;
            return CompareValues(sameTribe && isTribeLeader, conditionalDescription.ValuesAfterOperator[0]);
        }
    }
}
