/*
 * Quest effect asset that takes no values; when the quest has a requesting leader, that leader's
 * tribe replaces its current leader with a random one.
 */
using PC.Conditions;
using PC.Logistics;
using PC.Quests;
using UnityEngine;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectQuestRemoveRequestingLeader", menuName = "PC/Effects/Quest/QuestingTargets/RemoveRequestingLeader")]
    public class PCEffectQuestRemoveRequestingLeader : PCEffectQuest
    {
        protected override int RequiredNumberOfValues => 0;

        protected override void Execute(PCEffectDescription effectDescription, IConditionQuestContext questContext, PCQuest quest)
        {
            // Quests without a requesting leader are skipped silently.
            if (quest.RequestingLeader != null)
            {
                quest.RequestingLeader.Tribe.TribeLeaderManager.ReplaceCurrentLeaderWithRandomLeader();
            }
        }
    }
}
