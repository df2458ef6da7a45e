/*
 * Builds one relation object per pair of tribes, taken from GetTribesListCopy plus
 * GetTribesPresets, and stores it in both tribes' relation lookups. All relations are recalculated
 * on a time-manager schedule whose period is the base relation tick count scaled by a trait speed
 * modifier. Relation events are forwarded as this manager's events, and value changes also refresh
 * the RelationsCrisis notification task and may trigger an onboarding sequence. Initialize must
 * run before ticks arrive; OnDestroy unregisters from the time manager and drops listeners and
 * relations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using ModestTree;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Citizens
{
    public class PCCitizenTribeRelationManager : VMSerializableScriptableObject, ITimeClient
    {
        #region Dependencies

        [Inject] private PCCitizenManager CitizenManager;
        [Inject] private ITimeManager TimeManager;

        [Inject] private PC.Notifications.INotificationManager NotificationManager;

        [Inject] private PCDefaults Defaults;
        [Inject] private PC.Onboarding.PCOnboardingSequenceManager OnboardingSequenceManager;

        #endregion Dependencies

        #region State and events

        /// <summary>
        /// One entry per tribe pair; each relation object is also stored in both tribes' relation
        /// lookups.
        /// </summary>
        [SerializeField] [UsedImplicitly] private List<PCCitizenTribeRelation> _Relations = new List<PCCitizenTribeRelation>();
        [field: SerializeField] public event Action EventRelationsChanged;
        [field: SerializeField] public event Action<PCCitizenTribeRelation> EventRelationsLevelChanged;
        [field: SerializeField] public event Action EventRelationsCalculate;
        [field: SerializeField] public event Action EventTickBasedRelationsCalculated;

        #endregion

        #region Controllers

        public IReadOnlyList<PCCitizenTribeRelation> Relations => _Relations;

        public void Initialize()
        {
            List<PCCitizenTribe> tribes = CitizenManager.GetTribesListCopy();
            // Presets are appended so relations cover them too; four tribes in total give six
            // pairs from the loop below.
            tribes.AddRange(CitizenManager.GetTribesPresets());

            for (int i = 0; i < tribes.Count; i++)
            {
                PCCitizenTribe tribe1 = tribes[i];

                //Starts from i + 1 to exclude itself and make pairs unique
                for (int j = i + 1; j < tribes.Count; j++)
                {
                    CreateRelation(tribe1, tribes[j]);
                }
            }

            // The period comes from GetRelationChangeFrequency, so it already includes the
            // serialized speed modifier.
            TimeManager.RegisterClient(this, GetRelationChangeFrequency());
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            TimeManager?.UnregisterClient(this);
            EventRelationsChanged = null;
            EventRelationsLevelChanged = null;
            EventRelationsCalculate = null;
            EventTickBasedRelationsCalculated = null;
            _Relations?.Clear();
            _Relations = null;
        }

        /// <summary>
        /// Unlike Initialize, GetTribesPresets is not consulted here; the new tribe is paired with
        /// every tribe in GetTribesListCopy at call time.
        /// </summary>
        public void AddNewTribe(PCCitizenTribe newTribe)
        {
            List<PCCitizenTribe> tribes = CitizenManager.GetTribesListCopy();
            for (int i = 0; i < tribes.Count; i++)
            {
                CreateRelation(tribes[i], newTribe);
            }
        }

        /// <summary>
        /// Ticks between relation updates, e.g. base 20 with modifier 1.5 gives RoundToInt(30) =
        /// 30; with the modifier at exactly 1 the base is returned directly.
        /// </summary>
        public int GetRelationChangeFrequency()
        {
            if (!IsTraitRelationChangeSpeedModifierActivated)
            {
                return Defaults.Data.BaseTicksPerRelationTick;
            }

            return Mathf.RoundToInt(Defaults.Data.BaseTicksPerRelationTick * TraitRelationChangeSpeedModifier);
        }

        private void CreateRelation(PCCitizenTribe tribe1, PCCitizenTribe tribe2)
        {
            // The same object goes into both tribes' lookups, each keyed by the other tribe, so
            // both sides read identical values.
            PCCitizenTribeRelation relation = GenericFactory.Create<PCCitizenTribeRelation>(this);
            relation.Initialize(tribe1, tribe2);

            tribe1.GetRelations().Add(tribe2, relation);
            tribe2.GetRelations().Add(tribe1, relation);

            relation.EventValueChanged += OnRelationValueChanged;
            relation.EventExternalValueApplied += OnExternalValueAppliedToRelation;
            relation.EventRelationLevelChanged += OnRelationsLevelChanged;

            _Relations.Add(relation);
        }

        #endregion Controllers

        #region Logic

        #region Tick

        public void OnTick(int tickFrequency)
        {
            // Every relation recomputes on each callback, and the stamp feeds
            // GetDaysToNextRelationUpdate.
            foreach (PCCitizenTribeRelation relation in _Relations)
            {
                relation.CalculateChange();
                LastRelationUpdateTickStamp = TimeManager.CurrentTick;
            }

            //Tutorial listens for relationships to have changed
            EventRelationsCalculate?.Invoke();
            // Both events fire after the loop, whether or not any relation changed.
            EventTickBasedRelationsCalculated?.Invoke();
        }

        public void ForceRelationsRecount()
        {
            foreach (PCCitizenTribeRelation relation in _Relations)
            {
                // Delegates to each relation's TryForceRecount without stamping the tick or
                // raising the tick events.
                relation.TryForceRecount();
            }
        }

        private void OnRelationValueChanged(PCCitizenTribeRelation relation)
        {
            RefreshRelationsCrisisTask(relation);

            EventRelationsChanged?.Invoke();

            // The community info onboarding sequence is attempted only while more than one tribe
            // is active.
            if (CitizenManager.GetState().GetActiveTribes().Count > 1)
            {
                OnboardingSequenceManager.GetState()
                    .TryTriggerSequenceById(PCDataOnboardingSequenceTuple.EStartingIDKey
                        .Seq_Community_CommunityInfoButton);
            }
        }

        private void OnExternalValueAppliedToRelation()
        {
            // External changes raise EventRelationsCalculate only, not the tick-based event.
            EventRelationsCalculate?.Invoke();
        }

        private void OnRelationsLevelChanged(PCCitizenTribeRelation relation)
        {
            EventRelationsLevelChanged?.Invoke(relation);
        }

        #endregion Tick

        #region Frequency

        /// <summary>
        /// Activating multiplies the modifier by value and deactivating divides by it, so with
        /// value 2 it goes from 1 to 2 and back to 1; deactivation is ignored while the modifier is
        /// at 1. A changed modifier re-registers with the time manager, because the period is
        /// passed only at registration.
        /// </summary>
        public void ChangeRelationChangeSpeedModifier(float value, bool activate)
        {
            float oldModifierSpeed = TraitRelationChangeSpeedModifier;
            if (activate)
            {
                TraitRelationChangeSpeedModifier *= value;
            }
            else if (IsTraitRelationChangeSpeedModifierActivated)
            {
                TraitRelationChangeSpeedModifier /= value;
            }

            if (oldModifierSpeed != TraitRelationChangeSpeedModifier)
            {
                TimeManager.UnregisterClient(this);
                TimeManager.RegisterClient(this, GetRelationChangeFrequency());
            }
        }

        public bool IsTraitRelationChangeSpeedModifierActivated => TraitRelationChangeSpeedModifier != 1f;

        [SerializeField] private float TraitRelationChangeSpeedModifier = 1f;

        #endregion Frequency

        #endregion Logic

        #region Notification logic

        /// <summary>
        /// Does nothing without a stacked RelationsCrisis task. A relation below 40 re-sorts the
        /// stacked entities by ascending relation value, lowest first; otherwise entities whose
        /// relation reached RelationBrackets[1] are offered for solving, and the callback rewrites
        /// the task text with the remaining stacked count if the task still exists and is
        /// stackable.
        /// </summary>
        public void RefreshRelationsCrisisTask(PCCitizenTribeRelation relation)
        {
            PC.Notifications.PCNotificationTask task =
                NotificationManager.TryGetStackedTaskByNotificationType(
                    PC.Notifications.ENotificationType.RelationsCrisis);
            if (!task)
            {
                return;
            }

            if (relation.GetValue() < 40)
            {
                task.ReorderEntities((List<PC.Notifications.PCNotificationStackableEntity> taskEntities) => taskEntities
                    .OrderBy((PC.Notifications.PCNotificationStackableEntity entity) =>
                        entity.SourceData.Relation.GetValue()).ToList());
            }
            else
            {
                task.TrySolve((PC.Notifications.PCNotificationSourceData sourceData) =>
                    sourceData.Relation.GetValue() >= Defaults.Data.RelationBrackets[1], delegate()
                {
                    if (task && task.IsStackable)
                    {
                        task.SetText(LocalizationStaticKeys.LOGS_Task_RelationshipCrisis,
                            new Dictionary<string, string>
                                { { "TribesWithNegativeRelationships", task.StackedEntitiesCount.ToString() } });
                    }
                });
            }
        }

        #endregion Notification logic

        #region Getters

        /// <summary>
        /// Non-relationship statuses map to level 0; others map to their status ID's position in
        /// RelationStatuses, which RecalculateUnrest uses to count relations at that level.
        /// </summary>
        public int GetRelationLevelByStatus(Needs.PCCitizenStatusInstance status)
        {
            if (!status.IsRelationshipStatus)
            {
                return 0;
            }

            return Defaults.Data.RelationStatuses.IndexOf(status.Data.ID);
        }

        #endregion Getters

        /// <summary>
        /// Ticks left until the next relation tick, converted to cycles: frequency 30, current tick
        /// 110 and last stamp 100 give (30 − 10) / BaseTicksPerCycle, e.g. 20 / 10 = 2.
        /// </summary>
        public int GetDaysToNextRelationUpdate()
        {
            return Mathf.RoundToInt((float)(GetRelationChangeFrequency() -
                                            (TimeManager.CurrentTick - LastRelationUpdateTickStamp)) /
                                    Defaults.BaseTicksPerCycle);
        }

        [field: SerializeField] [UsedImplicitly] private int LastRelationUpdateTickStamp;

        #region Debug

        /// <summary>
        /// Recalculates every relation like OnTick but leaves the tick stamp alone and raises only
        /// EventRelationsCalculate.
        /// </summary>
        public void DEBUG_UpdateAllChanges()
        {
            foreach (PCCitizenTribeRelation relation in _Relations)
            {
                relation.CalculateChange();
            }

            EventRelationsCalculate?.Invoke();
        }

        #endregion Debug
    }
}
