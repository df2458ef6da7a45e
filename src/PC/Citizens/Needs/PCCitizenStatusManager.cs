/*
 * Tracks which statuses one citizen has, keeps each status's optional tick timeout, and applies
 * the side effects a status carries, such as death, disease spread and blocked activities. Every
 * active status lives in the timeout dictionary. A visible subset, with a per-category index of
 * it, holds the statuses the tier rule does not hide: any Basic-tier status hides all High-tier
 * ones until the last Basic one goes. ActivateStatus and RemoveStatus keep these collections, the
 * shared per-status citizen counter, events, logs and telemetry in step, and a timer that fires
 * routes back into RemoveStatus. Initialize must run before use, and Dispose tears down the timers
 * and subscriptions.
 */
using JetBrains.Annotations;
using Newtonsoft.Json;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using Sirenix.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using IXRANEX;
using Zenject;
using PC.Notifications;
using PC.Extensions;

namespace PC.Citizens.Needs
{
    public class PCCitizenStatusManager : VMSerializableScriptableObject, IDisposable
    {
        [Flags]
        public enum StatusEffect
        {
            None = 0,
            Death = 1,
            Disease = 2,
            Unrest = 3,
            InconstantUnrest = 4,
            BlockActivity = 5
        }

        #region constants
        public const string HomelessStatusID = "Homeless";
        public const string DeathStatusID = "Death";
        public const string UnhappyWithLeisureStatusID = "UnhappyWithLeisure";
        public const string InjuredStatusID = "Injured";

        /// <summary>
        /// Masks passed to InvokeStatusEffects and InvokeDeactivateStatusEffects; an effect listed
        /// in a status's data runs only when all of its bits are set in the mask.
        /// </summary>
        private const StatusEffect EffectsTriggeredOnActivation = StatusEffect.Death |
                                                                  StatusEffect.Disease |
                                                                  StatusEffect.InconstantUnrest;

        private const StatusEffect EffectsTriggeredOnDeactivation = StatusEffect.Death |
                                                                    StatusEffect.Disease |
                                                                    StatusEffect.InconstantUnrest;

        #endregion

        /// <summary>
        /// Injected services stay null until the container injects them, so the methods that reach
        /// them need injection to have happened first.
        /// </summary>
        [Inject] private PCCitizenManager CitizenManager = null;
        [Inject] private PCCitizenNeedsDataManager NeedsDataManager = null;
        [Inject] private INotificationManager NotificationManager = null;
        [Inject] private PCTelemetryManager TelemetryManager = null;
        [Inject] private PCTimeManager TimeManager = null;
        [Inject] private PCDefaults Defaults = null;

        /// <summary>
        /// Visible statuses only: those in the timeout dictionary that the tier rule does not hide.
        /// HasActiveStatus and the effect queries all read this set.
        /// </summary>
        public IReadOnlyCollection<PCCitizenStatusInstance> ActiveStatusesFilteredByTiersAvailability => _ActiveStatusesFilteredByTiersAvailability;

        /// <summary>
        /// Visible statuses grouped by category asset. Entries are created on demand, and a
        /// category's set stays in place, possibly empty, after its statuses go.
        /// </summary>
        public IReadOnlyDictionary<PCCitizenStatusCategoryAsset, HashSet<PCCitizenStatusInstance>> StatusCategoryAssetToActiveStatusesFilteredByTiersAvailability => _StatusCategoryAssetToActiveStatusesFilteredByTiersAvailability;

        /// <summary>
        /// Every active status, hidden or visible, mapped to its timeout event, or to null when it
        /// has no timeout.
        /// </summary>
        public IReadOnlyDictionary<PCCitizenStatusInstance, PCTimeTickBasedEvent> ActiveStatusesTimeouts => _ActiveStatusesTimeouts;

        /// <summary>
        /// Looked up through the needs data manager on each access, so it always follows that
        /// manager's current state.
        /// </summary>
        private IReadOnlyDictionary<string, PCCitizenStatusInstance> StatusesDataByID => NeedsDataManager.GetState().StatusesDataByID;

        /// <summary>
        /// Write-only; DisplayCitizenLogWarning reads the backing field to decide whether to post
        /// death logs.
        /// </summary>
        public bool IsLogging
        {
            set => _IsLogging = value;
        }

        #region Serializable json properties

