using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PC.TerrainGrid;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Logistics
{
    /// <summary>
    /// Owns the road archetypes built from the roads sheet, the registry of request providers and
    /// receivers, path recalculation and the player's road build and deconstruction modes.
    /// </summary>
    [CreateAssetMenu(fileName = "PCLogisticManager", menuName = "PC/LogisticManager")]
    public class PCLogisticManager : PCManagerWithState<PCLogisticManagerState>, IModableManager
    {
        #region Injects
        [Inject]
        private PCBuildingManager BuildingManager;

        [Inject]
        private PCTerrainGridManager TerrainGridManager;
        #endregion

        #region Fields
        [field: SerializeField]
        public PCLogisticRoadAssetSet LogisticRoadAssetSet { get; private set; }

        /// <summary>
        /// When set, platforms raise cluster walls along their edges on their own.
        /// </summary>
        [field: SerializeField]
        public bool CreateWallsAroundPlatforms { get; private set; }

        /// <summary>
        /// When not set, no tile is ever treated as holding a wall.
        /// </summary>
        [field: SerializeField]
        public bool WallsAvailableInGame { get; private set; } = true;

        /// <summary>
        /// Platforms whose ladders must be rebuilt once their tiles settle; filled as platforms are
        /// placed.
        /// </summary>
        [JsonIgnore, NonSerialized]
        public HashSet<PCStructureInstance> PlatformStructuresToRefreshLadders = new HashSet<PCStructureInstance>();

        [JsonIgnore]
        public PCLogisticRoad ChosenLogisticRoadToBuild;

        public bool HasChosenLogisticRoadToBuild => ChosenLogisticRoadToBuild != null;

        [JsonIgnore]
        private bool _IsRoadDeconstructionModeEnabled;

        public bool IsRoadDeconstructionModeEnabled => _IsRoadDeconstructionModeEnabled;

        public event Action<bool> EventRoadDeconstructionModeChanged;
        #endregion

        #region Initialization
        public override List<VMAbstractAssetSet> GetAssetSets()
        {
            return new List<VMAbstractAssetSet> { LogisticRoadAssetSet };
        }

        /// <summary>
        /// Builds one road archetype per asset. Needs the tiles definitions, building categories
        /// and defaults to be ready, since each road resolves them while initializing.
        /// </summary>
        public void Initialize(VMScriptableObject parent)
        {
            SetParent(parent);

            RuntimeState.Initialize();

            foreach (PCLogisticRoadAsset asset in LogisticRoadAssetSet.GetAssets())
            {
                // A null asset is skipped with a warning so one bad entry does not stop the others
                // from loading.
                if (asset == null)
                {
                    Debug.LogWarning("PCLogisticManager.Initialize: asset is null");
                    continue;
                }

                var road = GenericFactory.Create<PCLogisticRoad>(RuntimeState, nameof(PCLogisticRoad));
                road.name = asset.name;
                road.Initialize(asset);
                road.EventPerkLockUnlocked += BuildingManager.GetState().NotifyStructureUnlocked;
                RuntimeState.RoadById.Add(asset.Data.ID, road);
            }
        }
        #endregion

        #region Roads
        public Dictionary<string, PCLogisticRoad> GetAllRoads()
        {
            return RuntimeState.RoadById;
        }

        public bool TryGetLogisticRoad(string id, out PCLogisticRoad road)
        {
            road = null;
            // A missing ID or a state not built yet gives false instead of throwing.
            if (id == null || !RuntimeState)
            {
                return false;
            }

            return RuntimeState.RoadById.TryGetValue(id, out road);
        }

        #endregion

        #region Paths
        /// <summary>
        /// Marks every registered path out of date. While recalculation is locked the request is
        /// only remembered in NeedToRecalculatePaths.
        /// </summary>
        public void RecalculatePaths()
        {
            if (RuntimeState.RecalculatePathsLocked)
            {
                RuntimeState.NeedToRecalculatePaths = true;
                return;
            }

            RuntimeState.NeedToRecalculatePaths = false;

            // Iterates a copy because a path may destroy itself, and leave the set, while it
            // recalculates.
            foreach (PCLogisticPath path in RuntimeState.LogisticPathsToRecalculate.ToList())
            {
                if (!path)
                {
                    continue;
                }

                path.Recalculate();
            }

            RuntimeState.InvokeEventRecalculatePaths();
        }

        /// <summary>
        /// Walkable when the gameplay heights differ by no more than the workers' step limit; the
        /// comparison is inclusive.
        /// </summary>
        public bool IsHeightDifferenceAllowedToWalk(PCTerrainGridTile sourceTile, PCTerrainGridTile targetTile)
        {
            return Mathf.Abs(targetTile.GameplayHeight - sourceTile.GameplayHeight) <= TerrainGridManager.MaxHeightDifferenceAllowingWorkersWalk;
        }
        #endregion

        #region Requests Registry
        public void AddRequestProvider(PCLogisticRequestProvider provider)
        {
            if (RuntimeState.RequestProviders.Add(provider))
            {
                RuntimeState.InvokeLogisticRequestProviderAddedEvent(provider);
            }
        }

        /// <summary>
        /// Removing a provider that is not registered does nothing and raises no event.
        /// </summary>
        public void RemoveRequestProvider(PCLogisticRequestProvider provider)
        {
            if (RuntimeState && RuntimeState.RequestProviders.Remove(provider))
            {
                RuntimeState.InvokeLogisticRequestProviderRemovedEvent(provider);
            }
        }

        public void AddRequestReceiver(PCLogisticRequestReceiver receiver)
        {
            if (RuntimeState.RequestReceivers.Add(receiver))
            {
                RuntimeState.InvokeLogisticRequestReceiverAddedEvent(receiver);
            }
        }

        /// <summary>
        /// Receivers unregister twice while being destroyed; the second call does nothing.
        /// </summary>
        public void RemoveRequestReceiver(PCLogisticRequestReceiver receiver)
        {
            if (RuntimeState && RuntimeState.RequestReceivers.Remove(receiver))
            {
                RuntimeState.InvokeLogisticRequestReceiverRemovedEvent(receiver);
            }
        }
        #endregion

        #region Data Refresh
        /// <summary>
        /// Refreshes only if one of the listed file names matches the roads worksheet; the matching
        /// entry decides whether rows are added to the set or replace it.
        /// </summary>
        public void RefreshAssetSet(List<Tuple<string, bool>> fileNamesWithIsAdditive)
        {
            if (LogisticRoadAssetSet && ShouldRefreshAssetSet(fileNamesWithIsAdditive, LogisticRoadAssetSet.Data.WorksheetName, out bool isAdditive))
            {
                if (LogisticRoadAssetSet.RefreshDataSetWithAssets(null, null, isAdditive))
                {
                    Debug.Log("PCLogisticManager.RefreshAssetSet: Refresh successful!!!");
                }
            }
        }
        #endregion
    }
}
