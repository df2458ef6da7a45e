/*
 * Computes one tribe's unrest from the statuses active on its citizens and on the tribe itself,
 * scales it by trait modifiers, difficulty and tribe relations, and clamps it to the configured
 * maximum. Recalculation runs directly or is deferred through a pooled tick-based event, so
 * repeated requests, such as relation level changes involving this tribe, collapse into one. Each
 * result raises EventUnrestChanged, which drives crisis handling: a one-time critical log and a
 * stacked crisis task per tribe when unrest exceeds 50. Initialize must be called before
 * recalculating.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using UnityEngine;
using IXRANEX;
using Zenject;
using PC.Extensions;
using PC.Traits;
using PC.Citizens.Needs;
using System.Collections.Generic;
using PC.Notifications;

namespace PC.Citizens
{
    public class PCCitizenTribeUnrest : VMSerializableScriptableObject
    {
        #region Dependencies

        [Inject] private PCDefaults Defaults;

        [Inject] private readonly INotificationManager NotificationManager;
        [Inject] PCCitizenNeedsDataManager CitizenNeedsDataManager;
        [Inject] PCCitizenManager CitizenManager;

        #endregion Dependencies

        #region State and events

        /// <summary>
        /// Always within 0 to BaseUnrestMax after RecalculateUnrest or CONSOLE_SetUnrestTo.
        /// </summary>
        [field: SerializeField]
        public int UnrestValue { get; private set; }

        /// <summary>
        /// Per-status contribution from the latest RecalculateUnrest, before the tribe-wide
        /// modifier and rounding; cleared at the start of each run.
        /// </summary>
        [field: SerializeField]
        public Dictionary<PCCitizenStatusInstance, float> LastUnrestCalculationResults { get; private set; } =
            new Dictionary<PCCitizenStatusInstance, float>();

        [field: SerializeField] public PCCitizenTribe Tribe { get; private set; }
        /// <summary>
        /// Non-null means a deferred recalculation is pending.
        /// </summary>
        [SerializeField, Sirenix.Serialization.OdinSerialize] private PCTimeTickBasedEvent UnrestRecalculate = null;

        [field: SerializeField] public event Action<PCCitizenTribe, int> EventUnrestChanged;

        #endregion State and events

        #region Lifecycle

        internal void Initialize(PCCitizenTribe tribe)
        {
            Tribe = tribe;

            //We SHOULD trigger possible crisis only once on the first reach of the critical value
            //Because later changes will be triggered by the task tracking already happening
            EventUnrestChanged -= TrySendUnrestCrisisLog;
            EventUnrestChanged += TrySendUnrestCrisisLog;

            EventUnrestChanged -= TryCreateUnrestCrisisTask;
            EventUnrestChanged += TryCreateUnrestCrisisTask;

            // Removing before adding keeps a repeated Initialize from subscribing any handler
            // twice.
            CitizenManager.TribeRelationManager.EventRelationsLevelChanged -= OnRelationsLevelChanged;
            CitizenManager.TribeRelationManager.EventRelationsLevelChanged += OnRelationsLevelChanged;
        }

        #endregion

        #region Logic
        /// <summary>
        /// Sums each active status's contribution: e.g. status unrest 8, extra unrest 0, trait
        /// bonus 2 and multiplier 1.5 give 15; with 3 of 12 citizens affected that becomes 15 ×
        /// 0.25 = 3.75, then it is scaled by difficulty. Only statuses listed in
        /// StatusesAffectingUnrest count.
        /// </summary>
        public void RecalculateUnrest()
        {
            LastUnrestCalculationResults.Clear();
            float citizensNumberF = Tribe.Citizens.Count;
            List<PCCitizenStatusInstance> activeStatuses = Tribe.TribeCitizensManager.GetAllActivatedStatusesAmongCitizens();
            // Tribe-level status IDs are turned into their status instances and appended to the
            // citizens' list.
            Tribe.TribeStatusManager.GetActiveTribeStatuses().ForEach(s => activeStatuses.Add(CitizenNeedsDataManager.GetStatusInstanceByID(s)));

            //Dictionary mapping statuses to the unrest they cause (measured in F)
            IReadOnlyDictionary<PCCitizenStatusInstance, (float, bool)> statusesAffectingUnrest = CitizenNeedsDataManager
                .GetState().StatusesAffectingUnrest;

            float CalculatedUnrest = 0;

            for (int activeStatusIndex = 0; activeStatusIndex <= activeStatuses.Count - 1; activeStatusIndex++)
            {
                PCCitizenStatusInstance activeStatus = activeStatuses[activeStatusIndex];
                if (statusesAffectingUnrest.TryGetValue(activeStatus, out var unrestAndIsPresetStatus))
                {
                    // Extra unrest applies only to entries flagged true in a non-empty tribe:
                    // DefaultDeathUnrest / √citizens, rounded and clamped to DeathUnrestRange, so
                    // 20 with 4 citizens gives 10 before clamping.
                    int deathUnrest = !unrestAndIsPresetStatus.Item2 || citizensNumberF == 0
                        ? 0
                        : Mathf.Clamp(
                            Mathf.RoundToInt(Defaults.Data.DefaultDeathUnrest /
                                             (float)Math.Sqrt(Tribe.Citizens.Count)), Defaults.Data.DeathUnrestRange.x,
                            Defaults.Data.DeathUnrestRange.y);

                    float status_unrest = unrestAndIsPresetStatus.Item1;
                    (int, float) unrestBonuses =
                        Tribe.TribeTraitsManager.GetUnrestModificatorsByStatusId(activeStatus.GetId());

                    int statusUnrestBonus = unrestBonuses.Item1;
                    float unrestMultiplier = unrestBonuses.Item2;
                    float fullUnrest = (status_unrest + deathUnrest + statusUnrestBonus) * unrestMultiplier;

                    if (activeStatus.IsRelationshipStatus)
                    {
                        // A relationship status counts once per relation of this tribe at the
                        // status's level; with no such relations it adds nothing.
                        fullUnrest *= Tribe.GetRelationsWithLvl(
                            CitizenManager.TribeRelationManager.GetRelationLevelByStatus(activeStatus)).Count;
                    }

                    // Tribe-wide statuses use the number of active tribe statuses of that kind;
                    // others use the share of citizens carrying it, which is 0 when the tribe is
                    // empty.
                    float amountOfCitizensAffected = activeStatus.IsTribeWide
                        ? Tribe.TribeStatusManager.GetNumberOfActiveTribeStatuses(activeStatus)
                        : citizensNumberF == 0
                            ? 0
                            : Tribe.TribeCitizensManager.GetTotalCitizensWithActiveStatus(activeStatus.GetId()) /
                              citizensNumberF;

                    float calculatedUnrest = fullUnrest * amountOfCitizensAffected;

                    calculatedUnrest *= Defaults.DifficultyLevelUnrestMultiplicator();

                    CalculatedUnrest += calculatedUnrest;
                    LastUnrestCalculationResults.Add(activeStatus, calculatedUnrest);
                }
            }

            int oldUnrestValue = UnrestValue;
            // The total is scaled by the TribeUnrestRise modifier (default argument 1), then
            // rounded and clamped, e.g. 47.6 × 1.1 = 52.36 becomes 52.
            UnrestValue = Mathf.Clamp(
                Mathf.RoundToInt(CalculatedUnrest * Tribe.TribeTraitsManager.GetFloatModifier(
                    ECitizenTribeModifiers.TribeUnrestRise, 1f)), 0, Defaults.Data.BaseUnrestMax);

            Tribe.CallTribeUpdateEventInTelemetry("Unrest", UnrestValue - oldUnrestValue, UnrestValue);
            // Raised after every recalculation, even when the value is unchanged.
            EventUnrestChanged?.Invoke(Tribe, UnrestValue);
        }

        #region Getters

        public string GetCurrentUnrestValueDescriptiveLabel()
        {
            return GetUnrestValueDescriptiveLabel(UnrestValue);
        }

        public string GetUnrestValueDescriptiveLabel(double value)
        {
            // Returns the label of the first bracket the value doesn't exceed: brackets 25, 50, 75
            // and value 60 give label index 2; anything above the last bracket gets the last
            // label.
            for (int i = 0; i < Defaults.Data.UnrestBrackets.Length; i++)
            {
                if (value <= Defaults.Data.UnrestBrackets[i])
                {
                    return Defaults.Data.UnrestLabels[i].GetTranslationFromId();
                }
            }

            return Defaults.Data.UnrestLabels[Defaults.Data.UnrestLabels.Length - 1].GetTranslationFromId();
        }

        #endregion Getters

        #region Global Timer Recalculate
        public void RequestUnrestRecalculation()
        {
            // Only one pooled event exists at a time, so requests made while one is pending add
            // nothing.
            if (UnrestRecalculate == null)
            {
                UnrestRecalculate = PoolingManager.Create<PCTimeTickBasedEvent>()
                    .Initialize(2, ExecuteRecalculateUnrest);
            }
        }

        private void ExecuteRecalculateUnrest(PCTimeTickBasedEvent a)
        {
            // Cleared before recalculating, so any request made from then on, including during the
            // recalculation, creates a fresh event.
            UnrestRecalculate = null;
            RecalculateUnrest();
        }

        public void ExecuteRecalculateUnrestIfRequested()
        {
            // Recalculates at once when an event is pending; the event stays registered, so its
            // callback still runs later.
            if (UnrestRecalculate != null)
            {
                RecalculateUnrest();
            }
        }

        #endregion Global Timer Recalculate

        #endregion Logic

        #region Event handling/notification logic

        private void OnRelationsLevelChanged(PCCitizenTribeRelation relation)
        {
            // Relation level changes between other tribes don't concern this tribe's unrest.
            if (relation.Tribe1 != Tribe && relation.Tribe2 != Tribe)
            {
                return;
            }

            RequestUnrestRecalculation();
        }

        private void ClearUnrestRecalculateEvent()
        {
            if (UnrestRecalculate == null)
            {
                return;
            }

            // Cancels the pending event by unregistering its callback, then clears the reference
            // so later requests create a new one.
            UnrestRecalculate.Unregister(ExecuteRecalculateUnrest);
            UnrestRecalculate = null;
        }

        #endregion Event handling/notification logic

        #region Unrest Crisis and Unrest Crisis Task logic/events

        //Triggered once by EventUnrestChanged
        private void TrySendUnrestCrisisLog(PCCitizenTribe a, int currentUnrestValue)
        {
            // Only values strictly above 50 send the critical log naming the tribe. This handler
            // is subscribed before TryCreateUnrestCrisisTask and removes itself during the
            // invocation, but the task handler still runs in that same invocation. Initialize
            // subscribes it again, so the log can repeat after another Initialize.
            if (currentUnrestValue <= 50)
            {
                return;
            }

            //We catch this event once
            EventUnrestChanged -= TrySendUnrestCrisisLog;

            PCNotificationLog unrestCrisisNotification = NotificationManager
                .CreateNotificationObject<PCNotificationLog>(LocalizationStaticKeys.LOGS_Log_UnrestCrisis,
                    Defaults.CommonVisualDefinition.UnrestIcon, ENotificationType.UnrestCrisis,
                    new Dictionary<string, string> { { "Tribe", Tribe.GetName() } })
                .AsCritical().SetSource(Tribe);
            NotificationManager.SendLog(unrestCrisisNotification);
        }

        //This methods is invoked each time the unrest value is changed
        private void TryCreateUnrestCrisisTask(PCCitizenTribe a, int currentUnrestValue)
        {
            // Runs on every change above 50. If a stacked UnrestCrisis task already holds this
            // tribe, nothing happens; an existing task without it gains a new entity for this
            // tribe and has its text reset; with no task, a critical one is created with this
            // tribe as its first entity and sent.
            if (currentUnrestValue <= 50)
            {
                return;
            }

            //Will create a new task only if the current crisis task is not for this tribe
            PCNotificationTask unrestTask =
                NotificationManager.TryGetStackedTaskByNotificationType(ENotificationType.UnrestCrisis);
            if (unrestTask)
            {
                //Will create a new task only if the current crisis task is not for this tribe
                if (unrestTask.StackableEntities.Select((PCNotificationStackableEntity e) => e.SourceData.Tribe)
                    .Contains(Tribe))
                {
                    return;
                }

                unrestTask.SetText(LocalizationStaticKeys.LOGS_Task_UnrestCrisis).Stack(out PCNotificationStackableEntity entity)
                    .SetSource(Tribe, entity);
            }
            else
            {
                unrestTask = NotificationManager
                    .CreateNotificationObject<PCNotificationTask>(LocalizationStaticKeys.LOGS_Task_UnrestCrisis,
                        ENotificationType.UnrestCrisis).AsCritical().Stack(out PCNotificationStackableEntity entity)
                    .SetSource(Tribe, entity);

                NotificationManager.SendTask(unrestTask);
            }
        }

        #endregion Unrest Crisis and Unrest Crisis Task logic/events

        #region Debug

        public void CONSOLE_SetUnrestTo(int value, bool withWarning)
        {
            // Warnings are optional, but the value is clamped either way; e.g. 150 with a maximum
            // of 100 becomes 100.
            if (withWarning)
            {
                if (value < 0)
                {
                    Debug.LogWarning("CONSOLE_SetUnrestTo: Can't set unrest to negative value: " + value);
                }
                else if (value > Defaults.Data.BaseUnrestMax)
                {
                    Debug.LogWarning("CONSOLE_SetUnrestTo: Can't set unrest above its max value: " + value);
                }
            }

            int oldValue = UnrestValue;
            UnrestValue = Mathf.Clamp(value, 0, Defaults.Data.BaseUnrestMax);

            int newValue = UnrestValue;
            // Unlike RecalculateUnrest, the event fires only on an actual change.
            if (oldValue != newValue)
            {
                EventUnrestChanged?.Invoke(Tribe, newValue);
            }
        }

        #endregion Debug

        #region On Destroy

        public override void OnDestroy()
        {
            // Cleanup is gated by the game controller check; base.OnDestroy runs regardless.
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                CitizenManager.TribeRelationManager.EventRelationsLevelChanged -= OnRelationsLevelChanged;

                ClearUnrestRecalculateEvent();
            }

            base.OnDestroy();
        }
        #endregion
    }
}
