/*
 * Unlocks the achievement named by the single value and logs a neutral entry, unless the id is
 * empty or the achievement is already unlocked.
 */
using PC.Achievements;
using PC.Conditions;
using PC.Extensions;
using PC.GameEvents;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenuAttribute(fileName = "EffectCityUnlockAchievement", menuName = "PC/Effects/City/UnlockAchievement")]
    public class PCEffectCityUnlockAchievement : PCEffectCity
    {
        [Inject] private PCAchievementsManager AchievementsManager;

        protected override int RequiredNumberOfValues => 1;

        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            string achievementId = effectDescription.Values[0];

            // Null or empty ids return silently.
            if (achievementId.IsNullOrEmpty())
            {
                return;
            }

            // An already-unlocked achievement only produces a warning, with no second unlock and
            // no log entry.
            if (AchievementsManager.IsAchievementUnlocked(achievementId))
            {
                Debug.LogWarningFormat("Achievement [{0}] is already unlocked!", achievementId);
                return;
            }

            AchievementsManager.UnlockAchievement(achievementId);
            AddLog(PCGameEventsLogEntry.ELogType.Neutral);
        }
    }
}
