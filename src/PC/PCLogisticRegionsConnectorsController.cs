/*
 * Tracks roads that act as region connectors and uses them to decide which terrain regions become
 * available. Road created and deconstructing events keep the Connectors list and a
 * region-to-adjacent-connectors index in step. Each new connector, and each region later made
 * available, starts a flood fill over chains of adjacent connectors that collects every region
 * they touch and unlocks them when the rules below are met. The same flood fill, run with one tile
 * treated as missing, answers whether a connector can be removed without cutting an available
 * region off from region 1, and whether a tile can be reached. Initialize must run before the road
 * events fire, and OnGameLoaded rebuilds the index after loading.
 */
using Newtonsoft.Json;
using PC.Logistics;
using PC.TerrainGrid;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC {

	public class PCLogisticRegionsConnectorsController : VMSerializableScriptableObject {
        [Inject]
        private PCLogisticManager LogisticManager;
        [Inject]
        private IGameManager GameManager;

        /// <summary>
        /// Every road currently counted as a connector, in the order it was added; it is saved and
        /// is the source from which OnGameLoaded rebuilds DirectRegionsConnectors.
        /// </summary>
        [SerializeField]
        List<PCLogisticRoadInstance> Connectors;

        /// <summary>
        /// Maps a region ID to the connectors that have a tile of that region among the four tiles
        /// beside their centre tile; a connector bordering several regions appears under each of
        /// them, once per region.
        /// </summary>
        [SerializeField]
        Dictionary<int, List<PCLogisticRoadInstance>> DirectRegionsConnectors;
        /// <summary>
        /// Scratch state for GetRegionsConnectionData, cleared before and after each run and
        /// excluded from JSON; because it lives on the instance rather than in locals, that method
        /// holds a lock while using it.
        /// </summary>
        [JsonIgnore] private HashSet<PCTerrainGridTile> VisitedTiles = new HashSet<PCTerrainGridTile>();
        [JsonIgnore] private Stack<PCStructureInstance> ConnectorsToCheck = new Stack<PCStructureInstance>();

        [field: SerializeField] public event Action EventLateInitializeFinished = default;

        /// <summary>
        /// Replaces both connector collections with empty ones and subscribes to road events;
        /// region availability events are hooked later, in LateInitialize.
        /// </summary>
        public void Initialize() {
			Connectors = new List<PCLogisticRoadInstance>();
			DirectRegionsConnectors = new Dictionary<int, List<PCLogisticRoadInstance>>();
			LogisticManager.GetState().EventLogisticRoadCreated += OnRoadCreated;
			LogisticManager.GetState().EventLogisticRoadDeconstructing += OnRoadDeconstructing;

			GameManager.AddOnGameLateInitializedListener(LateInitialize);
		}

		/// <summary>
		/// Runs once, because it removes itself from the late-initialize listeners before
		/// subscribing to region availability changes through IfIs, then raises
		/// EventLateInitializeFinished.
		/// </summary>
		private void LateInitialize() {
			GameManager.RemoveOnGameLateInitializedListener(LateInitialize);
            PCTerrainGridController.Instance.IfIs((a) => {
                a.TerrainRegionAvailabilityController.EventAvailableRegionAdded += TryToUnlockRegionsConnectedToRegion;
            });

            EventLateInitializeFinished?.Invoke();
        }

		private void OnRoadCreated(PCLogisticRoadInstance road) {
			// The new connector is indexed before unlocking, so later searches starting from its
			// regions can already find it.
			if (road.IsUsedAsAConnector()) {
				Connectors.Add(road);
				TryToAddDirectRegionsConnectors(road);
                TryToUnlockNewRegions(road);
			}
		}

		/// <summary>
		/// Drops the road from both collections; availability already granted through it is not
		/// taken back here.
		/// </summary>
		private void OnRoadDeconstructing(PCLogisticRoadInstance road) {
			if (road.IsUsedAsAConnector()) {
				Connectors.Remove(road);
				TryToRemoveDirectRegionsConnectors(road);
			}
		}

		/// <summary>
		/// A missing list is created on first use, and Contains keeps a connector from being listed
		/// twice when two of its neighbours share a region.
		/// </summary>
		private void TryToAddDirectRegionsConnectors(PCLogisticRoadInstance connector) {
			var regions = GetRegionsFromNeighborTiles(connector.GetStructureInstance().CenterTile);
			foreach (var regionID in regions) {
				List<PCLogisticRoadInstance> directConnectors = null;
				if (!DirectRegionsConnectors.TryGetValue(regionID, out directConnectors)) {
					directConnectors = new List<PCLogisticRoadInstance>();
					DirectRegionsConnectors.Add(regionID, directConnectors);
				}
				if (!directConnectors.Contains(connector)) {
					directConnectors.Add(connector);
				}
			}
		}

		/// <summary>
		/// Recomputes the neighbour regions from the grid, so it removes what
		/// TryToAddDirectRegionsConnectors stored only while those tiles keep their regions; lists
		/// emptied here stay in the dictionary.
		/// </summary>
		private void TryToRemoveDirectRegionsConnectors(PCLogisticRoadInstance connector) {
			var regions = GetRegionsFromNeighborTiles(connector.GetStructureInstance().CenterTile);
			foreach (var regionID in regions) {
				List<PCLogisticRoadInstance> directConnectors = null;
				if (DirectRegionsConnectors.TryGetValue(regionID, out directConnectors)) {
					directConnectors.Remove(connector);
				}
			}
		}

        /// <summary>
        /// Called when a region becomes available: re-runs unlocking for every connector beside it,
        /// so connectors built while none of their regions was available can now open the others.
        /// </summary>
        private void TryToUnlockRegionsConnectedToRegion(int regionID) {
            List<PCLogisticRoadInstance> directConnectors = null;
            if (!DirectRegionsConnectors.TryGetValue(regionID, out directConnectors)) {
                return;
            }

            foreach (var connector in directConnectors) {
                TryToUnlockNewRegions(connector);
            }
		}

        /// <summary>
        /// Main regions are unlocked only when the chain touches at least two and one is already
        /// available; each is added with ConnectedRegions[0], the first region recorded, as second
        /// argument. High regions are added whenever at least two are found, without an
        /// availability check. Example: a chain touching regions 3 and 5, where 5 is available and
        /// 3 was recorded first, adds 3 and 5 with 3 as second argument; a chain touching only 3
        /// changes nothing.
        /// </summary>
        private void TryToUnlockNewRegions(PCLogisticRoadInstance connector) {
            RegionsConnectionsData connectedRegionsData = GetRegionsConnectionData(connector.GetStructureInstance());
            if (connectedRegionsData.ConnectedRegions.Count > 1) {
                if (connectedRegionsData.ConnectedRegions.Any((r) => PCTerrainGridController.Instance.TerrainRegionAvailabilityController.IsRegionAvailable(r))) {
                    foreach (var region in connectedRegionsData.ConnectedRegions) {
                        PCTerrainGridController.Instance.TerrainRegionAvailabilityController.AddAvailableRegion(region, connectedRegionsData.ConnectedRegions[0]);
                    }
                }
            }

            if (connectedRegionsData.ConnectedHighRegions.Count > 1) {
                foreach (var region in connectedRegionsData.ConnectedHighRegions) {
                    PCTerrainGridController.Instance.TerrainRegionAvailabilityController.AddAvailableHighRegion(region);
                }
            }
        }

        /// <summary>
        /// Collects the available regions this connector's chain touches; with one or none nothing
        /// can be stranded. Otherwise every such region except 1 must still reach a safe region,
        /// starting with region 1, while the connector's centre tile is treated as missing. Regions
        /// proven reachable join the safe list, so later checks can stop at them.
        /// </summary>
        public bool CanRemoveConnector(PCLogisticRoadInstance connector) {
            if (!connector.IsUsedAsAConnector()) {
                return true;
            }

            List<int> mainAvailableRegions = GetRegionsConnectionData(connector.GetStructureInstance()).ConnectedRegions.Where((rID) => PCTerrainGridController.Instance.TerrainRegionAvailabilityController.IsRegionAvailable(rID)).ToList();
            if (mainAvailableRegions.Count <= 1) {
                return true;
            }

            mainAvailableRegions.Remove(1); //always remove capital region as always available
            List<int> safeAvailableRegions = new List<int>() { 1 }; // capital region is always available

            var connectedTile = connector.GetStructureInstance().CenterTile;
            foreach (var region in mainAvailableRegions) {
                // Example: if connector C is the only one beside available region 4 and joins it
                // to region 1, ignoring C's tile gives an empty flood fill for 4, so this returns
                // false.
                if (!IsRegionConnectedWithStartingTerrain(region, connectedTile, ref safeAvailableRegions)) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Tries three routes in order: the goal's own region is available; when
        /// allowReachingFromNeighbors is set, a neighbouring tile's region is available relative to
        /// srcTile's region; or a connector chain starting beside the goal touches such a region.
        /// The goal tile is ignored in that flood fill, so its region is not counted and the chain
        /// is not extended through it.
        /// </summary>
        public bool IsTileReachable(PCTerrainGridTile srcTile, PCTerrainGridTile goalTile, bool checkCamps = false, bool allowReachingFromNeighbors = true) {
            if (goalTile.IsOnAvailableRegion(checkCamps)) {
                return true;
            }

            if (allowReachingFromNeighbors) {
                var neighborRegions = GetRegionsFromNeighborTiles(goalTile);
                for (int i = 0; i < neighborRegions.Count; i++) {
                    var regionID = neighborRegions[i];
                    if (PCTerrainGridController.Instance.TerrainRegionAvailabilityController.IsRegionAvailable(srcTile.RegionAvailabilityID, regionID, checkCamps)) {
                        return true;
                    }
                }
            }

            var neighborConnectors = GetConnectorsFromNeighborTiles(goalTile);
            foreach (var connector in neighborConnectors) {
                RegionsConnectionsData connectedRegionsData = GetRegionsConnectionData(connector, goalTile);
                for (int i = 0; i < connectedRegionsData.ConnectedRegions.Count; i++) {
                    var regionID = connectedRegionsData.ConnectedRegions[i];
                    if (PCTerrainGridController.Instance.TerrainRegionAvailabilityController.IsRegionAvailable(srcTile.RegionAvailabilityID, regionID, checkCamps)) {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Starts a search with fresh visited sets; safeAvailableRegions is the caller's list, so
        /// regions proven here stay safe for its later calls.
        /// </summary>
        private bool IsRegionConnectedWithStartingTerrain(int regionID, PCTerrainGridTile tileToIgnore, ref List<int> safeAvailableRegions) {
            return IsRegionConnectedWithStartingTerrain(regionID, tileToIgnore, new HashSet<PCStructureInstance>(), new List<int>(), safeAvailableRegions);
        }

        /// <summary>
        /// Depth-first search over regions, where two regions are linked when one connector chain
        /// beside the first touches both, with tileToIgnore treated as missing. It returns true as
        /// soon as a chain touches a safe region; on the way back, each region that reached safety
        /// through recursion joins the safe list. alreadyCheckedRegions makes each region entered
        /// at most once.
        /// </summary>
        private bool IsRegionConnectedWithStartingTerrain(int regionID, PCTerrainGridTile tileToIgnore, HashSet<PCStructureInstance> alreadyCheckedDirectConnectors, List<int> alreadyCheckedRegions, List<int> safeAvailableRegions) {
            alreadyCheckedRegions.Add(regionID);
            List<PCLogisticRoadInstance> directConnectors = null;
            if (DirectRegionsConnectors.TryGetValue(regionID, out directConnectors)) {
                foreach (var connector in directConnectors) {
                    if (!alreadyCheckedDirectConnectors.Contains(connector.GetStructureInstance())) {
                        RegionsConnectionsData connectedRegionsData = GetRegionsConnectionData(connector.GetStructureInstance(), tileToIgnore);
                        // Only connectors that first recorded a region are marked; other members
                        // of the same chain can still be picked from another region's list and
                        // flooded again.
                        alreadyCheckedDirectConnectors.UnionWith(connectedRegionsData.DirectConnectors);
                        // Chains touching fewer than two regions link nothing and are skipped.
                        if (connectedRegionsData.ConnectedRegions.Count > 1) {
                            foreach (var connectedRegion in connectedRegionsData.ConnectedRegions) {
                                if (safeAvailableRegions.Contains(connectedRegion)) {
                                    return true;
                                }

                                if (!alreadyCheckedRegions.Contains(connectedRegion)) {
                                    if (IsRegionConnectedWithStartingTerrain(connectedRegion, tileToIgnore, alreadyCheckedDirectConnectors, alreadyCheckedRegions, safeAvailableRegions)) {
                                        if (!safeAvailableRegions.Contains(regionID)) {
                                            safeAvailableRegions.Add(regionID);
                                        }
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            } else {
                // A region with no entry never had a connector registered beside it, so it is
                // treated as not connected.
                Debug.LogWarning("IsRegionConnectedWithStartingTerrain - DirectRegionsConnectors has no regionID: " + regionID);
            }

            return false;
        }

        /// <summary>
        /// Checks the four orthogonal neighbours in x-1, x+1, y-1, y+1 order; tiles without an
        /// active connector add nothing.
        /// </summary>
        private List<PCStructureInstance> GetConnectorsFromNeighborTiles(PCTerrainGridTile tile) {
            List<PCStructureInstance> connectors = new List<PCStructureInstance>();

            void AddConnector(PCStructureInstance connector) {
                if (connector) {
                    connectors.Add(connector);
                }
            }

            AddConnector(GetConnectorFromTile(tile.GlobalIndex_X - 1, tile.GlobalIndex_Y));
            AddConnector(GetConnectorFromTile(tile.GlobalIndex_X + 1, tile.GlobalIndex_Y));
            AddConnector(GetConnectorFromTile(tile.GlobalIndex_X, tile.GlobalIndex_Y - 1));
            AddConnector(GetConnectorFromTile(tile.GlobalIndex_X, tile.GlobalIndex_Y + 1));

            return connectors;
        }

        /// <summary>
        /// Same neighbour order, skipping region 0; the list can repeat an ID when two neighbours
        /// share a region.
        /// </summary>
        private List<int> GetRegionsFromNeighborTiles(PCTerrainGridTile tile) {
            List<int> regions = new List<int>();

            void AddRegion(int regionID) {
                if (regionID > 0) {
                    regions.Add(regionID);
                }
            }

            AddRegion(GetRegionFromTile(tile.GlobalIndex_X - 1, tile.GlobalIndex_Y));
            AddRegion(GetRegionFromTile(tile.GlobalIndex_X + 1, tile.GlobalIndex_Y));
            AddRegion(GetRegionFromTile(tile.GlobalIndex_X, tile.GlobalIndex_Y - 1));
            AddRegion(GetRegionFromTile(tile.GlobalIndex_X, tile.GlobalIndex_Y + 1));

            return regions;
        }

        private int GetRegionFromTile(int x, int y) {
            var tile = PCTerrainGridController.Instance.GetTile(x, y);
            return GetRegionFromTile(tile);
        }

        /// <summary>
        /// A missing tile maps to 0, the value every caller treats as no region.
        /// </summary>
        private int GetRegionFromTile(PCTerrainGridTile tile) {
            return tile?.RegionAvailabilityID ?? 0;
        }

        private int GetHighRegionFromTile(PCTerrainGridTile tile) {
            return tile?.HighRegionAvailabilityID ?? 0;
        }

        private PCStructureInstance GetConnectorFromTile(int x, int y) {
            var tile = PCTerrainGridController.Instance.GetTile(x, y);
            return GetConnectorFromTile(tile);
        }

        /// <summary>
        /// A structure counts when it is a road reporting IsUsedAsAConnector, or a construction
        /// command for a regions-connector road on a region-0 tile whose production has finished.
        /// The platform structure is tried first, so when both qualify the platform one is
        /// returned.
        /// </summary>
        private PCStructureInstance GetConnectorFromTile(PCTerrainGridTile tile) {
            bool CheckStructureIsActiveConnector(PCStructureInstance structure) {
                if (structure.GetStructureType() == EStructureType.Road && (structure.GetStructureContent() as PCLogisticRoadInstance)?.IsUsedAsAConnector() == true) {
                    return true;
                }

                if ((structure.GetStructureContent() as PCConstructionProductionCycleCommand) is PCConstructionProductionCycleCommand command && (command.GetBuildableArchetype() as PCLogisticRoad) is PCLogisticRoad road
                        && road.IsRegionsConnector() && structure.CenterTile.RegionAvailabilityID == 0) {
                    return command.IsProductionFinished;
                }

                return false;
            }

            if (tile != null && tile.TryGetPlatformStructure(out PCStructureInstance platformStructure) && CheckStructureIsActiveConnector(platformStructure)) {
                return platformStructure;
            }

            if (tile != null && tile.TryGetStructure(out PCStructureInstance structure) && CheckStructureIsActiveConnector(structure)) {
                return structure;
            }

            return null;
        }

        [JsonIgnoreSerialization]
        private class RegionsConnectionsData {
            public List<int> ConnectedRegions = new List<int>();
            public HashSet<int> ConnectedHighRegions = new HashSet<int>();
            public HashSet<PCStructureInstance> DirectConnectors = new HashSet<PCStructureInstance>();
        }

        /// <summary>
        /// Flood fill along adjacent connectors: each visited tile contributes its region and high
        /// region, and an active connector on it that is not being deconstructed is pushed; each
        /// popped connector then visits its four neighbours. Example: connectors A and B side by
        /// side on region-0 tiles, A bordering region 2 and B region 7, give [2, 7] starting from A
        /// and [7, 2] from B, since A's neighbours are all visited before B is popped.
        /// </summary>
        private RegionsConnectionsData GetRegionsConnectionData(PCStructureInstance connector, PCTerrainGridTile tileToIgnore = null) {
            // Keeps concurrent calls from sharing VisitedTiles and ConnectorsToCheck, which every
            // run clears.
            lock (this) {
                RegionsConnectionsData connectedRegionsData = new RegionsConnectionsData();
                PCStructureInstance currentConnector = connector;

                void AddTileDataOnPosition(int x, int y) {
                    PCTerrainGridTile tile = PCTerrainGridController.Instance.GetTile(x, y);
                    AddTileData(tile);
                }

                void AddTileData(PCTerrainGridTile tile) {
                    // With the default null tileToIgnore this also skips any null tile returned by
                    // GetTile.
                    if (tileToIgnore == tile || VisitedTiles.Contains(tile)) {
                        return;
                    }

                    VisitedTiles.Add(tile);
                    var regionID = GetRegionFromTile(tile);
                    if (regionID > 0 && !connectedRegionsData.ConnectedRegions.Contains(regionID)) {
                        connectedRegionsData.ConnectedRegions.Add(regionID);
                        // Records the connector being expanded when the region was first seen,
                        // which IsRegionConnectedWithStartingTerrain uses to skip chains already
                        // flooded.
                        connectedRegionsData.DirectConnectors.Add(currentConnector);
                    }

                    var highRegionID = GetHighRegionFromTile(tile);
                    if (highRegionID > 0) {
                        connectedRegionsData.ConnectedHighRegions.Add(highRegionID);
                        // The high region under the current connector's own tile is added too, so
                        // a connector standing on a high region links it with the neighbour's high
                        // region. A connector tile with no high region adds nothing.
                        var ownHighRegionID = GetHighRegionFromTile(currentConnector.CenterTile);
                        if (ownHighRegionID > 0) {
                            connectedRegionsData.ConnectedHighRegions.Add(ownHighRegionID);
                        }
                    }

                    var neighborConnector = GetConnectorFromTile(tile);
                    if (neighborConnector && !neighborConnector.IsDuringDeconstruction()) {
                        ConnectorsToCheck.Push(neighborConnector);
                    }
                }

                void ClearLists() {
                    VisitedTiles.Clear();
                    ConnectorsToCheck.Clear();
                }

                ClearLists();
                // The start tile is visited like any other, so the starting connector, if active
                // and not being deconstructed, pushes itself and is expanded first; if that tile
                // is tileToIgnore nothing is pushed and the result is empty.
                AddTileData(connector.CenterTile);

                while (ConnectorsToCheck.Count > 0) {
                    currentConnector = ConnectorsToCheck.Pop();
                    PCTerrainGridTile tile = currentConnector.CenterTile;
                    AddTileDataOnPosition(tile.GlobalIndex_X - 1, tile.GlobalIndex_Y);
                    AddTileDataOnPosition(tile.GlobalIndex_X + 1, tile.GlobalIndex_Y);
                    AddTileDataOnPosition(tile.GlobalIndex_X, tile.GlobalIndex_Y - 1);
                    AddTileDataOnPosition(tile.GlobalIndex_X, tile.GlobalIndex_Y + 1);
                }

                // Cleared again so no tiles or connectors linger between runs.
                ClearLists();
                return connectedRegionsData;
            }
        }

        /// <summary>
        /// Unsubscribes only when PCGameController allows OnDestroy logic to run, and only from
        /// sources that still exist.
        /// </summary>
        public override void OnDestroy() {
            if (PCGameController.CanExecuteOnDestroyMethod(this)) {
				if (LogisticManager && LogisticManager.GetState()) {
					LogisticManager.GetState().EventLogisticRoadCreated -= OnRoadCreated;
					LogisticManager.GetState().EventLogisticRoadDeconstructing -= OnRoadDeconstructing;
				}

                if (PCTerrainGridController.Instance && PCTerrainGridController.Instance.TerrainRegionAvailabilityController) {
                    PCTerrainGridController.Instance.TerrainRegionAvailabilityController.EventAvailableRegionAdded -= TryToUnlockRegionsConnectedToRegion;
                }
            }

            base.OnDestroy();
        }

        /// <summary>
        /// Rebuilds the region index from the saved Connectors and re-runs unlocking for each one.
        /// </summary>
        public void OnGameLoaded() {
			RecreateDirectRegionsConnectors();
		}

		private void RecreateDirectRegionsConnectors() {
			// The stored dictionary is discarded and rebuilt from the grid's current regions.
			DirectRegionsConnectors.Clear();

			foreach (var connector in Connectors) {
				TryToAddDirectRegionsConnectors(connector);
                TryToUnlockNewRegions(connector);
			}
		}
    }
}
