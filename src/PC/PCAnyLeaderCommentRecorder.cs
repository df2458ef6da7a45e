/*
 * Keeps a newest-first, serialized list of leader comment records and reads it back in two forms.
 * AddNewRecord stamps each comment with the current tick from the injected time manager, puts it
 * at the front of the list and raises the new-record event. LastComments returns the latest
 * comments with repeated text skipped, and GenerateLogsString turns every record into a text log
 * that includes the leader's name. Initialize creates an empty list.
 */
using System;
using System.Collections.Generic;
using PC.Citizens;
using PC.Comments;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    public class PCAnyLeaderCommentRecorder : VMSerializableScriptableObject
    {
        public event Action<PCAnyLeaderCommentRecord> EventNonSerializedNewRecordAdded;

        [Inject]
        public PCTimeManager TimeManager;
        
        [Inject]
        protected Citizens.PCCitizenManager CitizenManager;

        [SerializeField] 
        List<PCAnyLeaderCommentRecord> Records;
        
        /// <summary>
        /// Replaces any existing records with an empty list and returns this instance, so creation
        /// and setup can be chained.
        /// </summary>
        public PCAnyLeaderCommentRecorder Initialize()
        {
            Records = new List<PCAnyLeaderCommentRecord>();
            return this;
        }
        
        public void AddNewRecord(PCCitizenLeadersCommentSnippet snippet, string leaderId, ISubjectOfLeadersComments 
            subjectOfLeadersComments)
        {
            var record = new PCAnyLeaderCommentRecord(TimeManager.CurrentTick, snippet, leaderId, 
                subjectOfLeadersComments);
            // Inserting at index 0 keeps Records newest first, which LastComments and the log
            // order rely on.
            Records.Insert(0, record);
            EventNonSerializedNewRecordAdded?.Invoke(record);
        }

        /// <summary>
        /// Returns up to howMany records with distinct CommentText, newest first. For example,
        /// texts A, B, A, C give A, B when howMany is 2 and A, B, C when it is 3. The count is
        /// checked only after a record is added, so howMany of zero or less still returns one
        /// record when any exist.
        /// </summary>
        public List<PCAnyLeaderCommentRecord> LastComments(int howMany)
        {
            List<PCAnyLeaderCommentRecord> lastComments = new List<PCAnyLeaderCommentRecord>();
            List<string> commentsTextToCheckDuplicates = new List<string>();
            for (int i = 0; i < Records.Count; i++)
            {
                PCAnyLeaderCommentRecord record = Records[i];
                if (commentsTextToCheckDuplicates.Contains(record.CommentText))
                {
                    continue;
                }
                commentsTextToCheckDuplicates.Add(record.CommentText);
                lastComments.Add(Records[i]);
                if (lastComments.Count >= howMany)
                {
                    break;
                }
            }
            
            return lastComments;
        }

        public string GenerateLogsString()
        {
            var logsText = "IN-GAME COMMENTS:";
            foreach (var record in Records)
            {
                // The returned bool is ignored. If the lookup leaves leader null, the ?. operator
                // prints an empty name instead of throwing.
                CitizenManager.TryGetLeaderById(record.LeaderId, out PCCitizenLeader leader);
                
                var newLogs = 
                    $"  {TimeManager.GetDebugTimeString(record.TimeOfCommentInTicks)} [{record.LeaderId} {leader?.Name}]: " +
                    $"{record.CommentText} ";
                
                // Each record becomes a new indented line under the header, in the list's
                // newest-first order.
                logsText = $"{logsText}\n{newLogs}";
            }

            return logsText;
        }
    }
}
