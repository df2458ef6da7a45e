/*
 * Splits the terrain grid into numbered regions of connected walkable tiles by flood fill, records
 * which regions are available and which are linked to each other, and answers availability
 * queries. SetRegions must run first: it seeds fills from warehouse and encampment tiles, fills
 * the rest of the grid, computes each region's center tile and then calls SetHighRegions.
 * SetHighRegions groups tiles into height regions whose steps the logistic manager allows, seeding
 * from those centers. SetClosedAreas separately fills areas bounded by walls and gates, starting
 * from marker components in the scene. Unlocked tech tree perks let climbing, camp climbing and
 * swimming pass some checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using Sirenix.OdinInspector;
using UnityEngine;
using Zenject;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace PC.TerrainGrid
{
    public class PCTerrainRegionAvailabilityController : SerializedMonoBehaviour
    {
        [Inject] public PC.TechTree.PCTechTreeManager TechTreeManager { get; set; }
        
        /// <summary>
        /// Next region ID the fill will assign; it starts at 1 because 0 marks unassigned tiles,
        /// and after each successful fill the newest region is RegionIteratorToUse - 1.
        /// </summary>
        [SerializeField] private int RegionIteratorToUse = 1;
        /// <summary>
        /// Next height region ID, advanced like RegionIteratorToUse, so the height region just
        /// filled is HeightIteratorToUse - 1.
        /// </summary>
        [SerializeField] private int HeightIteratorToUse = 1;
        /// <summary>
        /// ID stamped by the next closed-area fill; it is advanced only after a fill succeeds, so
        /// the tiles and ClosedAreas get the same number.
        /// </summary>
        [SerializeField] private int ClosedTerrainIterator = 1;

        /// <summary>
        /// Counts the valid region IDs including separator 0: after three fills it is 4, covering
        /// IDs 0 to 3.
        /// </summary>
        public int RegionsCount => RegionIteratorToUse;
        /// <summary>
        /// For each available region, the set of region IDs linked to it; AddAvailableRegion
        /// creates an entry for an ID before putting that ID in any set.
        /// </summary>
        [SerializeField] private Dictionary<int, HashSet<int>> _AvailableRegions = new();
        /// <summary>
        /// Indexed by region ID: one entry for ID 0 comes from SetRegions and one per successful
        /// fill, so only filled IDs are valid indexes; an entry turns true when the region gets an
        /// entry in _AvailableRegions.
        /// </summary>
        public List<bool> AvailableRegionsMask= new List<bool>();
        /// <summary>
        /// Indexes the mask directly, so an ID outside 0 to RegionsCount - 1 throws instead of
        /// returning false.
        /// </summary>
        public bool IsRegionAvailableAtAll(int regionID)
        {
            return AvailableRegionsMask[regionID];
        }

        /// <summary>
        /// Every region given an entry in _AvailableRegions passes through here, so each such entry
        /// comes with a true mask value and a call to the tile type's static notifier.
        /// </summary>
        private void AddToAvailableRegionsHash(int regionID)
        {
            AvailableRegionsMask[regionID] = true;
            PCTerrainGridTile.OnLastChangeOnGroundEdgeDoneAtFrame();
        }
        
        public IReadOnlyDictionary<int, HashSet<int>> AvailableRegions => _AvailableRegions;
        /// <summary>
        /// Height region IDs marked available by AddAvailableHighRegion.
        /// </summary>
        [SerializeField] private HashSet<int> _AvailableHighRegions = new HashSet<int>();
        
        /// <summary>
        /// Frame of the last AddAvailableHighRegion call, -1 before any; tiles compare their cached
        /// frame with it to know when to refresh. Json.NET skips it.
        /// </summary>
        [JsonIgnore]
        public int AvailableHighRegionsUpdateFrame = -1;

        [SerializeField] private PCTerrainGridController TerrainGridController;
        [SerializeField,Inject] private PCBuildingManager BuildingManager;
        [SerializeField,Inject] private PC.Logistics.PCLogisticManager LogisticManager;
        [Inject] private PCWaterManager WaterManager;
        [Inject] private PCTerrainGridManager TerrainGridManager;
        
        /// <summary>
        /// Region ID to its tiles in fill order; after SetRegions it also holds one empty list for
        /// the pending ID.
        /// </summary>
        private Dictionary<int, LinkedList<PCTerrainGridTile>> _TilesByRegionID;
        /// <summary>
        /// IDs of closed areas that were filled, consulted by IsTerrainClosed.
        /// </summary>
        HashSet<int>ClosedAreas=new HashSet<int>();
        /// <summary>
        /// List that SetAvailabilityRegionID appends to; it must belong to RegionIteratorToUse,
        /// which AddTileListForRegion keeps true after each increment.
        /// </summary>
        private LinkedList<PCTerrainGridTile> CurrentTilesList;
        /// <summary>
        /// Region ID to the region tile nearest the midpoint of its bounding box.
        /// </summary>
        private Dictionary<int, PCTerrainGridTile> _RegionCenters;
        /// <summary>
        /// Raised with the region ID whenever AddAvailableRegion creates a new link, including a
        /// region's first link to itself.
        /// </summary>
        public event Action<int> EventAvailableRegionAdded;

        public IReadOnlyDictionary<int,LinkedList<PCTerrainGridTile>>TilesByRegionID=>_TilesByRegionID;
        public IReadOnlyDictionary<int,PCTerrainGridTile>RegionCenters=>_RegionCenters;

        /// <summary>
        /// Region and height ID meaning unassigned; the region and height fill predicates only take
        /// tiles still carrying it.
        /// </summary>
        public const int SeparatorTerrainID = 0;
        public const int StartingTerrainID = 1;

        /// <summary>
        /// Rebuilds tile lists and centers into new dictionaries and opens the list for the current
        /// RegionIteratorToUse; the stopwatch runs across all steps, so the second logged time
        /// includes the first.
        /// </summary>
        public void SetRegions(bool fromLoad = false)
        {
            Debug.Log("SetRegions");
            _TilesByRegionID = new Dictionary<int, LinkedList<PCTerrainGridTile>>();
            _RegionCenters = new Dictionary<int, PCTerrainGridTile>();
            
            AddTileListForRegion(RegionIteratorToUse);

            Stopwatch watch = new Stopwatch();
            watch.Start();


            // Seed tiles: the logistic tile of each building with a resource warehouse function,
            // the encampment's tile, and the construction tile of each moving building with an
            // encampment function; only regions filled from seeds are marked available here.
            List<PCTerrainGridTile> asignTiles = BuildingManager.GetState().CreatedStructures.BuildingInstances
                .Where(b => b.GetFunctionInstanceByType<PCBuildingFunctionResourceWarehouse>() != null)
                .Select(b => b.LogisticPoint.Tile).ToList();

            if (BuildingManager.GetState().CreatedStructures.EncampmentInstance != null)
            {
                asignTiles.Add(BuildingManager.GetState().CreatedStructures.EncampmentInstance.LogisticPoint.Tile);
            }

            asignTiles.AddRange(BuildingManager.GetState().CreatedStructures.MovingBuildings
                .Where(mb => mb.Building.ContainsFunctionOfType(PCDataBuildingsModesTuple.EFunctionType.Encampment))
                .Select(mb=>mb.ConstructionCommand.LogisticPoint.Tile).ToList());
                
            // Adds the mask entry for separator ID 0 so later appends line up with region IDs.
            for (int i = 0; i < SeparatorTerrainID + 1; i++)
            {
                AvailableRegionsMask.Add(false);
            }
                
            
            foreach (PCTerrainGridTile tile in asignTiles)
            {
                Vector2Int vector2Int = new Vector2Int(tile.GlobalIndex_X, tile.GlobalIndex_Y);
                if (FillRegionIfNotAssigned(vector2Int))
                {
                    // The successful fill already advanced the iterator, so the region just filled
                    // is RegionIteratorToUse - 1; the one-argument AddAvailableRegion links it to
                    // itself.
                    int id = RegionIteratorToUse-1;
                    AddAvailableRegion(id);
                }
            }

            // Puts every walkable tile not yet reached into a new region; these stay unavailable
            // unless PCArchTestController.Instance exists with IgnoreRegionConnection set and the
            // start tile is not deep water.
            for (int i = TerrainGridController.GetMinTileIndexX; i <= TerrainGridController.GetMaxTileIndexX; i++)
            {
                for (int j = TerrainGridController.GetMinTileIndexY; j <= TerrainGridController.GetMaxTileIndexY; j++)
                {
                    Vector2Int position = new Vector2Int(i, j);
                    if (FillRegionIfNotAssigned(position))
                    {
                        if (PCArchTestController.Instance && PCArchTestController.Instance.IgnoreRegionConnection)
                        {
                            if (!TerrainGridController.GetTile(i,j).IsDeepWater())
                            {
                                int id = RegionIteratorToUse-1;
                                AddAvailableRegion(id);
                            }
                        }
                    }
                }
            }

            PCTerrainGridTile.OnLastChangeOnGroundEdgeDoneAtFrame();
            Debug.Log("Setting availability regions: " + watch.ElapsedMilliseconds);
            
            // Needs the finished tile lists, and SetHighRegions needs _RegionCenters, so these
            // calls must stay in this order.
            CalculateRegionCenters();
            Debug.Log("Calculating regions center: " + watch.ElapsedMilliseconds);
            
            SetHighRegions();
            
            watch.Stop();
        }

        /// <summary>
        /// Seeds height fills from each region center before scanning the grid; a height region is
        /// marked available only when its start tile lies on an available region.
        /// </summary>
        public void SetHighRegions()
        {
            Debug.Log("SetHighRegions");

            foreach (KeyValuePair<int, PCTerrainGridTile> keyValuePair in _RegionCenters)
            {
                PCTerrainGridTile tile = keyValuePair.Value;
                Vector2Int vector2Int = tile.GetLogisticPosition();
                if (FillHighRegionIfNotAssigned(vector2Int))
                {
                    if (tile.IsOnAvailableRegion(false, false))
                    {
                        int id = HeightIteratorToUse-1;
                        AddAvailableHighRegion(id);
                    }
                }
            }

            // Then scans the grid bounds for tiles still lacking a height ID, using the same
            // availability test on each fill's start tile.
            for (int i = TerrainGridController.GetMinTileIndexX; i <= TerrainGridController.GetMaxTileIndexX; i++)
            {
                for (int j = TerrainGridController.GetMinTileIndexY; j <= TerrainGridController.GetMaxTileIndexY; j++)
                {
                    Vector2Int position = new Vector2Int(i, j);
                    if (FillHighRegionIfNotAssigned(position))
                    {
                        if (TerrainGridController.UnsafeGetTile(position).IsOnAvailableRegion(false, false))
                        {
                            int id = HeightIteratorToUse-1;
                            AddAvailableHighRegion(id);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each active PCClosedTerrainBlockComponent marks a point inside a closed area; the area
        /// is filled from its tile and the component, not its GameObject, is destroyed so a later
        /// call will not find it again.
        /// </summary>
        public void SetClosedAreas()
        {
            Debug.Log("SetClosedAreas");
            
            var blocks=FindObjectsOfType<PCClosedTerrainBlockComponent>();
            foreach (PCClosedTerrainBlockComponent block in blocks)
            {
                PCTerrainGridTile tile=TerrainGridController.GetTileAtPos(block.transform.position);
                FillClosedArea(tile.GetLogisticPosition());
                Destroy(block);
            }
        }

        /// <summary>
        /// Empties each tile list and drops the references; afterwards TilesByRegionID is null.
        /// </summary>
        private void OnDestroy()
        {
            if (_TilesByRegionID != null)
            {
                foreach (var regionIDAndTiles in _TilesByRegionID)
                {
                    regionIDAndTiles.Value.Clear();
                }

                _TilesByRegionID.Clear();
                _TilesByRegionID = null;
            }

            TerrainGridController = null;
        }

        /// <summary>
        /// For each region, takes the bounding box of tile indexes, its midpoint by integer
        /// division, and the region tile nearest that point, so the center is always a tile of the
        /// region even when the region is concave. Example: X from 2 to 7 and Y from 3 to 4 give
        /// midpoint (4, 3).
        /// </summary>
        private void CalculateRegionCenters()
        {
            foreach (KeyValuePair<int,LinkedList<PCTerrainGridTile>> centers in TilesByRegionID)
            {
                // Skips the empty list kept for the pending region ID.
                if (centers.Value.Count == 0)
                {
                    continue;
                }

                var    currentTile   = centers.Value.First;
                Vector2Int smallestValues = new Vector2Int(currentTile.Value.GlobalIndex_X,currentTile.Value.GlobalIndex_Y);
                Vector2Int   highestValues  = new Vector2Int(currentTile.Value.GlobalIndex_X,currentTile.Value.GlobalIndex_Y);

                currentTile = currentTile.Next;
                while (currentTile != null)
                {
                    // Both bounds start at the first tile, so a value below the minimum cannot
                    // also be above the maximum; else-if gives the same result as two checks.
                    if (currentTile.Value.GlobalIndex_X < smallestValues.x)
                    {
                        smallestValues.x = currentTile.Value.GlobalIndex_X;
                    }else
                    if (currentTile.Value.GlobalIndex_X > highestValues.x)
                    {
                        highestValues.x = currentTile.Value.GlobalIndex_X;
                    }

                    if (currentTile.Value.GlobalIndex_Y < smallestValues.y)
                    {
                        smallestValues.y = currentTile.Value.GlobalIndex_Y;
                    }
                    if (currentTile.Value.GlobalIndex_Y > highestValues.y)
                    {
                        highestValues.y = currentTile.Value.GlobalIndex_Y;
                    }

                    currentTile = currentTile.Next;
                }

                var middleValues = new Vector2Int(smallestValues.x + (highestValues.x - smallestValues.x) / 2,
                    smallestValues.y + (highestValues.y - smallestValues.y) / 2);
            
                // OrderBy keeps list order on ties, so the earliest filled tile among equally near
                // ones wins; it sorts the whole region each time.
                var minTile = centers.Value.OrderBy(t=>Vector2Int.Distance(middleValues,new Vector2Int(t.GlobalIndex_X,t.GlobalIndex_Y) )).First();
                _RegionCenters[centers.Key] = minTile;
            }
        }

         /// <summary>
         /// Dictionary.Add throws if the ID already has a list.
         /// </summary>
         void AddTileListForRegion(int regionID)
         {
             LinkedList<PCTerrainGridTile> tilesList=new LinkedList<PCTerrainGridTile>();
        
             _TilesByRegionID.Add(regionID,tilesList);
             CurrentTilesList = tilesList;
         }
    
         /// <summary>
         /// Fills the area around startPosition, bounded by non-walkable tiles, walls, gates and
         /// tiles already in a closed area, stamping ClosedTerrainIterator on each; only on success
         /// is the ID recorded and the iterator advanced.
         /// </summary>
         private bool FillClosedArea(Vector2Int startPosition)
         {
             var isOpened =IXRANEX.Algorithm.VMFloodFill.ScanLineFloodFill(TerrainGridController.GetMinTileIndexX, TerrainGridController.GetMinTileIndexY, TerrainGridController.GetMaxTileIndexX, TerrainGridController.GetMaxTileIndexY, startPosition,
                 IsInClosedTerrain,
                 SetClosedRegionID);
            
             if (!isOpened) 
                 return false;
            
             ClosedAreas.Add(ClosedTerrainIterator);
             ClosedTerrainIterator++;
             
             PCTerrainGridTile.OnLastChangeOnGroundEdgeDoneAtFrame();
            
             return true;
         }
    
    
         /// <summary>
         /// Closed-area fill predicate: the target must exist, have closed ID 0, be walkable and
         /// hold no structure whose building is a wall or gate; a structure without a building
         /// instance does not block.
         /// </summary>
         private bool IsInClosedTerrain (Vector2Int sourcePosition, Vector2Int targetPosition)
         {
             if (!TerrainGridController.TryGetTile(targetPosition.x, targetPosition.y, out var targetTile))
             {
                 Debug.LogError("Fail - IsTileNotAssignedToAnyRegion " + targetPosition);
                 return false;
             }

             if (targetTile.ClosedTerrainID!=0 || !targetTile.GroundDefinitionAsset.IsWalkable())
             {
                 return false;
             }
        
             return !targetTile.TryGetStructure(out var structureInstance) || !structureInstance.BuildingInstance || ( !structureInstance.BuildingInstance.Building.Asset.Data.IsWall && !structureInstance.BuildingInstance.Building.Asset.Data.IsGate);
         }

         /// <summary>
         /// Stamps the current closed ID, which FillClosedArea advances only after the fill.
         /// </summary>
         private void SetClosedRegionID(Vector2Int position)
         {
             var tile = TerrainGridController.GetTile(position.x, position.y);
             tile.SetClosedTerrainID(ClosedTerrainIterator);
         }
    
         /// <summary>
         /// On success the iterator advances, a false mask entry is appended for the filled ID and
         /// a list is opened for the next ID, so the next fill writes into the matching list.
         /// Example: filling region 1 leaves RegionIteratorToUse at 2, two mask entries and an
         /// empty list for 2.
         /// </summary>
         private bool FillRegionIfNotAssigned(Vector2Int startPosition)
         {
             var isFilled=IXRANEX.Algorithm.VMFloodFill.ScanLineFloodFill(TerrainGridController.GetMinTileIndexX, TerrainGridController.GetMinTileIndexY, TerrainGridController.GetMaxTileIndexX, TerrainGridController.GetMaxTileIndexY, startPosition,
                 IsTileNotAssignedToAnyRegion,
                 SetAvailabilityRegionID);


             if (isFilled)
             {
                 RegionIteratorToUse++;
                 AvailableRegionsMask.Add(false);
                 AddTileListForRegion(RegionIteratorToUse);
                 return true;
             }

             return false;
         }
        
         /// <summary>
         /// Marks a region available and links it to itself.
         /// </summary>
         public void AddAvailableRegion(int regionID)
         {
             AddAvailableRegion(regionID, regionID);
         }

        /// <summary>
        /// Links regionID to srcRegion and to everything srcRegion already reaches, in both
        /// directions, creating entries and mask bits for either ID if missing. Example: with 3
        /// holding {3}, AddAvailableRegion(5, 3) leaves both 3 and 5 holding {3, 5}.
        /// </summary>
        public void AddAvailableRegion(int regionID,int srcRegion)
        {
            if (!_AvailableRegions.TryGetValue(srcRegion, out var currentIDList))
            {
                currentIDList = new HashSet<int>();
                _AvailableRegions.Add(srcRegion, currentIDList);
                AddToAvailableRegionsHash(srcRegion);
            }

            if (!_AvailableRegions.TryGetValue(regionID, out var thisIDList))
            {
                // A new region starts empty and takes a copy of the source's links below, so it can
                // reach everything the source already reaches.
                thisIDList = new HashSet<int>();
                _AvailableRegions.Add(regionID, thisIDList);
                AddToAvailableRegionsHash(regionID);
            }

            // HashSet.Add returns false for an existing link, so repeated calls change nothing and
            // fire no event.
            if (thisIDList.Add(srcRegion))
            {
                thisIDList.Add(regionID);
                thisIDList.UnionWith(currentIDList);

                // Copies the keys because, when the key is srcRegion, _AvailableRegions[key] is
                // currentIDList itself, and changing a set while enumerating it throws.
                var keys = currentIDList.ToArray();
                foreach (int key in keys)
                {
                    _AvailableRegions[key].Add(regionID);
                }

                currentIDList.Add(regionID);

                EventAvailableRegionAdded?.Invoke(regionID);
            }
        }
    
         /// <summary>
         /// Region fill predicate: the target must exist, still have region ID 0 and be walkable;
         /// the source tile is ignored, so regions follow walkability only, not height.
         /// </summary>
         private bool IsTileNotAssignedToAnyRegion (Vector2Int sourcePosition, Vector2Int targetPosition)
         {
             if (!TerrainGridController.TryGetTile(targetPosition.x, targetPosition.y, out var targetTile))
             {
                 Debug.LogError("Fail - IsTileNotAssignedToAnyRegion " + targetPosition);
                 return false;
             }

             return targetTile.RegionAvailabilityID == SeparatorTerrainID && targetTile.GroundDefinitionAsset.IsWalkable();
         }

         /// <summary>
         /// Stamps the current region ID and adds the tile to that region's list, which
         /// CalculateRegionCenters later reads.
         /// </summary>
         private void SetAvailabilityRegionID(Vector2Int position)
         {
             var tile = TerrainGridController.GetTile(position.x, position.y);
             tile.SetAvailabilityRegionID(RegionIteratorToUse);
             CurrentTilesList.AddLast(tile);
         }
         
         /// <summary>
         /// A closed, still locked area overrides every other rule. Otherwise regionID counts as
         /// reachable when srcRegion is available and linked to it, or when the separator or camp
         /// rules allow it; the mask check comes first so the dictionary is indexed only for
         /// regions with an entry.
         /// </summary>
         public bool IsRegionAvailable(int srcRegion, int regionID, bool checkCamps=false, bool allowSeparatorTerrain=false,int closedTerrainID=0)
         {
             if (IsTerrainClosed(closedTerrainID))
                 return false;
             return (IsRegionAvailableAtAll(srcRegion) && _AvailableRegions[srcRegion].Contains(regionID)) || CheckOtherConditionsOfRegionAvailability(regionID, checkCamps, allowSeparatorTerrain);
         }

         /// <summary>
         /// With the default starting iterator of 1, ID 0 never enters ClosedAreas, so the default
         /// closedTerrainID never counts as closed; a recorded area stops counting once the terrain
         /// grid manager state reports it unlocked.
         /// </summary>
         public bool IsTerrainClosed(int closedTerrainID)
         {
             return ClosedAreas.Contains(closedTerrainID) && !TerrainGridManager.GetState().IsTerrainUnlocked(closedTerrainID);
         }

         /// <summary>
         /// Asks only whether the region is available at all, ignoring links to any source region.
         /// </summary>
         public bool IsRegionAvailable(int regionID, bool checkCamps=false, bool allowSeparatorTerrain=false,int closedTerrainID=0)
         {
             if (IsTerrainClosed(closedTerrainID))
                 return false;
             
             return IsRegionAvailableAtAll(regionID) || CheckOtherConditionsOfRegionAvailability(regionID, checkCamps, allowSeparatorTerrain);
         }

         /// <summary>
         /// Separator ID 0 passes only when allowed. With checkCamps, a region also passes if a
         /// scavenger camp or moving building has its logistic point tile there; each collection is
         /// locked while scanned, which only excludes other code locking the same object.
         /// </summary>
         private bool CheckOtherConditionsOfRegionAvailability(int regionID, bool checkCamps, bool allowSeparatorTerrain)
         {
             if (allowSeparatorTerrain && regionID == SeparatorTerrainID)
             {
                 return true;
             }
             
             if (!checkCamps)
                 return false;
             
             PC.Buildings.PCCreatedStructures createdStructures =BuildingManager.GetState().CreatedStructures;
             lock (createdStructures.ScavengersCamps)
             {
                 foreach (PCBuildingInstance campInstance in createdStructures.ScavengersCamps)
                 {
                     if (campInstance.LogisticPoint && campInstance.LogisticPoint.Tile.RegionAvailabilityID == regionID)
                     {
                         return true;
                     }
                 }
             }
             lock (createdStructures.MovingBuildings)
             {
                 foreach (PC.Buildings.PCMovingBuildingInstance campInstance in createdStructures.MovingBuildings) {
                     if (campInstance.LogisticPoint && campInstance.LogisticPoint.Tile.RegionAvailabilityID == regionID)
                     {
                         return true;
                     }
                 }
             }

             return false;
         }

         /// <summary>
         /// IDs of 0 or less are ignored, so the separator is never stored; stamping the frame
         /// makes each tile's cached answer stale on its next check.
         /// </summary>
         public void AddAvailableHighRegion(int id)
         {
             if (id <= 0)
             {
                 return;
             }
             _AvailableHighRegions.Add(id);
             AvailableHighRegionsUpdateFrame = Time.frameCount;
         }

        /// <summary>
        /// Uses the plain FloodFill, not the scanline one; on success only the height iterator
        /// advances, since height regions keep no tile lists.
        /// </summary>
        private bool FillHighRegionIfNotAssigned(Vector2Int startPosition)
        {
            var isFilled = IXRANEX.Algorithm.VMFloodFill.FloodFill(TerrainGridController.GetMinTileIndexX,
                TerrainGridController.GetMinTileIndexY, TerrainGridController.GetMaxTileIndexX,
                TerrainGridController.GetMaxTileIndexY, startPosition,
                IsTileHeightAvailable,
                SetHighAvailability);


            if (isFilled)
            {
                HeightIteratorToUse++;
                return true;
            }
            return false;
        }

    
         /// <summary>
         /// Height fill predicate: the target must exist and have no height ID. The start step,
         /// where source equals target, and a missing source pass; a step inside the same assigned
         /// region passes regardless of height; any other step passes only if the logistic manager
         /// allows the height difference.
         /// </summary>
         private bool IsTileHeightAvailable (Vector2Int sourcePosition, Vector2Int targetPosition)
         {
             if (!TerrainGridController.TryGetTile(targetPosition.x, targetPosition.y, out var targetTile))
             {
                 Debug.LogError("Fail - IsTileNotAssignedToAnyRegion " + targetPosition);
                 return false;
             }

             if (targetTile.HighRegionAvailabilityID != PCTerrainRegionAvailabilityController.SeparatorTerrainID)
             {
                 return false;
             }

             if (sourcePosition == targetPosition)
             {
                 return true;
             }

             if (!TerrainGridController.TryGetTile(sourcePosition.x, sourcePosition.y, out var sourceTile))
             {
                 return true;
             }

             if (sourceTile.RegionAvailabilityID > 0 && targetTile.RegionAvailabilityID == sourceTile.RegionAvailabilityID)
             {
                 return true;
             }

             return LogisticManager.IsHeightDifferenceAllowedToWalk(sourceTile, targetTile);
         }

         private void SetHighAvailability(Vector2Int position)
         {
             var tile = TerrainGridController.GetTile(position.x, position.y);
             tile.SetHighRegionAvailability(HeightIteratorToUse);
         }
         
         /// <summary>
         /// Refreshes the tile's cached answer only when its cache frame differs from
         /// AvailableHighRegionsUpdateFrame and its height ID is above 0. A cached true wins;
         /// otherwise only the unlocked climbing perk for the requested kind of check makes it
         /// true.
         /// </summary>
         public bool IsHighRegionAvailable(PCTerrainGridTile tile, bool isMovementCheck, bool isMovingBuildingCheck=false)
         {
             if (tile.CachedIsHighRegionAvailableByIDFrame != AvailableHighRegionsUpdateFrame && tile.HighRegionAvailabilityID >0)
             {
                 tile.CacheIsHighRegionAvailable(_AvailableHighRegions.Contains(tile.HighRegionAvailabilityID),AvailableHighRegionsUpdateFrame);
             }
                
             if (tile.IsHighRegionAvailableByIDCached)
                 return true;

             // Plain lookups get no perk fallback.
             if (!isMovementCheck && !isMovingBuildingCheck)
                 return false;

             var state=TechTreeManager.GetState();
                  
             return (isMovementCheck && !state.ScavengerClimbingPerk.IsLocked()) || (isMovingBuildingCheck && !state.ScavengerCampClimbingPerk.IsLocked());
         }

        public bool IsDeepWaterReachable()
        {
            return !TechTreeManager.GetState().ScavengerSwimmingPerk.IsLocked();
        }
         /// <summary>
         /// Same rule as the tile overload, but reads _AvailableHighRegions directly without the
         /// per-tile cache.
         /// </summary>
         public bool IsHighRegionAvailable(int id,bool isMovementCheck, bool isMovingBuildingCheck = false)
         {
             if (!_AvailableHighRegions.Contains(id))
             {
                 return ((isMovementCheck && !TechTreeManager.GetState().ScavengerClimbingPerk.IsLocked()) || (isMovingBuildingCheck && !TechTreeManager.GetState().ScavengerCampClimbingPerk.IsLocked()));
             }

             return true;
         }
         public bool IsSwimmingScavengerCampAvailable => !TechTreeManager.GetState().ScavnegerCampWaterPerk.IsLocked();
    }
}
