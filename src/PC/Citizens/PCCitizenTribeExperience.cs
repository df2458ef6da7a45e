/*
 * Tracks a tribe's experience points and turns reached thresholds into level-up tiers. Initialize
 * builds one tier per entry of Defaults.ExperienceThresholds and subscribes to each tier's commit
 * event. AddExperience scales and clamps the gain, then marks every not-yet-achieved tier whose
 * threshold the new value has reached. Each achievement sends a ready-to-upgrade log and adds this
 * tribe to a shared stacked task. Committing a tier sets ExperienceLevel, hides the log once the
 * tribe can no longer level up, and re-checks the task. Initialize must run before LateInitialize
 * or AddExperience, since both read Tribe and the tiers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IXRANEX;
using Zenject;
using UnityEngine;
using PC.Notifications;
using PC.Scenarios;

namespace PC.Citizens
{
    public class PCCitizenTribeExperience : VMSerializableScriptableObject
    {
        [Inject] PCDefaults Defaults;
        [Inject] PCScenarioManager ScenarioManager;
        [Inject] INotificationManager NotificationManager;

        [SerializeField] PCCitizenTribe Tribe;
        [field: SerializeField] public int ExperienceValue { get; private set; }
        [field: SerializeField] public int ExperienceLevel { get; private set; }
        /// <summary>
        /// Comes from Defaults, not from the number of tiers built in Initialize.
        /// </summary>
        public int MaxExperienceLevel => Defaults.MaxTribeLevel;
        /// <summary>
        /// Set to the last threshold in Initialize; AddExperience clamps every new value to it.
        /// </summary>
        [field: SerializeField] public int MaxExperienceValue { get; private set; }
        [field: SerializeField] public List<PCCitizenTribeExperienceTier> ExperienceTiers { get; private set; }

        public event Action<PCCitizenTribe, int> EventNonSerializedExperienceValueChanged;
        public event Action<PCCitizenTribeExperienceTier> EventNonSerializedExperienceTierAchieved;

        /// <summary>
        /// Tiers keep the order of Defaults.ExperienceThresholds, so this is the earliest such tier
        /// in that order, or null when every achieved tier is already committed.
        /// </summary>
        public PCCitizenTribeExperienceTier FirstUncommittedExperienceTier =>
            ExperienceTiers.Find(tier => tier.IsAchieved && !tier.IsCommitted);

        public bool CanLevelUp => FirstUncommittedExperienceTier != null;

        internal void Initialize(PCCitizenTribe tribe)
        {
            Tribe = tribe;
            // ExperienceThresholds must not be empty, because Last() throws on an empty sequence.
            // The last entry becomes the cap, whatever the order of the others.
            MaxExperienceValue = Defaults.ExperienceThresholds.Last();

            ExperienceTiers = new List<PCCitizenTribeExperienceTier>();

            PCDataCitizenTribesTuple asset = Tribe.Asset.Data;
            int experienceTierIndex = 0;
            foreach (int tier in Defaults.ExperienceThresholds)
            {
                // When the asset lists fewer trait entries than there are thresholds, the later
                // tiers get no traits.
                string traitsForLevelRaw = experienceTierIndex < asset.LevelTraitUnlocks.Length
                    ? asset.LevelTraitUnlocks[experienceTierIndex]
                    : string.Empty;
                // An entry "a,b" yields two ids. The split does not trim, so "a, b" keeps the
                // leading space in " b".
                string[] traitsForLevel = traitsForLevelRaw != "" ? traitsForLevelRaw.Split(',') : new string[] { };

                PCCitizenTribeExperienceTier experienceTier = GenericFactory.Create<PCCitizenTribeExperienceTier>(this);
                // No high-need ids are passed; the tier stores an empty array in their place.
                experienceTier.Initialize(tier, experienceTierIndex, null, traitsForLevel);
                // This subscription is what routes every later Commit on the tier to
                // OnExperienceTierCommitted.
                experienceTier.EventCommitted += OnExperienceTierCommitted;
                ExperienceTiers.Add(experienceTier);

                experienceTierIndex++;
            }
        }

        public void LateInitialize()
        {
            var scenario = ScenarioManager.ScenarioToRun;
            if (scenario)
            {
                // The scenario's starting experience goes through AddExperience, so the learning
                // speed and the cap apply to it as well. Without a scenario, nothing is added.
                AddExperience(scenario.GetInitialExperienceForTribeById(Tribe.GetAssetId()));
            }
        }


        #region Values

        public void AddExperience(int expRise)
        {
            // The gain is scaled by the tribe's learning speed and truncated toward zero before
            // clamping. For example, a value of 50 with expRise 30 and speed 1.5 gives 50 + 45 =
            // 95, reduced to MaxExperienceValue if above it. A negative expRise lowers the value,
            // but never below 0.
            int newValue = Mathf.Clamp(ExperienceValue + (int)(expRise * Tribe.Asset.Data.LearningSpeed), 0,
                MaxExperienceValue);

            // If the value does not change, for example when it is already at the cap, no event is
            // raised and no tier is checked.
            if (newValue != ExperienceValue)
            {
                ExperienceValue = newValue;
                EventNonSerializedExperienceValueChanged?.Invoke(Tribe, ExperienceValue);

                TryAchieveExperienceTier();
            }
        }

        private void TryAchieveExperienceTier()
        {
            // Picks the first unachieved tier whose threshold is at or below the value, repeating
            // until none is left, so a jump past several thresholds achieves each of them in order.
            PCCitizenTribeExperienceTier nextTier = ExperienceTiers.Find(tier => !tier.IsAchieved && !(tier.Tier > ExperienceValue));
            while (nextTier?.IsAchieved == false)
            {
                nextTier.IsAchieved = true;

                // A log is sent for every tier achieved, but the task adds this tribe only once,
                // so a jump over two thresholds gives two logs and one stack entry.
                SendTribeReadyToUpgradeLog();
                CreateTribeReadyToUpgradeTask();

                EventNonSerializedExperienceTierAchieved?.Invoke(nextTier);

                nextTier = ExperienceTiers.Find(tier => !tier.IsAchieved && !(tier.Tier > ExperienceValue));
            }
        }

        private void OnExperienceTierCommitted(PCCitizenTribeExperienceTier tier, string skillIdToLvlUp)
        {
            Tribe.UnlockExperienceTierUnlockables(tier, skillIdToLvlUp);
            // The level is set from the committed tier's index, not incremented. Committing index
            // 0 gives level 1.
            ExperienceLevel = tier.TierIndex+1;

            // The log is hidden only when no achieved tier is left uncommitted. The task is
            // refreshed in either case.
            TryHideTribeReadyToUpgradeLog();
            RefreshTribeReadyToUpgradeTask();
        }

        #endregion

        #region Notifications

        private void SendTribeReadyToUpgradeLog()
        {
            // A low-priority log with the tribe's name as the "Tribe" parameter. Setting the
            // source to Tribe is what lets TryHideTribeReadyToUpgradeLog find this log later.
            PCNotificationLog newLog =
                NotificationManager
                    .CreateNotificationObject<PCNotificationLog>(
                        LocalizationStaticKeys.LOGS_Log_TribeReadyToUpgrade,
                        Defaults.CommonVisualDefinition.UpgradeIcon,
                        ENotificationType.TribeReadyToUpgrade,
                        new Dictionary<string, string>
                        {
                            { "Tribe", Tribe.GetName() }
                        })
                    .AsLow()
                    .SetSource(Tribe);

            NotificationManager.SendLog(newLog);
        }

        private void TryHideTribeReadyToUpgradeLog()
        {
            if (Tribe.TribeExperience.CanLevelUp)
                return;

            // Only the first low-priority ready-to-upgrade log whose source is this tribe is
            // ended. Any further matching logs stay.
            PCNotificationLog log = NotificationManager
                .GetLogs(ENotificationPriorityLevel.Low, ENotificationType.TribeReadyToUpgrade)
                .FirstOrDefault(n => n.SourceData && n.SourceData.Tribe == Tribe);

            if (log)
            {
                log.ForceDisplayEnd();
            }
        }

        private void CreateTribeReadyToUpgradeTask()
        {
            PCNotificationStackableEntity stackInfo;

            var stackedTask =
                NotificationManager
                    .TryGetStackedTaskByNotificationType(ENotificationType.TribeReadyToUpgrade);

            // All tribes share one stacked task of this notification type, so it is extended
            // rather than duplicated.
            if (stackedTask)
            {
                // A tribe already in the stack is skipped, so achieving further tiers does not
                // raise the count again.
                if (!stackedTask.StackableEntities
                        .Select(e => e.SourceData.Tribe)
                        .Contains(Tribe))
                {
                    // The displayed count is the current stack size plus this tribe. With two
                    // tribes stacked, the text shows 3.
                    stackedTask
                        .SetText(LocalizationStaticKeys.LOGS_Task_TribeReadyToUpgrade,
                            new Dictionary<string, string>
                            {
                                {
                                    "TribesReadyToUpgradeCount", $"{stackedTask.StackedEntitiesCount + 1}"
                                }
                            })
                        .Stack(out stackInfo)
                        .SetSource(Tribe, stackInfo);
                }
            }
            else
            {
                // There is no stacked task yet, so one is created with a count of 1 and this tribe
                // as its first entry.
                PCNotificationTask task = NotificationManager
                    .CreateNotificationObject<PCNotificationTask>(
                        LocalizationStaticKeys.LOGS_Task_TribeReadyToUpgrade,
                        ENotificationType.TribeReadyToUpgrade,
                        new Dictionary<string, string>
                        {
                            { "TribesReadyToUpgradeCount", 1.ToString() }
                        })
                    .AsLow()
                    .Stack(out stackInfo)
                    .SetSource(Tribe, stackInfo);

                NotificationManager.SendTask(task);
            }
        }

        public void RefreshTribeReadyToUpgradeTask()
        {
            // A stacked source counts as solved once its tribe has no achieved, uncommitted tier
            // left.
            PCNotificationTask.TaskSolveCheck cantLevelUp =
                sourceData => !sourceData.Tribe.TribeExperience.CanLevelUp;

            PCNotificationTask task =
                NotificationManager
                    .TryGetStackedTaskByNotificationType(ENotificationType.TribeReadyToUpgrade);

            if (!task)
                return;

            // The callback rewrites the count from StackedEntitiesCount, so the text matches the
            // entries that remain after TrySolve.
            task.TrySolve(cantLevelUp, () =>
            {
                // The task is checked again because the callback runs after TrySolve and may find
                // it gone.
                if (task && task.IsStackable)
                {
                    task.SetText(LocalizationStaticKeys.LOGS_Task_TribeReadyToUpgrade,
                        new Dictionary<string, string>
                        {
                            { "TribesReadyToUpgradeCount", task.StackedEntitiesCount.ToString() }
                        });
                }
            });
        }

        #endregion

        #region Console

        public void CONSOLE_TryCommitFirstUncommittedExperienceTier(string skillIdToLvlUp)
        {
            // Commits through the tier's own Commit, so the normal commit handler runs. Nothing
            // happens when no tier is waiting.
            FirstUncommittedExperienceTier?.Commit(skillIdToLvlUp);
        }

        public void CONSOLE_TryGetNextExpTier()
        {
            // Jumps to the next unachieved threshold, skipping learning speed and the clamp. At 40
            // with the next threshold at 100, the diff is 60 and the value becomes 100.
            int? nextTier = ExperienceTiers.Find(tier => !tier.IsAchieved)?.Tier;
            int currentTier = ExperienceValue;
            // With no unachieved tier, nextTier is null and the diff falls back to 0, so nothing
            // changes.
            int diff = (nextTier - currentTier) ?? default;

            if (diff > 0)
            {
                ExperienceValue += diff;
                EventNonSerializedExperienceValueChanged?.Invoke(Tribe, ExperienceValue);

                TryAchieveExperienceTier();
            }
        }
        
        #endregion
    }
}