        [field: SerializeField, JsonProperty(PropertyName = "ESA")] public event Action<PCCitizenStatusManager, PCCitizenStatusInstance> EventStatusAdded;
        [field: SerializeField, JsonProperty(PropertyName = "ESR")] public event Action<PCCitizenStatusManager, PCCitizenStatusInstance> EventStatusRemoved;

        /// <summary>
        /// The JSON property names are the keys written to and read from saved data, so renaming
        /// one stops older saved data from loading into that field.
        /// </summary>
        [SerializeField, JsonProperty(PropertyName = "C")] private PCCitizen Citizen;
        [SerializeField, JsonProperty(PropertyName = "L")] private bool _IsLogging = true;
        [JsonProperty(PropertyName = "D")] public PCCitizenStatusInstance DeathCauseStatusInstance;
        [JsonProperty(PropertyName = "M")] public bool WasMurdered = false;

        /// <summary>
        /// Serialized alongside the timeout dictionary, so the visible set and the category index
        /// load back as they were saved rather than being rebuilt from the tier rule.
        /// </summary>
        [SerializeField, JsonProperty(PropertyName = "T")] private HashSet<PCCitizenStatusInstance> _ActiveStatusesFilteredByTiersAvailability = new HashSet<PCCitizenStatusInstance>();
        /// <summary>
        /// Statuses waiting for ActivateScavengerStatuses; because this is a set, queuing the same
        /// status twice activates it once.
        /// </summary>
        [SerializeField, JsonProperty(PropertyName = "S")] private HashSet<PCCitizenStatusInstance> _ScavengerQueuedStatuses = new HashSet<PCCitizenStatusInstance>();
        [SerializeField, JsonProperty(PropertyName = "CT")] private Dictionary<PCCitizenStatusCategoryAsset, HashSet<PCCitizenStatusInstance>> _StatusCategoryAssetToActiveStatusesFilteredByTiersAvailability =
            new Dictionary<PCCitizenStatusCategoryAsset, HashSet<PCCitizenStatusInstance>>();

        [SerializeField, OdinSerialize, JsonProperty(PropertyName = "ST")] 
        private DictionaryWithNullValueAllowed<PCCitizenStatusInstance, PCTimeTickBasedEvent> _ActiveStatusesTimeouts =
            new DictionaryWithNullValueAllowed<PCCitizenStatusInstance, PCTimeTickBasedEvent>();
        #endregion

        /// <summary>
        /// Must run before any status change, since almost every method reads Citizen; it also
        /// hooks residence changes so the homeless status stays in step.
        /// </summary>
        public void Initialize(PCCitizen citizen)
        {
            Citizen = citizen;
            Citizen.EventResidenceChanged += OnCitizenResidenceChanged;
        }

        /// <summary>
        /// Undoes Initialize and the per-status bookkeeping: each timer stops calling back and each
        /// status's citizen counter drops by one. Unity then destroys the object at once, so no
        /// reference to it should be used afterwards.
        /// </summary>
        public void Dispose()
        {
            if (Citizen != null)
            {
                Citizen.EventResidenceChanged -= OnCitizenResidenceChanged;
            }

            EventStatusAdded = null;
            EventStatusRemoved = null;

            foreach (var kv in ActiveStatusesTimeouts)
            {
                if (kv.Value != null)
                {
                    kv.Value.Unregister(OnStatusTimeoutReached);
                }

                // Mirrors the increment in ActivateStatus so the shared counter no longer includes
                // this citizen.
                kv.Key.CitizensWithStatus--;
            }

            DestroyImmediate(this);
        }

        /// <summary>
        /// Resolves an ID to a status that applies per citizen; tribe-wide statuses and unknown IDs
        /// both return false with a null out value.
        /// </summary>
        private bool TryGetCitizenWideStatus(string statusId, out PCCitizenStatusInstance statusInstance)
        {
            if (StatusesDataByID.TryGetValue(statusId, out statusInstance) && !statusInstance.IsTribeWide)
            {
                return true;
            }

            statusInstance = null;
            return false;
        }

        /// <param name="duration">
        /// A negative duration means the status has no timeout.
        /// </param>
        public void ActivateStatus(string statusId, int duration = -1, bool showLogWarning = true)
        {
            if (TryGetCitizenWideStatus(statusId, out var statusInstance))
            {
                ActivateStatus(statusInstance, duration, showLogWarning);
            }
            else
            {
                Debug.LogError("There is no citizen wide status with ID: " + statusId);
            }
        }
        
