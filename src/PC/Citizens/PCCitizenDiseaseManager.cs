/*
 * Tracks one citizen's sickness entirely through that citizen's health need: being sick means the
 * need has reached its first status threshold, and curing sets the need back to zero. SetSick and
 * DEBUG_SetSick raise the need, notify the owner and have the cluster's disease manager announce
 * the infection. TryToRecover rolls a recovery chance, taken from the cluster's disease strength,
 * at most once per chance interval, and Cure resets the recorded state and then tries to grant
 * immunity. Initialize must run first, since most members read Owner and HealthNeed. The stored
 * disease source is turned into localized text for notification logs.
 */
using Newtonsoft.Json;
using PC.Citizens.Needs;
using PC.Extensions;
using PC.Notifications;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Citizens
{
    public class PCCitizenDiseaseManager : VMSerializableScriptableObject
    {
        [Inject] private PCDefaults Defaults;
        [Inject] private INotificationManager NotificationManager;
        [Inject] private PCCitizenNeedsDataManager NeedsDataManager;
        [Inject] private PCClusterManager ClusterManager;

        [field: SerializeField, JsonProperty(PropertyName="O")] private PCCitizen Owner;
        [field: SerializeField, JsonProperty(PropertyName="H")] PCCitizenNeedInstance HealthNeed;
        [field: SerializeField, JsonProperty(PropertyName="I")] private bool DiseaseImmunity;
        /// <summary>
        /// Pairs a source kind with text whose meaning depends on that kind: an event name, a
        /// cluster name key, a token or debug text. A null value makes GetDiseaseSourceString
        /// return an empty string.
        /// </summary>
        [field: SerializeField, JsonProperty(PropertyName="S")] private VMTuple<EDiseaseSource, string> DiseaseSourceData;
        
        /// <summary>
        /// Index into the recovery-chance list where the last roll was considered; -1 means none
        /// yet. TryToRecover only rolls when the matched index differs from this, so each interval
        /// gets one roll until Cure resets it.
        /// </summary>
        [SerializeField, JsonProperty(PropertyName="C")] private int LastChanceInterval = -1;

        /// <summary>
        /// Set on destroy so that SetDiseaseImmunity can refuse to change state afterwards.
        /// </summary>
        [SerializeField,JsonProperty(PropertyName="D")] private bool WasDisposed;

        public string DiseaseSource => GetDiseaseSourceString();
        
        public void Initialize(PCCitizen owner)
        {
            Owner = owner;
            // Caches the health need, so the owner's need manager must already exist when this
            // runs.
            HealthNeed = Owner.NeedManager.GetHealthNeed();
        }
        
        public override void OnDestroy()
        {
            WasDisposed = true;
            base.OnDestroy();
        }
        
        /// <summary>
        /// Requires a cluster citizen manager because SetSick returns without doing anything when
        /// there is none.
        /// </summary>
        public bool CanGetSick => !IsSick() && !IsHospitalized() && !HasDiseaseImmunity && Owner.ClusterCitizenManager != null;
        
        public bool CanSpreadDisease => IsSick() && !IsHospitalized();
        
        public bool IsSick() => HealthNeed.IsFirstStatusThresholdReached;
        public void SetSick(VMTuple<EDiseaseSource, string> source = null)
        {
            // Without a cluster citizen manager nothing changes, not even the stored source.
            if (!Owner.ClusterCitizenManager)
            {
                return;
            }

            // The source may be null; the source text then comes out empty.
            DiseaseSourceData = source;
            SetHealthNeedValueToFirstStatusThreshold();
            
            Owner.NotifyCitizenStateChanged();
            
            if (Owner.ClusterCitizenManager.Cluster)
            {
                Owner.ClusterCitizenManager.Cluster.ClusterDiseaseManager.SendCitizenInfectedNotification();
            }
        }

        private void SetHealthNeedValueToFirstStatusThreshold()
        {
            HealthNeed.SetValue(HealthNeed.FirstStatusThresholdValue);
            // Every SetValue in this class is followed by RefreshStatus, and IsSick reads the
            // threshold flag rather than the raw value.
            HealthNeed.RefreshStatus();
        }

        public bool HasDiseaseImmunity => DiseaseImmunity;

        public void SetDiseaseImmunity()
        {
            // Immunity is granted only while the value is below the first threshold, that is,
            // while not sick; Cure sets the value to 0 before calling this.
            if (HealthNeed.Value < HealthNeed.FirstStatusThresholdValue)
            {
                if (WasDisposed)
                {
                    Debug.LogWarning(this + " SetDiseaseImmunity when manager was disposed.");
                    return;
                }
                
                DiseaseImmunity = true;    
            }
        }

        public void RemoveDiseaseImmunity()
        {
            DiseaseImmunity = false;
        }

        public bool IsHospitalized()
        {
            // Hospitalized means the current command's fulfillment is in the health category and
            // is not yet completed; a null owner gives false.
            return Owner != null && 
                   Owner.NeedManager.CurrentExecutionCommand != null && 
                   Owner.NeedManager.CurrentExecutionCommand.GetFulfillmentInstance.GetCategory() == PCDataActivitiesFulfillmentsTuple.ECategory.HealthCategory &&
                   !Owner.NeedManager.CurrentExecutionCommand.IsCompleted;
        }

        public bool IsCurrentlyCuringInHospital()
        {
            // In addition to being hospitalized, the fulfillment must lower at least one need
            // whose asset is a health need, and the owner must be an active user of the command's
            // usage slots.
            return IsHospitalized() &&
                   Owner.NeedManager.CurrentExecutionCommand.GetFulfillmentInstance.Data.NeedsChange
                       .Any(n => n.Item2 < 0 && NeedsDataManager.GetState().NeedsAssetsByID.TryGetValue(n.Item1, out PCCitizenNeedAsset needAsset) && needAsset.IsHealthNeed) &&
                   Owner.NeedManager.CurrentExecutionCommand.RelatedUsageSlots != null && 
                   Owner.NeedManager.CurrentExecutionCommand.RelatedUsageSlots.ContainsActiveUser(Owner);
        }
        
        public bool IsHealingOrIsolated()
        {
            // Matched by activity ID text, independent of the fulfillment category that
            // IsHospitalized checks.
            return Owner != null && 
                   Owner.NeedManager.CurrentExecutionCommand != null && 
                   Owner.NeedManager.CurrentExecutionCommand.ActivityInstance != null && 
                   (Owner.NeedManager.CurrentExecutionCommand.ActivityInstance.Asset.Data.ID == "HospitalActivity" || 
                    Owner.NeedManager.CurrentExecutionCommand.ActivityInstance.Asset.Data.ID == "IsolationActivity");
        }

        public bool AreSickCitizensAround()
        {
            // Roommates and coworkers are checked together; a citizen who appears in both lists is
            // simply checked twice.
            return Owner.GetRoommates()
                        .Concat(Owner.GetCoworkers())
                        .Any(citizen => citizen.CitizenDiseaseManager.IsSick());
        }
        
        public bool TryToRecover()
        {
            // Only sick citizens outside hospital roll for recovery here.
            if (!IsSick() || IsHospitalized())
            {
                return false;
            }
            
            if (!Owner.ClusterCitizenManager)
            {
                Debug.LogError("Citizen has no ClusterCitizenManager");
                return false;
            }
            
            PCCluster cluster = Owner.ClusterCitizenManager.Cluster;
            if (!cluster)
            {
                return false;
            }
            // A value below the last value counts as healing, for example last 60 and now 55.
            bool isHealing = HealthNeed.Value < HealthNeed.LastValue;
            List<Tuple<int, float>> recoveryChances = cluster.ClusterDiseaseManager.Strength?.RecoveryChance;

            if (recoveryChances == null)
            {
                return false;
            }
            
            // Example with chances [(20,0.1),(50,0.3),(80,0.6)] and value 60: healing picks the
            // first entry with 60 <= Item1, which is (80,0.6) at index 2; worsening picks the last
            // entry with 60 >= Item1, which is (50,0.3) at index 1.
            Tuple<int, float> chanceInInterval = isHealing
                ? recoveryChances.FirstOrDefault(chance => HealthNeed.Value <= chance.Item1)
                : recoveryChances.LastOrDefault(chance => HealthNeed.Value >= chance.Item1);

            int index = (chanceInInterval != null) ? recoveryChances.IndexOf(chanceInInterval) : -1;
            // Repeated calls within the same interval do not roll again; when no entry matches,
            // the index is -1.
            if (LastChanceInterval != index)
            {
                LastChanceInterval = index;
                // A missing entry gives a chance of 0, so no roll happens.
                float recoveryChance = chanceInInterval?.Item2 * this.Defaults.DiseaseRecoveryChanceMultiplicator() ?? 0;
                if (recoveryChance > 0)
                {
                    double randomValue = Math.Round(UnityEngine.Random.value, 2);
                    // The roll is rounded to two decimals and a tie counts as success: with a
                    // chance of 0.3, a roll of 0.30 cures.
                    if (randomValue < recoveryChance || Mathf.Approximately((float) randomValue, recoveryChance))
                    {
                        Cure();
                        
                        return true;
                    }    
                }
            }
            
            // The district log is attempted whenever the citizen is not healing, including after a
            // failed roll.
            if (!isHealing)
            {
                TrySendSicknessInDistrictNotification();
            }

            return false;
        }

        public void CureForDebug()
        {
            Cure();
        }
        
        public void Cure(bool onlyPositive = false, bool sendNotification = true)
        {
            // With onlyPositive, citizens whose value is zero or lower are left untouched.
            if (onlyPositive && HealthNeed.Value <= 0) return;
            
            DiseaseSourceData = new VMTuple<EDiseaseSource, string>(EDiseaseSource.None, "");
            // Resetting the interval lets a later sickness roll in its first interval again.
            LastChanceInterval = -1;
            HealthNeed.SetValue(0);
            HealthNeed.RefreshStatus();

            if (Owner.ClusterCitizenManager != null && Owner.ClusterCitizenManager.Cluster != null && sendNotification)
            {
                Owner.ClusterCitizenManager.Cluster.ClusterDiseaseManager.SendCitizensHealedNotification();
            }

            SetDiseaseImmunity();
        }
        
        private bool TrySendSicknessInDistrictNotification()
        {
            if (Owner == null || Owner.ClusterCitizenManager == null)
            {
                return false;
            }
            
            PCCluster cluster = Owner.ClusterCitizenManager.Cluster;
            // No log is sent when the cluster is already contaminated, or when the source text
            // equals this cluster's own name key.
            if (cluster.ClusterDiseaseManager.IsContaminated)
            {
                return false;
            }
            
            if (DiseaseSourceData != null && cluster.GetClusterNameKeyId() == DiseaseSourceData.Item2)
            {
                return false;
            }

            PCNotificationLog notification = NotificationManager
                .CreateNotificationObject<PCNotificationLog>(LocalizationStaticKeys.LOGS_Log_SicknessInDistrict, NeedsDataManager.StatusCategoriesAssetSet.HealthCategory.GetIcon, ENotificationType.SicknessInDistrict,
                    new Dictionary<string, string>()
                    {
                        { "District", cluster.GetClusterName() },
                        { "DiseaseSource", GetDiseaseSourceString() },
                    }
                )
                .AsAlarming()
                .SetSource(cluster);
            NotificationManager.SendLog(notification);
            return true;
        }

        private string GetDiseaseSourceString()
        {
            if (DiseaseSourceData == null)
            {
                return "";
            }
            
            switch (DiseaseSourceData.Item1)
            {
                case EDiseaseSource.Event:
                    // For Event and Token sources, the stored text is passed into the localized
                    // template as is.
                    return LocalizationStaticKeys.LOGS_Log_DiseaseSource_Event.GetTranslationFromId(new Dictionary<string, string>()
                    {
                        ["Event"] = DiseaseSourceData.Item2
                    });
                case EDiseaseSource.DiseaseSpread:
                case EDiseaseSource.FromCluster:
                {
                    // Cluster sources store a name key; the matching cluster is looked up among
                    // all clusters, and if none is found the result is empty.
                    PCCluster cluster = ClusterManager.GetClusters().FirstOrDefault(c => c.GetClusterNameKeyId() == DiseaseSourceData.Item2);
                    if (!cluster)
                    {
                        return "";
                    }
                    return (DiseaseSourceData.Item1 == EDiseaseSource.FromCluster 
                            ? LocalizationStaticKeys.LOGS_Log_DiseaseSource_FromCluster 
                            : LocalizationStaticKeys.LOGS_Log_DiseaseSource_DiseaseSpreadInDistrict)
                    .GetTranslationFromId(new Dictionary<string, string>()
                    {
                        ["Cluster"] = cluster.GetClusterName()
                    });
                }
                case EDiseaseSource.Token:
                    return LocalizationStaticKeys.LOGS_Log_DiseaseSource_FromToken.GetTranslationFromId(new Dictionary<string, string>()
                    {
                        ["Token"] = DiseaseSourceData.Item2
                    });
                case EDiseaseSource.Debug:
                    return DiseaseSourceData.Item2;
                default:
                    return "";
            }
        }
        
        public void DEBUG_SetSick(int diseaseThreshold)
        {
            DiseaseSourceData = new VMTuple<EDiseaseSource, string>(EDiseaseSource.Debug, "Console Command");
            // The value comes from the status threshold at the given index, and the source is
            // marked as Debug.
            HealthNeed.SetValue(HealthNeed.GetStatusThresholdValueByIndex(diseaseThreshold));
            HealthNeed.RefreshStatus();
            
            Owner.NotifyCitizenStateChanged();
            
            if (Owner.ClusterCitizenManager.Cluster)
            {
                Owner.ClusterCitizenManager.Cluster.ClusterDiseaseManager.SendCitizenInfectedNotification();
            }
        }
    }
}
