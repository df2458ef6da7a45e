/*
 * Asks the leaders' comment subject whether one leader disagrees with a second leader supplied as
 * extra context. The answer is matched against the expected value.
 */
using PC.Citizens;
using PC.Comments;
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionLeaderDisagreeWithLeader", menuName = "PC/Conditions/Leader/DisagreeWithLeader", order = 0)]
    public class PCConditionLeaderDisagreeWithLeader : PCConditionLeader
    {
        protected override int RequiredNumberOfValuesBeforeOperator => 2;
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        
        protected override ExtraContextType ExtraContextType => ExtraContextType.Leader;
        
        protected override bool CheckLeaderAndLeaderCondition(
            PCCitizenLeader leader, 
            PCCitizenLeader secondLeader, 
            IConditionalDescription conditionalDescription,
            ISubjectOfLeadersComments subjectOfLeadersComments)
        {
            // Disagreement is asked for separately, with DoLeaderDisagreeWith rather than by
            // negating the agreement check.
            return CompareValues(subjectOfLeadersComments.DoLeaderDisagreeWith(leader, secondLeader), conditionalDescription.ValuesAfterOperator[0]);
        }
    }
}