        /// <summary>
        /// Adds or refreshes a status. If the status is already held, the request goes on only when
        /// the existing entry is timed and its remaining ticks do not exceed the new duration. With
        /// 10 ticks left, a duration of 20 replaces the timer, a duration of 5 keeps the old one,
        /// and an untimed existing entry is never replaced. A new status raises the shared counter
        /// once and then becomes visible or stays hidden by the tier rule.
        /// </summary>
        private void ActivateStatus(PCCitizenStatusInstance status, int duration = -1, bool showLogWarning = true)
        {
            // Captured before any change so that, for a health status, telemetry counts the
            // citizen as newly sick only if no health status was present beforehand.
            var hadHealthStatus = Citizen.HasStatusCategory(NeedsDataManager.StatusCategoriesAssetSet.HealthCategory);
            
            if (_ActiveStatusesTimeouts.TryGetValue(status, out var oldTimeTickBasedEvent))
            {
                if (oldTimeTickBasedEvent == null || oldTimeTickBasedEvent.TimeLeft > duration)
                {
                    return;
                }

                // The old timer is detached before it is overwritten so its later expiry cannot
                // remove the refreshed status.
                oldTimeTickBasedEvent.Unregister(OnStatusTimeoutReached);
            }
            else
            {
                status.CitizensWithStatus++;
            }

            // Written before the tier check, so IsStatusTierAvailable and any later lookup already
            // see the status in the dictionary.
            _ActiveStatusesTimeouts[status] = duration >= 0 ? PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(duration, OnStatusTimeoutReached) : null;

            // When this is false, the status stays only in the timeout dictionary and is hidden.
            // No event, effect, notification or telemetry fires now.
            // AddAllHighStatusesAfterRemovingStatus later shows it again and runs its effects,
            // but fires none of the others.
            if (IsStatusTierAvailable(status))
            {
                if (ActiveStatusesFilteredByTiersAvailability.Contains(status))
                {
                    Debug.LogError(status + " existing now in citizen " + Citizen.ID);
                }
                
                // Runs before the add so that an incoming Basic status hides the High ones without
                // touching itself; for other tiers it does nothing.
                RemoveAllHighStatusesAfterAddingNewStatus(status);

                _ActiveStatusesFilteredByTiersAvailability.Add(status);

                // Init categorized dictionary
                if (_StatusCategoryAssetToActiveStatusesFilteredByTiersAvailability.TryGetValue(status.CategoryAsset, out var set))
                {
                    set.Add(status);
                }
                else
                {
                    _StatusCategoryAssetToActiveStatusesFilteredByTiersAvailability.Add(status.CategoryAsset, new HashSet<PCCitizenStatusInstance> { status });
                }

                NeedsDataManager.GetState().RequestSendCrisisNotification(status.GetId());
                
                if (showLogWarning)
                    DisplayCitizenLogWarning(status);

                // Listeners are told before the effects run, so a Death effect that kills the
                // citizen comes after subscribers have seen the status.
                EventStatusAdded?.Invoke(this, status);
                InvokeStatusEffects(status, EffectsTriggeredOnActivation);
                
                CallCitizenStatusChangedEventInTelemetry(status, 1);

                // Every visible health add refreshes the manager-wide sick notice, while the
                // sick-count telemetry fires only for the first health status.
                if(status.CategoryAsset == NeedsDataManager.StatusCategoriesAssetSet.HealthCategory) 
                {
                    if(!hadHealthStatus) 
                    {
                        CallCitizenSickCountChangedEventInTelemetry(false);
                    }

                    CitizenManager.NotifySickCitizensChanged();
                }
            }
        }

        /// <summary>
        /// Finds the status that owns the fired timer by a linear search over the timeouts. If none
        /// matches, FirstOrDefault yields the default pair and nothing happens. RemoveStatus is
        /// told not to unregister, which leaves the fired event's registration as it is.
        /// </summary>
        private void OnStatusTimeoutReached(PCTimeTickBasedEvent timeTickBasedEvent)
        {
            var pair = _ActiveStatusesTimeouts.FirstOrDefault(s => s.Value == timeTickBasedEvent);
            if (!pair.Equals(default(KeyValuePair<PCCitizenStatusInstance, PCTimeTickBasedEvent>)))
            {
                RemoveStatus(pair.Key, false);
            }
        }
        
