/*
 * Serializable record of one leader comment: the snippet, its text, the tick when it was made, the
 * leader ID and the subject the comment refers to.
 */
using PC.Citizens;
using PC.Comments;
using UnityEngine;

namespace PC
{
    [System.Serializable]
    public class PCAnyLeaderCommentRecord
    {
        [field: UnityEngine.SerializeField]
        public string CommentText { get; private set; }
        
        [field: UnityEngine.SerializeField]
        public int TimeOfCommentInTicks { get; private set; }
        
        [field: UnityEngine.SerializeField]
        public string LeaderId { get; private set; }

        [field: UnityEngine.SerializeField]
        public ISubjectOfLeadersComments SubjectOfLeadersComments { get; private set; }
        
        [field: SerializeField]
        public PCCitizenLeadersCommentSnippet Snippet { get; private set; }
        
        /// <summary>
        /// Reads snippet.Text at construction, so snippet must not be null; CommentText keeps the
        /// text read at that time.
        /// </summary>
        public PCAnyLeaderCommentRecord(int timeOfEventInTicks, PCCitizenLeadersCommentSnippet snippet, string leaderId, ISubjectOfLeadersComments subjectOfLeadersComments)
        {
            Snippet = snippet;
            CommentText = snippet.Text;
            TimeOfCommentInTicks = timeOfEventInTicks;
            LeaderId = leaderId;
            SubjectOfLeadersComments = subjectOfLeadersComments;
        }
    }
}
