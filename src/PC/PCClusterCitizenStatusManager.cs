/*
 * Batches the refresh of each citizen's unhappy-with-leisure status for one cluster. Idle-count
 * changes, buildings added to this cluster and building mode activity changes each request an
 * update, and only one pooled time-tick event is pending at a time. When that event fires, the
 * citizens are grouped by tribe, and each citizen's status is refreshed according to whether the
 * cluster has a building that the tribe dislikes. Initialize must run after injection, because it
 * stores the citizen manager that every query reads and it subscribes the handlers that OnDestroy
 * later removes. The remaining methods count citizens that hold a status, or give the share of
 * citizens that do.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.Citizens.Needs;
using PC.Traits;
using Sirenix.Serialization;
using IXRANEX;
using Zenject;
using UnityEngine;
using Sirenix.OdinInspector;
using PC.Buildings;
using Sirenix.Utilities;

namespace PC
{
    public class PCClusterCitizenStatusManager : IXRANEX.VMSerializableScriptableObject
    {
        [Inject] private PCCitizenNeedsDataManager NeedsDataManager;
        [SerializeField] [OdinSerialize] private PCTimeTickBasedEvent StatusUpdate;

        [field: SerializeField] public PCClusterCitizenManager ClusterCitizenManager { get; private set; }
        [Inject] public PCBuildingModesManager BuildingModesManager;
        
        /// <summary>
        /// Reads the citizen manager's set each time it is used, so it depends on Initialize having
        /// stored ClusterCitizenManager first.
        /// </summary>
        private HashSet<PCCitizen> Citizens => this.ClusterCitizenManager.Citizens;

        public void Initialize(PCClusterCitizenManager clusterCitizenManager)
        {
            this.ClusterCitizenManager = clusterCitizenManager;

            this.ClusterCitizenManager.EventIdleCitizenCountChanged += this.RequestStatusUpdate;
            this.ClusterCitizenManager.Cluster.ClusterBuildingManager.EventBuildingAdded += this.OnBuildingAddedToCluster;
            this.BuildingModesManager.GetState().EventModeActivityChangedInBuilding += this.OnModeActivityChangedInBuilding;
        }
        
        private void OnBuildingAddedToCluster(PCBuildingInstance buildingInstance) => this.RequestStatusUpdate(buildingInstance);

        private void OnModeActivityChangedInBuilding(PCBuildingModeInstance a, PCBuildingInstance buildingInstance) => this.RequestStatusUpdate(buildingInstance);

        /// <summary>
        /// Building events can come from other clusters, so only buildings whose cluster is this
        /// manager's cluster trigger a refresh.
        /// </summary>
        private void RequestStatusUpdate(PCBuildingInstance buildingInstance)
        {
            if (buildingInstance.ClusterInfo.Cluster != this.ClusterCitizenManager.Cluster)
                return;
            
            this.RequestStatusUpdate();
        }

        public void RequestStatusUpdate()
        {
            // A non-null StatusUpdate means a refresh is already scheduled, so repeated requests
            // before it fires collapse into that one refresh.
            if (this.StatusUpdate == null)
                this.StatusUpdate = this.PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(2, this.ExecuteStatusUpdate);
        }

        private void ExecuteStatusUpdate(PCTimeTickBasedEvent a)
        {
            // The field is cleared before the work runs, so any request made from now on schedules
            // a new event instead of being ignored.
            this.StatusUpdate = null;
            
            List<IGrouping<PCCitizenTribe, PCCitizen>> citizensGroupByTribes = this.Citizens.GroupBy(citizen => citizen.Tribe).ToList();
            
            foreach (IGrouping<PCCitizenTribe, PCCitizen> tribe in citizensGroupByTribes)
            {
                // The disliked-building check runs once per tribe, and every member of that tribe
                // receives the same result.
                bool hasDislikedBuildings = this.ClusterCitizenManager.Cluster.ClusterBuildingManager.HasDislikedBuildingByTribe(tribe.Key);
                tribe.ForEach(c => c.StatusManager.RefreshUnhappyWithLeisureStatus(hasDislikedBuildings));
            }
        }

        private void ClearStatusUpdate()
        {
            if (this.StatusUpdate == null)
                return;
            
            // Detaches the callback from the pending event before the reference is dropped, so a
            // destroyed manager is not called back.
            this.StatusUpdate.Unregister(this.ExecuteStatusUpdate, true);
            this.StatusUpdate = null;
        }

        public int GetTotalCitizensWithActiveStatus(string statusId)
        {
            PCCitizenStatusInstance status = this.NeedsDataManager.GetStatusInstanceByID(statusId);
            // A status id that the needs data manager cannot resolve gives 0.
            if (!status)
                return 0;

            return this.Citizens.Count(citizen => citizen.HasStatus(status));
        }
        
        public int GetCitizensInClusterWithActiveStatus(string statusId, PCCluster cluster)
        {
            PCCitizenStatusInstance status = this.NeedsDataManager.GetStatusInstanceByID(statusId);
            if (!status)
                return 0;

            // Counts only those citizens whose own citizen manager belongs to the given cluster.
            return this.Citizens.Count(citizen => citizen.ClusterCitizenManager.Cluster == cluster && citizen.HasStatus(status));
        }

        public float GetCitizensWithStatusPercentage(string statusId)
        {
            int totalCitizens = this.Citizens.Count;
            // An empty cluster returns 0 rather than dividing by zero.
            if (totalCitizens <= 0)
                return 0f;
            
            // Returns a fraction between 0 and 1, not a percentage: 3 matching citizens out of 12
            // gives 0.25.
            return (this.GetTotalCitizensWithActiveStatus(statusId) / (float)totalCitizens);
        }

        public override void OnDestroy()
        {
            // Handlers are removed and the pending update is cancelled only when the game
            // controller allows it, while base.OnDestroy runs in every case.
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                this.ClusterCitizenManager.EventIdleCitizenCountChanged -= this.RequestStatusUpdate;
                this.ClusterCitizenManager.Cluster.ClusterBuildingManager.EventBuildingAdded -= this.OnBuildingAddedToCluster;
                this.BuildingModesManager.GetState().EventModeActivityChangedInBuilding -= this.OnModeActivityChangedInBuilding;
                
                this.ClearStatusUpdate();
            }
            
            base.OnDestroy();
        }
    }
}