        /// <summary>
        /// Returns empty for a living citizen. For a dead one, the recorded cause wins, then
        /// murder, then the generic Death status. The flag picks a category ID instead of a
        /// localized name, and murder maps to the fixed ID "Crime" or to the murder text.
        /// </summary>
        public string GetDeathSource(bool useStatusCategoryId = false)
        {
            if (Citizen.IsAlive())
            {
                return string.Empty;
            }

            if (useStatusCategoryId)
            {
                if (DeathCauseStatusInstance)
                {
                    return DeathCauseStatusInstance.CategoryAsset.Data.ID;
                }
                return WasMurdered ? "Crime" : StatusesDataByID[DeathStatusID].CategoryAsset.Data.ID;
            }
            
            if (DeathCauseStatusInstance)
            {
                return DeathCauseStatusInstance.LocalizedName;
            }
            
            return WasMurdered ? LocalizationStaticKeys.CITIZEN_Murder.GetTranslationFromId() : StatusesDataByID[DeathStatusID].LocalizedName;
        }

        /// <summary>
        /// Posts or stacks a death log only when the status has log warning text and logging is on.
        /// Logs are grouped by death-cause category. If a log already exists for that category, the
        /// death is stacked with a count of its stacked entities plus one, so a log holding 2 shows
        /// 3; otherwise a new critical log is sent with a count of 1.
        /// </summary>
        private void DisplayCitizenLogWarning(PCCitizenStatusInstance status)
        {
            if (!status.Data.LogWarningCitizen.IsNullOrEmpty() && _IsLogging)
            {
                var citizenDeathSource = GetDeathSource();
                var deathCauseStatusCategory = DeathCauseStatusInstance
                                                   ? DeathCauseStatusInstance.CategoryAsset
                                                   : StatusesDataByID[DeathStatusID].CategoryAsset;
                var key = LocalizationStaticKeys.LOGS_Log_Death;
                // The cause-specific key is the base key plus "_" and the cause ID. It is used
                // only when that key has a translation; otherwise the general death text is kept.
                if (DeathCauseStatusInstance)
                {
                    var causeKey = key + "_" + DeathCauseStatusInstance.GetId();
                    if (causeKey.GetTranslationFromId().IsNullOrEmpty() == false)
                    {
                        key = causeKey;
                    }
                }
                // Each stacked entry points to where the citizen is or is heading, so every
                // stacked death keeps its own location.
                var eventSource = Citizen.GetCurrentlyOccupiedOrDestinationStructureInstance(false, true);
                var log = NotificationManager
                    .TryGetStackedLogByStatusCategory(ENotificationType.CitizenDeath, deathCauseStatusCategory);

                if (log)
                {
                    log.Stack(out var stackedEntity, key, new Dictionary<string, string>
                        { { "DeathInfo", citizenDeathSource }, { "DeathCount", $"{log.StackedEntitiesCount + 1}" } })
                        .SetSource(eventSource, stackedEntity, true);
                }
                else
                {
                    log = NotificationManager.CreateNotificationObject<PCNotificationLog>(key,
                                   NeedsDataManager.StatusCategoriesAssetSet.MortalityCategory.GetIcon,
                                   ENotificationType.CitizenDeath,
                                   new Dictionary<string, string>
                                       { { "DeathInfo", citizenDeathSource }, { "DeathCount", 1.ToString() } })
                               .AsCritical()
                               .SetSource(deathCauseStatusCategory, null, false)
                               .Stack(out var stackableEntity)
                               .SetSource(eventSource, stackableEntity, true);

                    NotificationManager.SendLog(log);
                }
            }
        }

        /// <summary>
        /// Returns the value of the first matching effect entry in the status data, or 0 when the
        /// status lacks that effect or the effect asked for is None.
        /// </summary>
        private float GetStatusEffectValue(PCCitizenStatusInstance status, StatusEffect effectId)
        {
            if (effectId == StatusEffect.None)
            {
                return 0;
            }
            
            var effect = Array.Find(status.Data.Effects,item => EnumHelpers<StatusEffect>.Convert(item.Item1) == effectId);
            return effect?.Item2 ?? 0;
        }
        
