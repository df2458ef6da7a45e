/*
 * Tracks one need of one citizen as an integer clamped to the range in the need's data, and feeds
 * status, activity and telemetry systems from it. Initialize must run first, because Data reads
 * through Asset and every other member reads Data. UpdateValues applies a per-tick change selected
 * by difficulty, then pushes fixed amounts into other needs of the same owner listed in
 * AffectedNeeds. SetValue is the common path for changes: it applies gating rules, then sends
 * telemetry, rebuilds AffectedNeeds and raises events. RefreshStatus maps the value onto threshold
 * statuses, and Dispose removes the active status before destroying the object.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Zenject;
using Newtonsoft.Json;
using System;
using IXRANEX;
using static PCDataNeedsWorkplaceSheetTuple;
using static PC.Scenarios.DifficultyLevel;
using PC.Scenarios;

namespace PC.Citizens.Needs
{
    public class PCCitizenNeedInstance : VMSerializableScriptableObject, System.IDisposable
    {
        #region Zenject procedures

        [Inject]
        private PCCitizenNeedsDataManager CitizenNeedsDataManager;

        [Inject]
        private PCCitizenManager CitizenManager;

        [Inject]
        private PCScenarioManager ScenarioManager;

        [Inject]
        private PCTelemetryManager TelemetryManager;

        #endregion

        /// <summary>
        /// Pairs of another need of the same owner and the amount UpdateValues adds to it; rebuilt
        /// by RefreshAffectedNeeds after each real value change.
        /// </summary>
        [SerializeField]
        [JsonProperty(PropertyName = "AN")]
        private List<(PCCitizenNeedInstance, int)> AffectedNeeds = new();

        [SerializeField]
        [JsonProperty(PropertyName = "O")]
        private PCCitizen _Owner;
        public PCCitizen Owner => _Owner;

        /// <summary>
        /// Status ID last activated by RefreshStatus; it is removed from the owner when a different
        /// status is chosen or on Dispose.
        /// </summary>
        [SerializeField]
        [JsonProperty(PropertyName = "S")]
        private string CurrentStatus;


        /// <summary>
        /// Проверка первого статус-порога.
        /// </summary>
        public bool IsFirstStatusThresholdReached => FirstStatusThresholdValue <= Value;

        public int FirstStatusThresholdValue => GetStatusThresholdValueByIndex(0);
        /// <summary>
        /// An index past the end yields 0, so with no thresholds IsFirstStatusThresholdReached is
        /// true whenever Value is at least 0.
        /// </summary>
        public int GetStatusThresholdValueByIndex(int i)
        {
            if (Data.StatusesThreshold.Length <= i) return 0;
            return Data.StatusesThreshold[i].Item1;
        }

        [field: SerializeField]
        public bool IsOn { get; private set; }

        [field: SerializeField]
        [field: JsonProperty(PropertyName = "L")]
        public bool IsLocked { get; private set; }

        public bool IsHigh => Data?.IsHighNeed ?? false;
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "V")]
        public int Value { get; private set; }
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "LV")]
        public int LastValue { get; private set; }

        /// <summary>
        /// Evaluated on every read: the scenario's difficulty level picks one entry of
        /// NeedValueChanges for the GoodsConsumption category.
        /// </summary>
        public int NeedValueChange => ScenarioManager.GetState().DifficultyLevel.SelectBracketValueForCategory(CategoryType.GoodsConsumption, NeedValueChanges);
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "N")]
        public int[] NeedValueChanges { get; private set; }

        [field: SerializeField]
        [field: JsonProperty(PropertyName = "A")]
        public PCCitizenNeedAsset Asset { get; private set; }
        public PCDataNeedsWorkplaceSheetTuple Data => Asset.Data;

        public event System.Action EventNonSerializedOnNeedValueChanged;

        [field: SerializeField]
        [field: JsonProperty(PropertyName = "ENU")]
        public event System.Action<PCCitizenNeedInstance> EventNeedUnlocked;
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "VC")]
        public event System.Action<PCCitizenNeedInstance> ValueChanged;

        /// <summary>
        /// Asset is assigned before anything reads Data. High needs start locked. NeedValueChanges
        /// is a ToArray copy, so RecalculateNeedValueChange can rewrite it without touching the
        /// data row. Trait modifiers are applied only when the tribe is assigned or when
        /// RecalculateNeedValueChange is called directly.
        /// </summary>
        public void Initialize(PCCitizenNeedAsset asset, PCCitizen owner)
        {
            Asset = asset;
            name = Data.ID;
            IsOn = true;
            IsLocked = Data.IsHighNeed;
            Value = Data.BaseNeedValue;
            LastValue = Value;
            _Owner = owner;
            NeedValueChanges = Data.NeedValueChanges.ToArray();

            Owner.EventTribeAssigned += OnTribeAssigned;
            // Needs the owner's NeedManager cannot find yet fail TryGetNeedInstanceByID, so they
            // are left out of AffectedNeeds until the next real value change.
            RefreshAffectedNeeds();
        }

        public void UpdateValues()
        {
            ChangeValue(NeedValueChange);
            // Iterates a copy, because a ChangeValue call can reach SetValue and
            // RefreshAffectedNeeds on this instance (for example when an entry points back at this
            // need), which would alter the list during enumeration.
            foreach ((PCCitizenNeedInstance, int) affectedNeed in new List<(PCCitizenNeedInstance, int)>(AffectedNeeds))
            {
                affectedNeed.Item1.ChangeValue(affectedNeed.Item2);
            }
        }

        private void OnTribeAssigned(PCCitizen citizen)
        {
            // One-shot handler: it unsubscribes so later tribe assignments do not recalculate
            // again.
            Owner.EventTribeAssigned -= OnTribeAssigned;
            RecalculateNeedValueChange();
        }

        public void RecalculateNeedValueChange()
        {
            // Rebuilt from the data row each time, so repeated calls do not stack. For example,
            // base changes [2,3,4] with a tribe modifier of -2 and a citizen modifier of 1 become
            // [1,2,3].
            int NeedValueChangeModificator = Owner.Tribe ? Owner.Tribe.TribeTraitsManager.GetNeedValueChangeModificatorById(Data.ID) : 0;
            NeedValueChangeModificator += Owner.CitizenTraitsManager.GetNeedValueChangeModificatorById(Data.ID);
            for (int i = 0; i < NeedValueChanges.Length; i++)
            {
                NeedValueChanges[i] = Data.NeedValueChanges[i] + NeedValueChangeModificator;
            }
        }

        /// <summary>
        /// The event fires even when SetValue rejected the change or left the value unchanged.
        /// </summary>
        public void ChangeValue(int valueChange)
        {
            SetValue(Value + valueChange);
            EventNonSerializedOnNeedValueChanged?.Invoke();
        }

        public void TurnOn()
        {
            IsOn = true;
        }

        public void TurnOff()
        {
            IsOn = false;
        }

        public void Unlock()
        {
            // The event is raised only on the transition from locked to unlocked.
            if (IsLocked == false) return;
            IsLocked = false;
            EventNeedUnlocked?.Invoke(this);
        }

        /// <summary>
        /// For a need that is not positive the percentage is inverted, so full satisfaction moves
        /// toward the low end. With range (0,100) and 75%, the inverted value is 25, giving t =
        /// 0.25 and a value of 25.
        /// </summary>
        public void SatisfyByPercentage(int percentage = 100)
        {
            SetValue(GetValueByPercentage(percentage, !Data.IsPositive));
            RefreshStatus();
        }

        private int GetValueByPercentage(int percentage, bool invert)
        {
            percentage = Mathf.Clamp(percentage, 0, 100);
            if (invert) percentage = 100 - percentage;
            float t = ((float)percentage) / 100f;
            return Data.NeedValueRange.x + Mathf.RoundToInt(t * ((float)Data.NeedValueRange.y - Data.NeedValueRange.x));
        }

        /// <summary>
        /// Writes the fields directly, bypassing the gates, range clamping, telemetry and events of
        /// SetValue; 0 may lie outside NeedValueRange.
        /// </summary>
        public void ResetValues()
        {
            Value = 0;
            LastValue = 0;
        }

        /// <summary>
        /// Changes are ignored while the need is off, while the owner's need changes are disabled,
        /// or while the owner is hospitalized.
        /// </summary>
        public void SetValue(int value)
        {
            if (IsOn == false)
                return;

            if (Owner.NeedManager.DisableNeedsChange)
                return;

            if (Owner.CitizenDiseaseManager.IsHospitalized())
                return;

            // An immune citizen's health need that is not positive cannot be raised, though it can
            // still be lowered.
            if (IsHealthNeed && Owner.CitizenDiseaseManager.HasDiseaseImmunity && Data.IsPositive == false && value > Value)
                return;

            // LastValue is overwritten before the no-change check, so a call that clamps to the
            // current value leaves LastValue equal to Value.
            LastValue = Value;
            Value = Mathf.Clamp(value, Data.NeedValueRange.x, Data.NeedValueRange.y);

            if (LastValue == Value)
                return;

            CallCitizenNeedValueChangedEventInTelemetry(Value - LastValue);

            // When recovery succeeds, the new value and telemetry stand, but AffectedNeeds is not
            // rebuilt and no change events are raised.
            if (IsHealthNeed && Owner.CitizenDiseaseManager.TryToRecover())
                return;

            RefreshAffectedNeeds();
            ValueChanged?.Invoke(this);
            if (_Owner.Tribe) _Owner.Tribe.InvokeNeedValueChanged(this);
        }

        private void RemoveCurrentStatus()
        {
            if (CurrentStatus.IsNullOrEmpty() == false)
                _Owner.StatusManager.RemoveStatus(CurrentStatus, true);
        }

        public void RefreshStatus()
        {
            // While the owner's current execution command is locked, the status is left as it is.
            if (Owner.NeedManager.CurrentExecutionCommand != null && Owner.NeedManager.CurrentExecutionCommand.IsLocked == true)
                return;

            string targetStatus = null;
            PCCitizenStatusInstance deathCauseStatusInstance = null;

            bool isDeath = false;
            // Scans from the last threshold downward and takes the first one at or below Value,
            // which selects the highest reached threshold when thresholds ascend. With (30,"A"),
            // (60,"B"), (90,"Death"), a Value of 95 picks Death with cause "B", a Value of 40
            // picks "A", and a Value of 10 picks nothing.
            for (int i = Data.StatusesThreshold.Length - 1; i >= 0; i--)
            {
                if (Data.StatusesThreshold[i].Item1 <= Value)
                {
                    targetStatus = Data.StatusesThreshold[i].Item2;

                    if (targetStatus.Equals("Death"))
                    {
                        isDeath = true;
                        // A Death threshold at index 0 has no preceding status to use as the
                        // cause.
                        if (i <= 0) break;
                        deathCauseStatusInstance = CitizenNeedsDataManager.GetStatusInstanceByID(Data.StatusesThreshold[i - 1].Item2);
                    }

                    break;
                }
            }

            // For immortal citizens the previous status stays active instead of switching to
            // Death.
            if (isDeath && CitizenManager.IsCitizenImmortal)
                return;

            if (CurrentStatus != targetStatus) RemoveCurrentStatus();
            CurrentStatus = targetStatus;

            if (!CurrentStatus.IsNullOrEmpty())
            {
                // The death cause is assigned only while the owner is alive, and before activation
                // so the status manager can read it.
                if (_Owner.IsAlive())
                    _Owner.StatusManager.DeathCauseStatusInstance = deathCauseStatusInstance;

                _Owner.StatusManager.ActivateStatus(CurrentStatus, -1, true);
            }
        }

        public void RefreshAffectedNeeds()
        {
            // Target map: rows whose inclusive range [Item1, Item2] contains Value give need Item3
            // the amount Item4, plus the owner's disease progress modifier for health needs. Only
            // positive amounts are kept, and a later row for the same need overwrites an earlier
            // one.
            var affectedNeeds = new Dictionary<PCCitizenNeedInstance, int>();
            foreach (var affectedNeedThreshold in Data.AffectedNeedThreshold)
            {
                if (Value >= affectedNeedThreshold.Item1
                    && Value <= affectedNeedThreshold.Item2
                    && _Owner.NeedManager.TryGetNeedInstanceByID(affectedNeedThreshold.Item3, out var needInstance))
                {
                    var changeValue = needInstance.IsHealthNeed 
                        ? affectedNeedThreshold.Item4 + Owner.GetDiseaseProgressRateModificator()
                        : affectedNeedThreshold.Item4;

                    if (changeValue > 0)
                        affectedNeeds[needInstance] = changeValue;
                }
            }

            // Diff against the stored list: pairs whose need is gone or whose amount changed are
            // removed, and unchanged pairs keep their position.
            var removedAffectedNeeds = AffectedNeeds.Where(need =>
                !(affectedNeeds.TryGetValue(need.Item1, out var newValue) && newValue == need.Item2)).ToList();

            var newAffectedNeeds = affectedNeeds.Where(need => !AffectedNeeds.Contains((need.Key, need.Value)));
            
            foreach (var removedAffectedNeed in removedAffectedNeeds)
                AffectedNeeds.Remove(removedAffectedNeed);
            
            foreach (var newAffectedNeed in newAffectedNeeds)
                AffectedNeeds.Add((newAffectedNeed.Key, newAffectedNeed.Value));
        }

        public void AddPossibleActivitiesToList(List<(ActivityThresholdTuple, PCCitizenNeedInstance)> targetActivities,
            PCCitizenNeedInstance needInstance)
        {
            // A locked need offers no activities.
            if (IsLocked) return;

            // Keeps activities whose inclusive range covers Value and that the owner's NeedManager
            // does not block, in the asset's order; each is tagged with the needInstance argument
            // rather than this instance.
            IEnumerable<ActivityThresholdTuple> newActivities =
                Asset.ActivityThresholdsByPriority.Where(a => a.Item1 <= Value && a.Item2 >= Value &&
                                                              !Owner.NeedManager.BlockedActivities.Contains(a.Item3)); 
            
            targetActivities.AddRange(newActivities.Select(activity => (activity, needInstance)));
        }
        
        public void Dispose()
        {
            Owner.EventTribeAssigned -= OnTribeAssigned;
            // The status is removed only during play and when the game controller allows destroy
            // logic for this object.
            if (PCGameController.CanExecuteOnDestroyMethod(this) && Application.isPlaying)
            {
                RemoveCurrentStatus();
            }

            DestroyImmediate(this);
        }

        /// <summary>
        /// Matches the exact data ID.
        /// </summary>
        public bool IsLeisureNeed => Data.ID == "LeisureNeed";

        public bool IsHealthNeed => Asset.IsHealthNeed;

        /// <summary>
        /// Goes through SetValue, so each citizen's gates and clamping still apply. Requires the
        /// owner to have a tribe.
        /// </summary>
        public void DEBUG_SetValueToAllCitizensInTribe(int value)
        {
            foreach (var citizen in _Owner.Tribe.Citizens)
                if (citizen.NeedManager.TryGetNeedInstanceByID(Data.ID, out var needInstance))
                    needInstance.SetValue(value);
        }

        /// <summary>
        /// Called after Value is updated, so newValue is the clamped result. The tribe fields stay
        /// null when the owner has no tribe.
        /// </summary>
        public void CallCitizenNeedValueChangedEventInTelemetry(int changeValue)
        {
            if (!TelemetryManager.HostIsInitialized) return;
            var props = new
            {
                day = TelemetryManager.Telemetry_Daytime,
                id = Data.ID,
                Name = Data.Name,
                changeValue = changeValue,
                newValue = Value,
                citizenId = Owner.ID,
                tribeId = Owner.Tribe ? Owner.Tribe.GetAssetId() : default,
                tribeName = Owner.Tribe ? Owner.Tribe.GetName() : default
            };
            TelemetryManager.TrySetEvent("citizen_need_changed", props);
        }
    }
}
