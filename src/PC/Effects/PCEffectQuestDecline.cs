/*
 * Effect asset that takes no values and declines the quest handed over by the quest base class
 * after its context check.
 */
using PC.Conditions;
using PC.Quests;
using UnityEngine;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectQuestDecline", menuName = "PC/Effects/Quest/Decline")]
    public class PCEffectQuestDecline : PCEffectQuest
    {
        protected override int RequiredNumberOfValues => 0;

        protected override void Execute(PCEffectDescription effectDescription, IConditionQuestContext questContext, PCQuest quest)
        {
            quest.DeclineQuest();
        }
    }
}