        /// <summary>
        /// Searches visible statuses only, so hidden High-tier statuses are not returned.
        /// </summary>
        public List<PCCitizenStatusInstance> GetCitizenStatusInstancesThatContainEffectById(StatusEffect effectId)
        {
            var retList = new List<PCCitizenStatusInstance>();
            if (effectId == StatusEffect.None)
            {
                return retList;
            }
            
            ActiveStatusesFilteredByTiersAvailability.ForEach(status =>
            {
                if (DoesStatusContainEffect(status, effectId))
                {
                    retList.Add(status);
                }
            });
            return retList;
        }

        private bool DoesStatusContainEffect(PCCitizenStatusInstance status, StatusEffect effectId)
        {
            if (effectId == StatusEffect.None)
            {
                return false;
            }
            
            var effect = Array.Find(status.Data.Effects, item => EnumHelpers<StatusEffect>.Convert(item.Item1) == effectId);
            return effect != null;
        }

        /// <summary>
        /// Sums the Disease effect values over visible statuses and falls back to 1 when the sum is
        /// 0. For example, values 0.5 and 1.5 give 2, and no disease effects give 1, which leaves
        /// the chance unchanged.
        /// </summary>
        public float GetDiseaseSpreadingChanceMultiplier()
        {
            float statusDiseaseSpreadingChanceMultiplier = ActiveStatusesFilteredByTiersAvailability.Sum(status => GetStatusEffectValue(status, StatusEffect.Disease));

            return statusDiseaseSpreadingChanceMultiplier == 0
                       ? 1f
                       : statusDiseaseSpreadingChanceMultiplier;
        }

