using Junkhive.Audio;
using PC.Logistics;
using PC.TechTree;
using System;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    /// <summary>
    /// Raises NoWarehouse or UnreachableArea on a structure when no logistic receiver serves it,
    /// and clears them when one appears.
    /// </summary>
    public class PCWarehouseStateController : VMSerializableScriptableObject
    {
        #region Injects
        [Inject] PCBuildingManager BuildingManager = default;
        [Inject] PCClusterManager ClusterManager = default;
        [Inject] PCTechTreeManager TechTreeManager = default;
        [Inject] IGameManager GameManager = default;
        [Inject] PCScavengeRequestsManager ScavengeRequestsManager = default;
        #endregion

        #region Fields
        [SerializeField]
        private PCStructureContent RelatedStructureContent;

        [SerializeField]
        private bool Paused;

        /// <summary>
        /// Selects which receivers count: porter and scavenger constraints get extra rules below.
        /// </summary>
        [SerializeField]
        private ERequestConstrain Constrain;
        #endregion

        #region Initialization
        public PCWarehouseStateController Initialize(PCStructureContent structureContent, ERequestConstrain constrain, bool paused = false)
        {
            Paused = paused;
            RelatedStructureContent = structureContent;
            Constrain = constrain;

            // Forced, so states are written even if this content is not yet the structure's
            // current content.
            RefreshStatus(true);

            return this;
        }

        private void UnregisterAllCallbacks()
        {
            BuildingManager.GetState().EventBuildingInstanceCreated -= OnBuildingInstanceCreated;
            BuildingManager.GetState().EventDeconstructionCommandDisposed -= OnDeconstructionCommandChanged;
            BuildingManager.GetState().EventDeconstructionCommandCreated -= OnDeconstructionCommandChanged;
            ClusterManager.GetState().EventClusterCreated -= OnClusterChanged;
            ClusterManager.GetState().EventClusterRemoved -= OnClusterChanged;
            TechTreeManager.GetState().EventPerkUnlocked -= OnPerkUnlocked;

            PCBuildingInstance buildingInstance = RelatedStructureContent as PCBuildingInstance;
            if (buildingInstance)
            {
                buildingInstance.ClusterInfo.EventClusterSet -= RefreshStatus;
            }
        }

        private void RefreshStatus()
        {
            RefreshStatus(false);
        }

        public void Pause()
        {
            Paused = true;
        }

        public void Unpause()
        {
            Paused = false;
            RefreshStatus(true);
        }

        public void RefreshStatus(bool forceRefresh)
        {
            // While paused nothing is rechecked and callbacks stay as last registered.
            if (Paused)
            {
                return;
            }

            PCBuildingInstance buildingInstance = RelatedStructureContent as PCBuildingInstance;

            // Every refresh clears all subscriptions and adds back only those that can change the
            // current outcome, so handlers never stack.
            UnregisterAllCallbacks();

            if (buildingInstance)
            {
                buildingInstance.ClusterInfo.EventClusterSet += RefreshStatus;
            }

            PCStructureInstance structureInstance = RelatedStructureContent.GetStructureInstance();
            PCStructureStatesManager statesManager = structureInstance.StatesManager;

            // Any of these means the structure is served: a receiver is reachable, its cluster is
            // inactive, a porter deposit outside any cluster, or a finished construction of a
            // warehouse.
            if (
                statesManager.HasClosestLogisticRequestReceiverEvenWithoutWorkers(Constrain, structureInstance, true) ||
                statesManager.ContainsState(PCStructureStateData.StructureState.InactiveCluster) ||
                (
                    Constrain == ERequestConstrain.Porter &&
                    buildingInstance &&
                    buildingInstance.Building.ResourceDeposit != null &&
                    !buildingInstance.IsInCluster()
                ) ||
                (
                    RelatedStructureContent is PCConstructionProductionCycleCommand constructionProductionCycleCommand &&
                    constructionProductionCycleCommand.IsProductionFinished &&
                    constructionProductionCycleCommand.GetBuildableArchetype() is PCBuilding building &&
                    building.ContainsFunctionOfType(PCDataBuildingsModesTuple.EFunctionType.Warehouse)
                )
            )
            {
                // Only the structure's current content, or a forced refresh, may write the shared
                // states, so a stale content cannot override them.
                if (forceRefresh || IsCurrentContent)
                {
                    statesManager.RemoveState(PCStructureStateData.StructureState.NoWarehouse);
                    statesManager.RemoveState(PCStructureStateData.StructureState.UnreachableArea);
                }

                // When served, only losing a receiver matters: a deconstruction or a removed
                // cluster.
                BuildingManager.GetState().EventDeconstructionCommandCreated += OnDeconstructionCommandChanged;
                ClusterManager.GetState().EventClusterRemoved += OnClusterChanged;
                return;
            }

            if (forceRefresh || IsCurrentContent)
            {
                // A scavenger receiver that exists but was not found as reachable above means the
                // area is unreachable rather than lacking a warehouse.
                if(Constrain == ERequestConstrain.Scavenger && ScavengeRequestsManager.GetClosestReceiverForLogisticPoint(
                        structureInstance.LogisticPoint, false, true,
                        ERequestConstrain.Scavenger) != null)
                {
                    statesManager.RemoveState(PCStructureStateData.StructureState.NoWarehouse);
                    statesManager.AddState(PCStructureStateData.StructureState.UnreachableArea);
                }
                else
                {
                    statesManager.RemoveState(PCStructureStateData.StructureState.UnreachableArea);
                    statesManager.AddState(PCStructureStateData.StructureState.NoWarehouse);
                }
            }

            // When not served, watch for anything that could add a receiver: new warehouses,
            // cancelled deconstruction, new clusters, unlocked perks.
            BuildingManager.GetState().EventBuildingInstanceCreated += OnBuildingInstanceCreated;
            BuildingManager.GetState().EventDeconstructionCommandDisposed += OnDeconstructionCommandChanged;
            ClusterManager.GetState().EventClusterCreated += OnClusterChanged;
            TechTreeManager.GetState().EventPerkUnlocked += OnPerkUnlocked;
        }

        private void OnPerkUnlocked(PCTechTreePerk _)
        {
            RefreshStatus();
        }

        private void OnClusterChanged(PCCluster _)
        {
            RefreshStatus();
        }

        private void OnBuildingInstanceCreated(PCBuildingInstance buildingInstance)
        {
            // Only buildings whose active function is a resource warehouse trigger a recheck.
            if (buildingInstance.ActiveFunction is PCBuildingFunctionResourceWarehouse)
            {
                RefreshStatus();
            }
        }

        private void OnDeconstructionCommandChanged(PCDeconstructionCommand deconstructionCommand)
        {
            if (
                deconstructionCommand != null &&
                deconstructionCommand.GetInstanceToDeconstruct() is PCBuildingInstance buildingInstance &&
                buildingInstance != null &&
                buildingInstance.ActiveFunction != null &&
                buildingInstance.ActiveFunction.Function != null &&
                buildingInstance.ActiveFunction.Function.Type == PCDataBuildingsModesTuple.EFunctionType.Warehouse
            )
            {
                RefreshStatus();
            }
        }

        /// <summary>
        /// True when the structure has no content, or this controller's content is the one
        /// currently shown.
        /// </summary>
        bool IsCurrentContent => RelatedStructureContent.GetStructureInstance().GetStructureContent() == null || RelatedStructureContent == RelatedStructureContent.GetStructureInstance().GetStructureContent();

        public override void OnDestroy()
        {
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                if (IsCurrentContent)
                {
                    PCStructureStatesManager statesManager = RelatedStructureContent.GetStructureInstance().StatesManager;
                    statesManager.RemoveState(PCStructureStateData.StructureState.NoWarehouse);
                    statesManager.RemoveState(PCStructureStateData.StructureState.UnreachableArea);
                }

                UnregisterAllCallbacks();
            }

            base.OnDestroy();
        }
        #endregion

        #region Deserialization
        protected override void HandleDeserialization(System.Runtime.Serialization.StreamingContext context)
        {
            base.HandleDeserialization(context);

            // States are not re-evaluated on load; the first refresh waits until the game is ready
            // to play.
            lock (GameManager)
            {
                GameManager.EventGameReadyToPlay += OnGameReadyToPlay;
            }
        }

        private void OnGameReadyToPlay()
        {
            GameManager.EventGameReadyToPlay -= OnGameReadyToPlay;
            RefreshStatus();
        }
        #endregion
    }
}
