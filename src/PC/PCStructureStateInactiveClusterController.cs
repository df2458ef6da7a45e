/*
 * Keeps the InactiveCluster state on a building's structure in step with whether the building's
 * cluster has a warehouse. RefreshStatus drops every subscription, always re-listens for cluster
 * set and unset on the building, then sets or removes the state. It then subscribes only to the
 * events that could flip that result. The injected managers must be present before Initialize,
 * because it runs RefreshStatus at once.
 */
#region

using System;
using Zenject;
using UnityEngine;
using IXRANEX;

#endregion

namespace PC
{
public class PCStructureStateInactiveClusterController : VMSerializableScriptableObject
{
    [SerializeField]
    private PCBuildingInstance RelatedBuildingInstance;

    [Inject] private PCBuildingManager BuildingManager;

    [Inject] private PCClusterManager ClusterManager;

    public PCStructureStateInactiveClusterController Initialize(PCBuildingInstance buildingInstance)
    {
        RelatedBuildingInstance = buildingInstance;
        RefreshStatus();

        return this;
    }

    /// <summary>
    /// Removing a handler that was never added has no effect, so this can run whichever branch
    /// subscribed last. The per-cluster building-added handler is not covered here, only in
    /// OnClusterUnset.
    /// </summary>
    private void UnregisterAllCallbacks()
    {
        BuildingManager.GetState().EventBuildingInstanceCreated -=
            OnBuildingInstanceCreatedOrAddedToCluster;
        BuildingManager.GetState().EventDeconstructionCommandDisposed -= OnDeconstructionCommandChanged;
        BuildingManager.GetState().EventDeconstructionCommandCreated -= OnDeconstructionCommandChanged;
        
        ClusterManager.GetState().EventClusterCreated -= OnClusterChanged;
        ClusterManager.GetState().EventClusterRemoved -= OnClusterChanged;

        RelatedBuildingInstance.ClusterInfo.EventClusterSet -= OnClusterSet;
        RelatedBuildingInstance.ClusterInfo.EventClusterUnset -= OnClusterUnset;
    }

    private void OnClusterUnset(PCCluster oldCluster)
    {
        oldCluster.ClusterBuildingManager.EventBuildingAdded -= OnBuildingInstanceCreatedOrAddedToCluster;
    }

    private void OnClusterSet()
    {
        // Listens for buildings joining the new cluster, then re-evaluates because the cluster's
        // warehouses may differ.
        RelatedBuildingInstance.ClusterInfo.Cluster.ClusterBuildingManager.EventBuildingAdded +=
            OnBuildingInstanceCreatedOrAddedToCluster;

        RefreshStatus();
    }

    private void OnClusterChanged(PCCluster cluster)
    {
        RefreshStatus();
    }

    private void OnBuildingInstanceCreatedOrAddedToCluster(PCBuildingInstance buildingInstance)
    {
        // Only a warehouse arriving can change the result, so other buildings are ignored.
        if (buildingInstance.ActiveFunction is PCBuildingFunctionResourceWarehouse)
        {
            RefreshStatus();
        }
    }

    private void OnDeconstructionCommandChanged(PCDeconstructionCommand deconstructionCommand)
    {
        if (deconstructionCommand == null)
        {
            return;
        }

        // Ignores commands whose target is not a building, or has no active function, or whose
        // function type is not Warehouse.
        if (!(deconstructionCommand.GetInstanceToDeconstruct() is PCBuildingInstance buildingInstance) ||
            buildingInstance == null || buildingInstance.ActiveFunction == null ||
            buildingInstance.ActiveFunction.Function.Type !=
            PCDataBuildingsModesTuple.EFunctionType.Warehouse)
        {
            return;
        }

        RefreshStatus();
    }

    public override void OnDestroy()
    {
        if (PCGameController.CanExecuteOnDestroyMethod(this))
        {
            // The structure does not keep the state once the controller is gone. Event handlers
            // are dropped, including the current cluster's building-added handler.
            RelatedBuildingInstance.GetStructureInstance().StatesManager
                .RemoveState(PCStructureStateData.StructureState.InactiveCluster);

            UnregisterAllCallbacks();

            if (RelatedBuildingInstance.ClusterInfo.Cluster)
            {
                OnClusterUnset(RelatedBuildingInstance.ClusterInfo.Cluster);
            }
        }

        base.OnDestroy();
    }

    private void RefreshStatus()
    {
        UnregisterAllCallbacks();

        RelatedBuildingInstance.ClusterInfo.EventClusterSet += OnClusterSet;
        RelatedBuildingInstance.ClusterInfo.EventClusterUnset += OnClusterUnset;

        // With no cluster, the building is never marked inactive.
        if (RelatedBuildingInstance.ClusterInfo.Cluster == null ||
            RelatedBuildingInstance.ClusterInfo.Cluster.ClusterBuildingManager.HasWarehouse(true))
        {
            RelatedBuildingInstance.GetStructureInstance().StatesManager
                .RemoveState(PCStructureStateData.StructureState.InactiveCluster);

            // While active, only a new deconstruction command or a removed cluster can make it
            // inactive, so only those are watched.
            BuildingManager.GetState().EventDeconstructionCommandCreated += OnDeconstructionCommandChanged;
            ClusterManager.GetState().EventClusterRemoved += OnClusterChanged;
            return;
        }

        RelatedBuildingInstance.GetStructureInstance().StatesManager
            .AddState(PCStructureStateData.StructureState.InactiveCluster);

        // While inactive, a warehouse appearing, a deconstruction command being disposed, or a
        // cluster being created can make it active again.
        BuildingManager.GetState().EventBuildingInstanceCreated +=
            OnBuildingInstanceCreatedOrAddedToCluster;

        BuildingManager.GetState().EventDeconstructionCommandDisposed += OnDeconstructionCommandChanged;
        ClusterManager.GetState().EventClusterCreated += OnClusterChanged;
    }
}
}
