/*
 * Queues a quest to start as soon as possible by storing the single value as the quest id,
 * replacing any id already queued, and writes a neutral log entry.
 */
using PC.Conditions;
using PC.GameEvents;
using PC.Quests;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityStartQuest", menuName = "PC/Effects/City/StartQuest")]
    public class PCEffectCityStartQuest : PCEffectCity
    {
        [Inject] private PCQuestManager QuestManager;

        protected override int RequiredNumberOfValues => 1;

        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            QuestManager.GetState().QuestIDToStartASAP = effectDescription.Values[0];
            AddLog(PCGameEventsLogEntry.ELogType.Neutral);
        }
    }
}
