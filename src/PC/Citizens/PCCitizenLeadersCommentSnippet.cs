/*
 * Holds one line of leader comment text for a tribe, together with the comment instance it came
 * from and a triggered flag. Initialize sets all four values at once; after that, SetTriggerState
 * changes only the flag.
 */
using Newtonsoft.Json;
using Sirenix.OdinInspector;
using UnityEngine;
using IXRANEX;

namespace PC.Citizens
{
    public class PCCitizenLeadersCommentSnippet : VMSerializableScriptableObject
    {
        [field: SerializeField] public PCCitizenTribe Tribe { get; private set; }
        [field: SerializeField] public string Text { get; private set; }
        [field: SerializeField] public bool Triggered { get; private set; }
        [field: SerializeField] public PCCitizenLeaderCommentInstance SourceComment { get; private set; }

        public void Initialize(PCCitizenTribe tribe, string text, bool triggered, PCCitizenLeaderCommentInstance fromComment)
        {
            Tribe = tribe;
            Text = text;
            Triggered = triggered;
            SourceComment = fromComment;
        }

        public void SetTriggerState(bool triggerState)
        {
            Triggered = triggerState;
        }
    }
}
