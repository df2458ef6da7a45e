/*
 * Tracks which cluster a building instance belongs to and passes every change on to that
 * building's functions. SetCluster raises the unset event with the previous cluster before
 * replacing it. It then gives each function both the new and the old cluster, and raises the set
 * event only when the new cluster is not null. Initialize must run first, because the function
 * loop reads BuildingInstance.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using UnityEngine;
using IXRANEX;

namespace PC
{
    public class PCBuildingInstanceClusterInfo : VMSerializableScriptableObject
    {
        [field: SerializeField] [field: JsonProperty(PropertyName = "BI")] [DisplayName("BuildingInstance")] public PCBuildingInstance BuildingInstance { get; private set; }
        [field: SerializeField] [field: JsonProperty(PropertyName = "C")] [DisplayName("Cluster")] public PCCluster Cluster { get; private set; }
        [field: SerializeField] [field: JsonProperty(PropertyName = "ECS")] public event Action EventClusterSet;
        [field: SerializeField] [field: JsonProperty(PropertyName = "ECU")] public event Action<PCCluster> EventClusterUnset;
        
        public void Initialize(PCBuildingInstance buildingInstance)
        {
            BuildingInstance = buildingInstance;
        }

        /// <summary>
        /// Assigning the cluster that is already set does nothing, so no event fires and no
        /// function is notified again.
        /// </summary>
        public void SetCluster(PCCluster cluster)
        {
            if (Cluster == cluster)
                return;

            var oldCluster = Cluster;
            if (oldCluster != null)
                EventClusterUnset?.Invoke(oldCluster);
            Cluster = cluster;
            SetClusterInFunctions(cluster, oldCluster);
            if (Cluster != null)
                EventClusterSet?.Invoke();
        }

        /// <summary>
        /// Re-applies the current cluster to every function with a null old cluster, so no function
        /// is told about a removal. Neither event is raised, and a null Cluster is passed through
        /// unchanged.
        /// </summary>
        public void RefreshCluster() => SetClusterInFunctions(Cluster, null);

        private void SetClusterInFunctions(PCCluster newCluster, PCCluster oldCluster)
        {
            if (BuildingInstance.Functions.Count > 0)
                foreach (var func in BuildingInstance.Functions)
                    func.SetCluster(newCluster, oldCluster);
        }
    }
}