        /// <summary>
        /// Runs, in the order the data lists them, each effect entry of the status whose bits are
        /// all in the mask. Death kills the citizen, Disease raises the cluster's spread chance by
        /// the entry value, Unrest asks the tribe to recalculate, and BlockActivity blocks the
        /// activities listed in a bracket of the defaults.
        /// </summary>
        private void InvokeStatusEffects(PCCitizenStatusInstance status, StatusEffect effectsToInvoke)
        {
            if (effectsToInvoke == StatusEffect.None) return;
            foreach (var effect in status.Data.Effects)
            {
                var effectId = EnumHelpers<StatusEffect>.Convert(effect.Item1);
                if ((effectsToInvoke & effectId) == effectId)
                {
                    switch (effectId)
                    {
                        case StatusEffect.Death:
                            ActivateDeathEffect();
                            break;
                        case StatusEffect.Disease:
                            ActivateDiseaseSpreadingChanceEffect(effect.Item2);
                            break;
                        case StatusEffect.Unrest:
                            Citizen.Tribe.TribeUnrest.RequestUnrestRecalculation();
                            break;
                        case StatusEffect.BlockActivity:
                            // The effect value is cast to int to pick a bracket, so 2.0 and 2.7
                            // both select bracket 2; the index must lie inside the defaults array.
                            BlockActivityEffect(Defaults.BlockActivityStatusEffectBrackets[(int)effect.Item2]);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Skipped when the citizen has no cluster manager; the deactivate counterpart below
        /// subtracts the same value under the same condition.
        /// </summary>
        public void ActivateDiseaseSpreadingChanceEffect(float effectValue)
        {
            if (Citizen.ClusterCitizenManager)
            {
                Citizen.ClusterCitizenManager.Cluster.ClusterDiseaseManager.IncreaseDiseaseSpreadingChance(effectValue);
            }
        }

        public void DeactivateDiseaseSpreadingChanceEffect(float effectValue)
        {
            if (Citizen.ClusterCitizenManager)
            {
                Citizen.ClusterCitizenManager.Cluster.ClusterDiseaseManager.DecreaseDiseaseSpreadingChance(effectValue);
            }
        }

        /// <summary>
        /// Blocks every listed activity on the need manager, or nothing if the citizen has no need
        /// manager.
        /// </summary>
        public void BlockActivityEffect(string[] activityIds)
        {
            var needManager = Citizen.NeedManager;
            if (needManager)
            {
                activityIds.ForEach(id => needManager.BlockActivity(id));
            }
        }

        public void UnblockActivityEffect(string[] activityIds)
        {
            var needManager = Citizen.NeedManager;
            if (needManager)
            {
                activityIds.ForEach(id => needManager.UnblockActivity(id));
            }
        }

        /// <summary>
        /// The flag tells Kill that the death comes from a status effect.
        /// </summary>
        private void ActivateDeathEffect()
        {
            Citizen.Kill(isStatusManagerEffectDeath: true);
        }

        /// <summary>
        /// The ID must exist in the status data, since the lookup uses the dictionary indexer.
        /// </summary>
        public void RemoveStatus(string statusID, bool unregisterTimeout = true)
        {
            RemoveStatus(StatusesDataByID[statusID], unregisterTimeout);
        }

        /// <summary>
        /// Does nothing when the status is not held. Otherwise it lowers the counter, removes the
        /// status from the visible set and the category index, may show High statuses again, and
        /// then drops the timeout. The removal event and the effect reversal happen only if the
        /// status was visible, because hiding already reversed a High status's effects. Telemetry
        /// fires in both cases.
        /// </summary>
        public void RemoveStatus(PCCitizenStatusInstance status, bool unregisterTimeout = true)
        {
            if (_ActiveStatusesTimeouts.TryGetValue(status, out var timeoutEvent))
            {
                if (timeoutEvent != null & unregisterTimeout)
                {
                    timeoutEvent.Unregister(OnStatusTimeoutReached);
                }

                status.CitizensWithStatus--;

                var wasVisible = _ActiveStatusesFilteredByTiersAvailability.Remove(status);
                if (_StatusCategoryAssetToActiveStatusesFilteredByTiersAvailability.TryGetValue(status.CategoryAsset, out var set))
                {
                    set.Remove(status);
                }

                // Runs after the removed status has left the visible set, so the check for
                // remaining Basic statuses does not count it.
                AddAllHighStatusesAfterRemovingStatus(status);
                _ActiveStatusesTimeouts.Remove(status);

                if (wasVisible)
                    EventStatusRemoved?.Invoke(this, status);
                
                CallCitizenStatusChangedEventInTelemetry(status, -1);
                if (wasVisible)
                    InvokeDeactivateStatusEffects(status, EffectsTriggeredOnDeactivation);
                
                if(status.CategoryAsset == NeedsDataManager.StatusCategoriesAssetSet.HealthCategory) 
                {
                    // Sick-count telemetry skips itself while the disease manager still reports
                    // the citizen as sick.
                    CallCitizenSickCountChangedEventInTelemetry(true);
                    CitizenManager.NotifySickCitizensChanged();
                }
            }
        }

        /// <summary>
        /// Reverses effects with the same mask test that InvokeStatusEffects uses to apply them;
        /// there is no Death case, so a death is never undone.
        /// </summary>
        private void InvokeDeactivateStatusEffects(PCCitizenStatusInstance status, StatusEffect effectsToInvoke)
        {
            if (effectsToInvoke == StatusEffect.None)
            {
                return;
            }
            
            foreach (var effect in status.Data.Effects)
            {
                var effectId = EnumHelpers<StatusEffect>.Convert(effect.Item1);
                if ((effectsToInvoke & effectId) == effectId)
                {
                    switch (effectId)
                    {
                        case StatusEffect.Disease:
                            DeactivateDiseaseSpreadingChanceEffect(effect.Item2);
                            break;
                        case StatusEffect.Unrest:
                            Citizen.Tribe.TribeUnrest.RequestUnrestRecalculation();
                            break;
                        case StatusEffect.BlockActivity:
                            UnblockActivityEffect(Defaults.BlockActivityStatusEffectBrackets[(int)effect.Item2]);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Non-High statuses are always available. A High status is available only when no Basic
        /// status is in the timeout dictionary; for example, with Basic A and High B held, B stays
        /// hidden until A goes.
        /// </summary>
        private bool IsStatusTierAvailable(PCCitizenStatusInstance status)
        {
            if (!status.Data.Tier.Equals(PCDataCitizenStatusesTuple.ETier.High)) return true;
            return ActiveStatusesTimeouts.Keys.All(s => !s.Data.Tier.Equals(PCDataCitizenStatusesTuple.ETier.Basic));
        }

        /// <summary>
        /// When a Basic status arrives, every visible High status has its effects reversed and is
        /// hidden. Each one keeps its entry and timer in the timeout dictionary, so it still
        /// expires on schedule. No removal event fires for the hidden statuses.
        /// </summary>
        private void RemoveAllHighStatusesAfterAddingNewStatus(PCCitizenStatusInstance addedStatus)
        {
            if (!addedStatus.Data.Tier.Equals(PCDataCitizenStatusesTuple.ETier.Basic)) return;
            // ToList takes a snapshot of the High statuses before the line below removes them from
            // the set.
            foreach (var high in _ActiveStatusesFilteredByTiersAvailability.Where(s => s.Data.Tier.Equals(PCDataCitizenStatusesTuple.ETier.High)).ToList())
            {
                InvokeDeactivateStatusEffects(high, EffectsTriggeredOnDeactivation);
            }
            _ActiveStatusesFilteredByTiersAvailability.RemoveWhere(s => s.Data.Tier.Equals(PCDataCitizenStatusesTuple.ETier.High));
            _StatusCategoryAssetToActiveStatusesFilteredByTiersAvailability.Values.ForEach(v =>
            {
                v.RemoveWhere(s => s.Data.Tier.Equals(PCDataCitizenStatusesTuple.ETier.High));
            });
        }

        public bool HasActiveStatus(PCCitizenStatusInstance statusInstance)
        {
            return ActiveStatusesFilteredByTiersAvailability.Contains(statusInstance);
        }

        public bool HasActiveStatus(string statusId)
        {
            return HasActiveStatus(statusId, out _);
        }

        public bool HasActiveStatus(string statusId, [CanBeNull] out PCCitizenStatusInstance statusInstance)
        {
            statusInstance = NeedsDataManager.GetStatusInstanceByID(statusId);
            return statusInstance != null
                   && ActiveStatusesFilteredByTiersAvailability.Contains(statusInstance);
        }

        public bool HasActiveStatus(PCDataCitizenStatusesTuple statusTuple)
        {
            return HasActiveStatus(statusTuple, out _);
        }

        public bool HasActiveStatus(PCDataCitizenStatusesTuple statusTuple, [CanBeNull] out PCCitizenStatusInstance statusInstance)
        {
            statusInstance = ActiveStatusesFilteredByTiersAvailability.FirstOrDefault(status => status != null && status.Data == statusTuple);
            return statusInstance != null;
        }

        public bool HasActiveStatusCategory(PCCitizenStatusCategoryAsset category)
        {
            return ActiveStatusesFilteredByTiersAvailability.Any(status => status != null && status.CategoryAsset.Data.ID == category.Data.ID);
        }

        /// <summary>
        /// Reverses the hiding step: once the last visible Basic status is gone, every High status
        /// still in the timeout dictionary is shown again.
        /// </summary>
        private void AddAllHighStatusesAfterRemovingStatus(PCCitizenStatusInstance removedStatus)
        {
            if (!removedStatus.Data.Tier.Equals(PCDataCitizenStatusesTuple.ETier.Basic)) return;
            
            if (ActiveStatusesFilteredByTiersAvailability.Any(s => s.Data.Tier.Equals(PCDataCitizenStatusesTuple.ETier.Basic))) return;
            
            var highStatuses = ActiveStatusesTimeouts.Keys.Where(s => s.Data.Tier.Equals(PCDataCitizenStatusesTuple.ETier.High)).ToList();
            // Taken before the add so that only statuses that were hidden get their effects run
            // again, and visible ones are not applied twice.
            var newlyShown = highStatuses.Where(s => !_ActiveStatusesFilteredByTiersAvailability.Contains(s)).ToList();
            _ActiveStatusesFilteredByTiersAvailability.AddRange(highStatuses);

            foreach (var status in highStatuses)
            {
                if (_StatusCategoryAssetToActiveStatusesFilteredByTiersAvailability.TryGetValue(status.CategoryAsset, out var set))
                {
                    set.Add(status);
                }
                else
                {
                    _StatusCategoryAssetToActiveStatusesFilteredByTiersAvailability
                        .Add(status.CategoryAsset, new HashSet<PCCitizenStatusInstance> { status });
                }
            }

            foreach (var shown in newlyShown)
            {
                InvokeStatusEffects(shown, EffectsTriggeredOnActivation);
            }
        }

        #region Status Scavengers Methods

        public void EnqueueScavengerStatus(string statusId)
        {
            if (TryGetCitizenWideStatus(statusId, out var statusInstance))
            {
                EnqueueScavengerStatus(statusInstance);
            }
            else
            {
                Debug.LogError("There is no citizen wide status with ID: " + statusId);
            }
        }

        public void EnqueueScavengerStatus(PCCitizenStatusInstance statusInstance)
        {
            _ScavengerQueuedStatuses.Add(statusInstance);
        }

        /// <summary>
        /// Activates each queued status with the default arguments, meaning no timeout and the log
        /// warning allowed, then empties the queue.
        /// </summary>
        public void ActivateScavengerStatuses()
        {
            if (_ScavengerQueuedStatuses.Count == 0) return;

            foreach (var queuedStatus in _ScavengerQueuedStatuses)
            {
                ActivateStatus(queuedStatus);
            }
            
            _ScavengerQueuedStatuses.Clear();
        }

        #endregion

        /// <summary>
        /// With true, the status is activated without a timeout unless it is already visible. With
        /// false, it is removed, which does nothing when it is not held.
        /// </summary>
        public void RefreshUnhappyWithLeisureStatus(bool activationState)
        {
            if (activationState)
            {
                if (!HasActiveStatus(UnhappyWithLeisureStatusID))
                {
                    ActivateStatus(UnhappyWithLeisureStatusID);
                }
            }
            else
            {
                RemoveStatus(UnhappyWithLeisureStatusID);
            }
        }
        
        /// <summary>
        /// Builds text such as "Citizen [7] | Statuses: A | B" from the visible statuses' data IDs,
        /// with separators only between entries.
        /// </summary>
        public string GetStatusesDebugString()
        {
            string log = "Citizen [" + Citizen.ID + "] | Statuses: ";

            bool first = true;
            foreach (var status in Citizen.StatusManager.ActiveStatusesFilteredByTiersAvailability)
            {
                if (!first)
                {
                    log += " | ";
                }
                else
                {
                    first = false;
                }

                log += status.Data.ID;
            }

            return log;
        }

        /// <summary>
        /// Any residence change re-evaluates homelessness. No residence, or one without shelter,
        /// activates the status with no timeout, which a repeated call does not replace.
        /// </summary>
        private void OnCitizenResidenceChanged()
        {
            // Only a residence that provides shelter counts as not homeless.
            if (Citizen.Residence && Citizen.Residence.IsProvidingShelter)
            {
                RemoveStatus(HomelessStatusID);
            }
            else
            {
                ActivateStatus(HomelessStatusID);
            }
        }

        /// <summary>
        /// Sends a status change event with +1 for an add and -1 for a removal, along with the
        /// citizen total from the citizen manager. It is skipped until the telemetry host is
        /// initialized, and a citizen with no cluster is reported under a fixed placeholder name.
        /// </summary>
        public void CallCitizenStatusChangedEventInTelemetry(PCCitizenStatusInstance status, int changeValue)
        {
            if (!TelemetryManager.HostIsInitialized) return;

            var payload = new
            {
                daytime = TelemetryManager.Telemetry_Daytime,
                statusName = status.GetId(),
                changeValue,
                citizensWithStatusCount = CitizenManager.GetTotalCitizensWithActiveStatus(status),
                clusterName = Citizen.ClusterCitizenManager
                    ? Citizen.ClusterCitizenManager.Cluster.GetClusterNameKeyId()
                    : "No cluster assigned"
            };
            
            TelemetryManager.TrySetEvent("citizen_status_changed", payload);
        }
        
        /// <summary>
        /// A cure is reported only once the citizen is no longer sick, so removing one of several
        /// health statuses sends nothing. A new sickness is reported with +1 along with the current
        /// total of citizens holding a health status.
        /// </summary>
        public void CallCitizenSickCountChangedEventInTelemetry(bool cure = false)
        {
            if(!TelemetryManager.HostIsInitialized) return;
            if(cure && Citizen.CitizenDiseaseManager.IsSick()) return;
            
            var payload = new
            {
                daytime = TelemetryManager.Telemetry_Daytime,
                clusterName = Citizen.ClusterCitizenManager
                    ? Citizen.ClusterCitizenManager.Cluster.GetClusterNameKeyId()
                    : "No cluster assigned",
                tribe = Citizen.Tribe.GetId(),
                change = cure ? -1 : 1,
                totalSickCount = CitizenManager.GetTotalCitizensCountWithActiveStatusCategory(NeedsDataManager.StatusCategoriesAssetSet.HealthCategory),
                tick = TimeManager.CurrentTick,
            };

            TelemetryManager.TrySetEvent("citizen_sickcount_changed", payload);
        }
    }
}
