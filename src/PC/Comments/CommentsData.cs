/*
 * Records the comments that leaders have already given about one subject, so callers can ask
 * whether a given text, or any comment from a given leader, is already in the record. Initialize
 * clears the record, stores the subject and returns the same object for chaining.
 */
using System.Collections.Generic;
using PC.Citizens;
using PC.Extensions;
using UnityEngine;
using IXRANEX;

namespace PC.Comments
{
    public class CommentsData : VMSerializableScriptableObject
    {
        public CommentsData Initialize(ISubjectOfLeadersComments subjectOfLeadersComments)
        {
            Reset();
            _SubjectOfLeadersComments = subjectOfLeadersComments;
            return this;
        }
        
        public void Reset()
        {
            // Replaces the list instead of clearing it; the field initializer and Reset both leave
            // an empty record.
            GivenAdvices = new List<LeaderCommentData>();
        }

        [SerializeField] private ISubjectOfLeadersComments _SubjectOfLeadersComments;
        [SerializeField] private List<LeaderCommentData> GivenAdvices = new List<LeaderCommentData>();
        
        public void Add(string text, PCCitizenLeader Leader)
        {
            GivenAdvices.Add(new LeaderCommentData()
            {
                Text = text,
                Leader = Leader
            });
        }

        public bool Contains(string text)
        {
            bool contains = false;
            for (int i = 0; i < GivenAdvices.Count; i++)
            {
                // The text match uses IsEqualIgnoringCase and stops at the first hit; an empty
                // record returns false.
                if (GivenAdvices[i].Text.IsEqualIgnoringCase(text))
                {
                    contains = true; 
                    break;
                }
            }

            return contains;
        }
        
        public bool ContainsAdviceOfLeader(PCCitizenLeader leader)
        {
            bool contains = false;
            for (int i = 0; i < GivenAdvices.Count; i++)
            {
                // Compares leaders with ==; duplicate entries are allowed in the list and still
                // yield true.
                if (GivenAdvices[i].Leader == leader)
                {
                    contains = true; 
                    break;
                }
            }

            return contains;
        }
    }
}
