/*
 * Effect asset that takes no values and accepts the quest handed over by the quest base class
 * after its context check.
 */
using PC.Conditions;
using PC.Quests;
using UnityEngine;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectQuestAccept", menuName = "PC/Effects/Quest/Accept")]
    public class PCEffectQuestAccept : PCEffectQuest
    {
        protected override int RequiredNumberOfValues => 0;

        protected override void Execute(PCEffectDescription effectDescription, IConditionQuestContext questContext, PCQuest quest)
        {
            quest.AcceptQuest();
        }
    }
}
