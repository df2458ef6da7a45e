/*
 * Keeps the saved state of the districts (clusters): the cluster list, the dividers, pools of free
 * names and name keys, and a rolling list of crime incidents. AddCluster and RemoveCluster change
 * the list, send telemetry, raise events and set the condition manager's RemoveAllHash flag. The
 * Invoke and Notify methods let other code raise this object's events. Initialize registers with
 * the time manager so that OnTick sends a murder log and then a stolen-resource log per cluster,
 * resetting each cluster's counters. OnDestroy unregisters, drops all handlers and releases the
 * collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree;
using PC;
using PC.Extensions;
using PC.Notifications;
using PC.TerrainGrid;
using Sirenix.OdinInspector;
using UnityEngine;
using Zenject;
using PC.Citizens.Needs;
using IXRANEX;

namespace PC
{
    public class PCClusterManagerState : VMSerializableScriptableObject, ITimeClient
    {
        //──Serialized Properties───────────────────────────────────────────────────────────────────────────────────────╴

        [field: SerializeField] public string DefaultDistrictNameKey { get; internal set; }
        [field: SerializeField] public bool FirstClusterActivated { get; internal set; }

        public List<PCCluster> Clusters = new List<PCCluster>();
        public HashSet<PCClustersDivider> ClustersDividers = new HashSet<PCClustersDivider>();
        /// <summary>
        /// Has no initializer, and Initialize sets it to null. While it is null,
        /// GetAvailableClusterName returns "" and RemoveCluster does not return names to it.
        /// </summary>
        public HashSet<string> AvailableClusterNames;
        /// <summary>
        /// Holds name keys freed by removed clusters. GetAvailableClusterNameData takes keys from
        /// it at random, and a HashSet ignores a key that is returned twice.
        /// </summary>
        public HashSet<string> AvailableClusterNameKeys = new HashSet<string>();
        public PCClustersDivider NewClustersDivider;
        public int ClusterColorSequence;
        /// <summary>
        /// Numbers the default district name each time no pooled name or key is free. The postfix
        /// increment hands out 1, then 2, and so on.
        /// </summary>
        public int ClusterNameSequence = 1;

        /// <summary>
        /// Each entry is a pooled timed event that removes itself through RemoveCrimeIncident once
        /// its tick count runs out.
        /// </summary>
        public List<PCTimeTickBasedEvent> CrimeIncidentsDuring24H= new List<PCTimeTickBasedEvent>();

        //──Inject Properties────────────────────────────────────────────────────────────────────────────────────────────╴

        [Inject] PC.Notifications.INotificationManager NotificationManager;
        [Inject] PCCitizenNeedsDataManager CitizenNeedsDataManager;
        [Inject] PCTimeManager TimeManager;
        [Inject] PCTelemetryManager TelemetryManager;
        [Inject] PCDefaults Defaults;
        [Inject] private PC.Conditions.PCConditionManager ConditionManager;

        //──Event Declarations──────────────────────────────────────────────────────────────────────────────────────────╴


        public event Action EventNonSerializedClusterViewShowRequested;

        [field: SerializeField] public event Action<PCCluster> EventClusterCreated;
        [field: SerializeField] public event Action EventFirstClusterActivated;
        [field: SerializeField] public event Action<PCCluster> EventClusterRemoved;

        public event Action<PCClusterWall> EventNonSerializedClusterWallCreated;
        public event Action<PCClusterWall> EventNonSerializedClusterWallRemoved;

        public event Action<PCCluster> EventNonSerializedTilesInClusterRangeChanged;
        [field: SerializeField] public event Action<PCBuildingInstance> EventClusterBuildingAdded;
        public event Action EventNonSerializedClustersStateChanged;
        [field: SerializeField] public event Action EventIdleCitizenCountChanged;
        /// <summary>
        /// Only decreased here, when an incident expires. Resources with a zero amount are then
        /// dropped.
        /// </summary>
        public PCResourceSet AllStolenResourcesInLast24H;

        //──Methods─────────────────────────────────────────────────────────────────────────────────────────────────╴

        public void Initialize()
        {
            // Turns off the string-name pool, so naming goes through GetAvailableClusterNameData.
            AvailableClusterNames = null;

            // Registers with the crime-log interval from the defaults, so OnTick, and with it the
            // crime reports, runs at that rate.
            TimeManager.RegisterClient(this, Defaults.Data.CrimeLogInformationTime);
        }

        public void OnTick(int tickFrequency)
        {
            SendCrimeReport();
        }

        internal void AddCluster(PCCluster cluster)
        {
            Clusters.Add(cluster);

            // Runs after the Add, so the cluster_count sent already includes the new cluster.
            Telemetry_ClusterCountChangedEvent(cluster, 1);
            EventClusterCreated?.Invoke(cluster);

            // Cluster membership has changed, so the condition manager is flagged to discard its
            // hashed data.
            ConditionManager.RemoveAllHash = true;
        }

        private void Telemetry_ClusterCountChangedEvent(PCCluster cluster, int changeValue)
        {
            // Sends nothing until the telemetry host is ready, and the change is not queued for
            // later.
            if (!TelemetryManager.HostIsInitialized) return;

            object eventData = new
            {
                daytime = TelemetryManager.Telemetry_Daytime,
                cluster_name = cluster.GetClusterNameKeyId(),
                chunks_info = cluster.GetChunksInfoString(),
                change_value = changeValue,
                cluster_count = Clusters.Count,
                tick = TelemetryManager.CurrentTick
            };

            TelemetryManager.TrySetEvent("cluster_count_changed", eventData);
        }

        internal void RemoveCluster(PCCluster cluster)
        {
            // Removes the cluster before telemetry, so cluster_count reflects the smaller list,
            // and the -1 change_value matches it.
            Clusters.Remove(cluster);

            // Returns the name to the pool only when the pool exists and the name is non-empty.
            if (AvailableClusterNames != null && !cluster.ClusterName.IsNullOrEmpty())
            {
                AvailableClusterNames.Add(cluster.ClusterName);
            }

            // The key part (Item1) of the cluster's name data goes back to the key pool for reuse
            // by a later cluster.
            AvailableClusterNameKeys.Add(cluster.ClusterNameData.Item1);

            Telemetry_ClusterCountChangedEvent(cluster, -1);
            EventClusterRemoved?.Invoke(cluster);      

            ConditionManager.RemoveAllHash = true;
        }

        internal void InvokeEventClusterWallCreated(PCClusterWall clusterWall)
        {
            EventNonSerializedClusterWallCreated?.Invoke(clusterWall);
        }

        internal void InvokeEventClusterWallRemoved(PCClusterWall clusterWall)
        {
            EventNonSerializedClusterWallRemoved?.Invoke(clusterWall);
        }

        internal void InvokeFirstClusterActivated()
        {
            EventFirstClusterActivated?.Invoke();
        }

        internal void NotifyClusterStateChange()
        {
            EventNonSerializedClustersStateChanged?.Invoke();
        }

        internal void NotifyIdleCitizenCountChanged()
        {
            EventIdleCitizenCountChanged?.Invoke();
        }

        internal void NotifyClusterBuildingAdded(PCBuildingInstance buildingInstance)
        {
            EventClusterBuildingAdded?.Invoke(buildingInstance);
        }

        internal void NotifyTilesInClusterRangeChanged(PCCluster cluster)
        {
            EventNonSerializedTilesInClusterRangeChanged?.Invoke(cluster);
        }

        internal void RequestClusterViewShow()
        {
            EventNonSerializedClusterViewShowRequested?.Invoke();
        }


        /// <summary>
        /// Draws a name from the pool. A null pool gives "". An empty pool gives the translated
        /// default name. Otherwise a random pooled name is removed, so no two clusters get it.
        /// </summary>
        internal string GetAvailableClusterName()
        {
            if (AvailableClusterNames == null)
            {
                return "";
            }

            if (AvailableClusterNames.IsEmpty())
            {
                // Example: if ClusterNameSequence is 3, the placeholder Number becomes "3" and the
                // sequence moves on to 4.
                return DefaultDistrictNameKey.GetTranslationFromId(new Dictionary<string, string>()
                {
                    { "Number", (ClusterNameSequence++).ToString() }
                });
            }
            else
            {
                string clusterName = AvailableClusterNames.GetRandomElement();
                AvailableClusterNames.Remove(clusterName);
                return clusterName;
            }
        }

        /// <summary>
        /// Returns a key and a number. Example: with an empty key pool and ClusterNameSequence at
        /// 1, it returns (DefaultDistrictNameKey, 1) and the sequence becomes 2. A pooled key
        /// always comes with -1.
        /// </summary>
        internal (string, int) GetAvailableClusterNameData()
        {
            if (AvailableClusterNameKeys.IsNullOrEmpty())
            {
                return (DefaultDistrictNameKey, ClusterNameSequence++);
            }
            else
            {
                string key = AvailableClusterNameKeys.GetRandomElement();
                AvailableClusterNameKeys.Remove(key);
                return (key, -1);
            }
        }

        /// <summary>
        /// Creates a pooled event that lasts Defaults.BaseTicksPerCycle ticks and then calls
        /// RemoveCrimeIncident. The injured count and the stolen resources are passed in that
        /// order, and RemoveCrimeIncident relies on that order.
        /// </summary>
        public void AddCrimeIncident(int citizensInjured = 0, Dictionary<PCResource, int> stolenResources = null)
        {
            CrimeIncidentsDuring24H.Add(
                PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(
                    Defaults.BaseTicksPerCycle,
                    RemoveCrimeIncident,
                    citizensInjured,
                    stolenResources));
        }

        private void RemoveCrimeIncident(PCTimeTickBasedEvent timeTick)
        {
            // Parameters[1] is the stolen-resource dictionary. When it is null the pattern fails,
            // so an incident with no theft only removes itself from the list.
            if (timeTick.Parameters[1] is Dictionary<PCResource, int> stolenResources)
            {
                foreach (KeyValuePair<PCResource, int> stolen in stolenResources)
                {
                    // Subtracts each stolen amount from the running total. RemoveAllEmpty then
                    // clears entries that reached zero.
                    AllStolenResourcesInLast24H.ChangeValueIfResourceExist(stolen.Key, -stolen.Value);
                }
                AllStolenResourcesInLast24H.RemoveAllEmpty();
            }
            CrimeIncidentsDuring24H.Remove(timeTick);
        }


        /// <summary>
        /// Sends murder logs before stolen-resource logs within the same tick.
        /// </summary>
        private void SendCrimeReport()
        {
            SendMurderLog();

            SendStolenResourcesLog();
        }

        private void SendMurderLog()
        {
            // Takes only clusters with a positive injury count and sends them in ascending order.
            // Example: clusters with 5 and 2 injuries send the 2 first.
            List<PCCluster> clustersWithMurder = Clusters.Where(c=>c.LogInfo_InjuredCitizens>0).OrderBy(c=>c.LogInfo_InjuredCitizens).ToList();

            if (clustersWithMurder.IsNullOrEmpty()) return;

            foreach (var cluster in clustersWithMurder)
            {
                // Each notification fills the MurdersAmount and District placeholders, is marked
                // alarming, is made stackable, and uses the cluster as its source together with
                // the stacker.
                PCNotificationLog notification = NotificationManager.CreateNotificationObject<PCNotificationLog>(LocalizationStaticKeys.LOGS_Log_PersonInjured, CitizenNeedsDataManager.StatusCategoriesAssetSet.CrimeCategory.GetIcon, ENotificationType.CrimeReport, new()
                {
                    { "MurdersAmount", cluster.LogInfo_InjuredCitizens.ToString() },
                    { "District", cluster.GetClusterName() }
                })
                .AsAlarming()
                .Stack(out PCNotificationStackableEntity notificationStacker)
                .SetSource(cluster, notificationStacker);

                NotificationManager.SendLog(notification);

                // Resets the counter after sending, so the next report counts only new injuries.
                cluster.LogInfo_InjuredCitizens = 0;
            }


        }

        private void SendStolenResourcesLog()
        {
            // Like the murder log, but clusters are selected and ordered by the total amount of
            // stolen resources.
            List<PCCluster> clustersWithStolenRes = Clusters.Where(c => c.LogInfo_StolenResources.TotalAmount > 0).OrderBy(c=> c.LogInfo_StolenResources.TotalAmount).ToList();

            if (clustersWithStolenRes.IsNullOrEmpty()) return;

            foreach (var cluster in clustersWithStolenRes)
            {
                PCNotificationLog notification = NotificationManager.CreateNotificationObject<PCNotificationLog>(LocalizationStaticKeys.LOGS_Log_ResourceStolen, CitizenNeedsDataManager.StatusCategoriesAssetSet.CrimeCategory.GetIcon, ENotificationType.CrimeReport, new()
                {
                    {"StolenResources", cluster.LogInfo_StolenResources.ResourceListToString() },
                    { "District", cluster.GetClusterName() }
                })
                .AsAlarming()
                .Stack(out PCNotificationStackableEntity notificationStacker)
                .SetSource(cluster, notificationStacker);

                NotificationManager.SendLog(notification);

                // Clears the set after sending, so each stolen resource is reported only once.
                cluster.LogInfo_StolenResources.ClearSet();
            }
        }



        public override void OnDestroy()
        {
            // Unregisters from the time manager only when the game controller allows this
            // OnDestroy to run, but the cleanup below always runs.
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                TimeManager.UnregisterClient(this);
            }

            // Sets the flag first so that DeleteAllHashedSolversIfNeeded actually removes the
            // hashed solvers.
            ConditionManager.RemoveAllHash = true;
            ConditionManager.DeleteAllHashedSolversIfNeeded();

            base.OnDestroy();

            // Drops every handler so subscribers are no longer kept alive by this object.
            EventNonSerializedClusterViewShowRequested = null;
            EventClusterCreated = null;
            EventFirstClusterActivated = null;
            EventClusterRemoved = null;
            EventNonSerializedClusterWallCreated = null;
            EventNonSerializedClusterWallRemoved = null;
            EventNonSerializedTilesInClusterRangeChanged = null;
            EventClusterBuildingAdded = null;
            EventNonSerializedClustersStateChanged = null;
            EventIdleCitizenCountChanged = null;

            // Each collection is cleared before it is set to null; the null-conditional skips any
            // that is already null.
            Clusters?.Clear();
            Clusters = null;
            ClustersDividers?.Clear();
            ClustersDividers = null;
            AvailableClusterNames = null;
            AvailableClusterNameKeys?.Clear();
            AvailableClusterNameKeys = null;
            NewClustersDivider = null;
            AllStolenResourcesInLast24H = null;
            CrimeIncidentsDuring24H?.Clear();
            CrimeIncidentsDuring24H = null;
        }


    }
}
