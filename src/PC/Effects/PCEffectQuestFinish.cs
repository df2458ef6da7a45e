/*
 * Effect asset that takes no values and finishes the quest handed over by the quest base class
 * after its context check.
 */
using PC.Conditions;
using PC.Quests;
using UnityEngine;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectQuestFinish", menuName = "PC/Effects/Quest/Finish")]
    public class PCEffectQuestFinish : PCEffectQuest
    {
        protected override int RequiredNumberOfValues => 0;

        protected override void Execute(PCEffectDescription effectDescription, IConditionQuestContext questContext, PCQuest quest)
        {
            quest.FinishQuest();
        }
    }
}
