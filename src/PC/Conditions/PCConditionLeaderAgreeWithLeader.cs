/*
 * Asks the leaders' comment subject whether one leader agrees with a second leader. The answer is
 * matched against the expected value.
 */
using PC.Citizens;
using PC.Comments;
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionLeaderAgreeWithLeader", menuName = "PC/Conditions/Leader/AgreeWithLeader", order = 0)]

    public class PCConditionLeaderAgreeWithLeader : PCConditionLeader
    {
        protected override int RequiredNumberOfValuesBeforeOperator => 2;
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        
        /// <summary>
        /// Requests a second leader as extra context, so the base class calls the two-leader check.
        /// </summary>
        protected override ExtraContextType ExtraContextType => ExtraContextType.Leader;
        
        protected override bool CheckLeaderAndLeaderCondition(
            PCCitizenLeader leader, 
            PCCitizenLeader secondLeader, 
            IConditionalDescription conditionalDescription,
            ISubjectOfLeadersComments subjectOfLeadersComments)
        {
            // Agreement is decided by the comment subject, not by the leaders themselves.
            return CompareValues(subjectOfLeadersComments.DoLeaderAgreeWith(leader, secondLeader), conditionalDescription.ValuesAfterOperator[0]);
        }
    }
}
