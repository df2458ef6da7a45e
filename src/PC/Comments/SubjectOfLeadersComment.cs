/*
 * Lets a condition context ask whether a leader has commented and whether one leader agrees or
 * disagrees with another. Agreement and disagreement are separate queries, so an implementation
 * may answer false to both. It also defines the serializable pair of comment text and leader.
 */
using System;
using PC.Citizens;
using PC.Conditions;
using UnityEngine.Serialization;

namespace PC.Comments
{
    public interface ISubjectOfLeadersComments : IConditionContext
    {
        bool DidLeaderGetComment(PCCitizenLeader leader);
        bool DoLeaderAgreeWith(PCCitizenLeader leader1, PCCitizenLeader leader2);
        bool DoLeaderDisagreeWith(PCCitizenLeader leader1, PCCitizenLeader leader2);
    }
    
    [Serializable]
    public struct LeaderCommentData
    {
        public string Text;
        public PCCitizenLeader Leader;
    }
}
