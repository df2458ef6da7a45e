using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;

namespace PC.TerrainGrid
{
    // Class is one instance of controller and ensures that all call of 'GetTilesInRangeCollection' are correct, because main function uses temp field values
    [JsonIgnoreSerialization]
    public class PCTerrainGridTilesInRangeChecker
    {
        private PCTerrainGridController TerrainGridController;

        private List<PCTerrainGridTile> _TilesInRangeCollection_Temp = new();
        
        /// <summary>
        /// The key holds the range, the min range, and the size of the center footprint, but not
        /// its position. A cached shape is moved to a new center by offsetting it from its stored
        /// bottom-left corner. The stop function is not part of the key.
        /// </summary>
        private Dictionary<(float range, float minRange, int rangeDirX_XY, int rangeDirY_XY), (Vector2Int centerPosition, List<PCTerrainGridTile> tilesList)> _CachedResults = new();

        //======================================================================================

        #region Private main variables - Not Thread Safe

        private System.Func<PCTerrainGridTile, bool> StopFunction;

        private bool IsStopFunction = false;
        
        private PCTerrainGridRangeData CalculatedCenterPositions;
        
        private int CenterLeftTopPosition_X;
        private int CenterLeftTopPosition_Y;

        private int CenterLeftBottomPosition_X;
        private int CenterLeftBottomPosition_Y;

        private int CenterRightTopPosition_X;
        private int CenterRightTopPosition_Y;

        private int CenterRightBottomPosition_X;
        private int CenterRightBottomPosition_Y;

        private float Range;
        private float MinRange;
        
        private bool InverseMode = false;
        
        private bool WasSomeTileOutOfBounds = false;
        
        #endregion

        //======================================================================================
        
        public PCTerrainGridTilesInRangeChecker(PCTerrainGridController terrainGridController)
        {
            TerrainGridController = terrainGridController;
            CalculatedCenterPositions = new PCTerrainGridRangeData();
        }

        public void Dispose()
        {
            _TilesInRangeCollection_Temp = null;
            _CachedResults = null;
        }
        
        public IReadOnlyList<PCTerrainGridTile> GetTilesInRangeCollection(float range, PCWorldObjectGridCoords gridCoords, float minRange = 0f, System.Func<PCTerrainGridTile, bool> stopFunction = null, bool inverseMode = false)
        {
            // Clean previous data
            _TilesInRangeCollection_Temp.Clear();
            
            // Set variables which can be changed during process (I accept that we have time to do this in this method (time between its start and end))
            Range = range;
            MinRange = minRange;
            InverseMode = inverseMode;
            // If the area crossed the map edge, the result is clipped, so it is never cached.
            // Otherwise a shape cached near an edge would be missing tiles elsewhere.
            WasSomeTileOutOfBounds = false; // This variable invalidate result set. If we have some incorrect value in results, we don't add results into cache
            IsStopFunction = stopFunction != null;
            StopFunction = stopFunction; // Null is safe
            CalculatedCenterPositions.SetGridCoords(gridCoords); // Set main start points
            
            CenterLeftTopPosition_X = CalculatedCenterPositions.CenterLeftTopPosition.x;
            CenterLeftTopPosition_Y = CalculatedCenterPositions.CenterLeftTopPosition.y;

            CenterLeftBottomPosition_X = CalculatedCenterPositions.CenterLeftBottomPosition.x;
            CenterLeftBottomPosition_Y = CalculatedCenterPositions.CenterLeftBottomPosition.y;

            CenterRightTopPosition_X = CalculatedCenterPositions.CenterRightTopPosition.x;
            CenterRightTopPosition_Y = CalculatedCenterPositions.CenterRightTopPosition.y;

            CenterRightBottomPosition_X = CalculatedCenterPositions.CenterRightBottomPosition.x;
            CenterRightBottomPosition_Y = CalculatedCenterPositions.CenterRightBottomPosition.y;

            var cacheKey = GetTupleForCurrentSetting();
            
            var wasStopped = false;

            // A cache hit replays the stored tiles in order, or in reverse for inverse mode, so a
            // stop function sees them in the same order as a fresh scan.
            if (TryGetFromCache(cacheKey, out var wasFail))
                wasStopped = !wasFail;
            else
            {
                wasStopped = CheckPositions();

                // Only full, unstopped scans in normal mode are cached. A scan cut short by the stop
                // function would store a partial shape, and an inverse scan would store reversed order.
                if (!WasSomeTileOutOfBounds && wasStopped && !InverseMode) 
                    CachedResult(cacheKey);
            }

            return _TilesInRangeCollection_Temp;
        }

        private (float range, float minRange, int rangeDirX_XY, int rangeDirY_XY) GetTupleForCurrentSetting()
        {
            return (Range, MinRange, CenterRightTopPosition_X - CenterLeftBottomPosition_X, CenterRightTopPosition_Y - CenterLeftBottomPosition_Y);
        }
        
        private bool TryGetFromCache((float range, float minRange, int rangeDirX_XY, int rangeDirY_XY) key, out bool wasFail)
        {
            wasFail = false;
            
            if (_CachedResults.TryGetValue(key, out var result))
            {
                // The offset between the current and cached bottom-left corner. For example, a
                // cached corner of (10,10) and a current corner of (13,8) gives diff (3,-2),
                // applied to every stored tile.
                var diffX = CenterLeftBottomPosition_X - result.centerPosition.x;
                var diffY = CenterLeftBottomPosition_Y - result.centerPosition.y;
                
                var revealedTilesThisCall = result.tilesList;
                var count = revealedTilesThisCall.Count;
                
                if (InverseMode)
                {
                    for (int i = count - 1; i >= 0; i--)
                    {
                        var tile = revealedTilesThisCall[i];
                        // A replayed tile outside the map is skipped, not counted as a failure.
                        // Only the stop function ends the replay.
                        if (!TryAddTileToRangeCollection(tile.GlobalIndex_X + diffX, tile.GlobalIndex_Y + diffY))
                        {
                            wasFail = true;
                            break;
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < count; i++)
                    {
                        var tile = revealedTilesThisCall[i];
                        if (!TryAddTileToRangeCollection(tile.GlobalIndex_X + diffX, tile.GlobalIndex_Y + diffY))
                        {
                            wasFail = true;
                            break;
                        }
                    }
                }

                return true;
            }

            return false;
        }
        
        private void CachedResult((float range, float minRange, int rangeDirX_XY, int rangeDirY_XY) key)
        {
            // Stores a copy, because the temp list is cleared on the next call.
            _CachedResults.Add(key, (CalculatedCenterPositions.CenterLeftBottomPosition, _TilesInRangeCollection_Temp.ToList()));
        }

        private bool CheckPositions()
        {
            // The small epsilon keeps a range such as 2.9999998 from truncating to 2. It is the
            // largest offset from the corner checked on each axis.
            int diffRangeDir = (int) (Range + 0.000001f); // Diff_RangeDir right now mean length of segment on left-top (or right bottom) side on a tile in range zone. Need some valid value to check if can stop

            if (InverseMode)
            {
                for (int x = diffRangeDir; x >= 0; x--) // Follow directions on X and Y positive direction
                {
                    for (int y = diffRangeDir; y >= 0; y--) // Follow directions on Y and X positive direction
                    {
                        if (!CheckIsPositionInRange(x, y, Range, MinRange))
                            return false;
                    }
                }
            }
            else
            {
                for (int y = 0; y <= diffRangeDir; y++) // Follow directions on X and Y positive direction
                {
                    for (int x = 0; x <= diffRangeDir; x++) // Follow directions on Y and X positive direction
                    {
                        // x and y are swapped here, so the outer loop steps the x offset. Together
                        // with the reversed inverse loops, this sets the order in which tiles are
                        // added.
                        if (!CheckIsPositionInRange(y, x, Range, MinRange))
                            return false;
                    }
                }
            }
            
            // This algorithm starts from bottom left tile of range zone and goes with diff from left bottom corner. We can say that we start to check from Center bottom left
            // Why is 2x check_if_position_under_index for virtual grid array, because we have two sides from center following two directions (We could have dir= X(left) + Y(bottom), X(left) + Y(top))
            // But we can just subtract from center bottom left -> SubtractXPosition and SubtractYPosition
            // For X+(right) + Y+ (top) im going following direction to SUM with diffX and diffY

            // Additional two directions are helper directions from horizontal and vertical directions. Limits prevent cross sending
            
            return true;
        }

        private bool CheckIsPositionInRange(int x, int y, float range, float minRange)
        {
            var subtractXPosition = CenterLeftBottomPosition_X - x;
            var subtractYPosition = CenterLeftBottomPosition_Y - y;

            // Position outside range zone is skipped
            if (!PCTerrainGridRangeData.IsInQuarterRange(PCTerrainGridRangeData.RangeQuarter.BottomLeft, CenterLeftBottomPosition_X, CenterLeftBottomPosition_Y, range, subtractXPosition, subtractYPosition, minRange))
                return true;

            if (!TryAddTileToRangeCollection(subtractXPosition, subtractYPosition)) 
                return false; // this position is in range. Register tile to collection
            
            // Go on band y direction
            var sumYPosition = CenterLeftTopPosition_Y + y;
            // Mirrored positions that land on the same tile, which happens on the center axis when
            // the footprint is one tile wide, are added only once.
            if (subtractYPosition != sumYPosition) 
                if (!TryAddTileToRangeCollection(CenterLeftTopPosition_X - x, sumYPosition))
                    return false;

            // Go on band x direction
            var sumXPosition = CenterRightTopPosition_X + x;
            
            if (subtractXPosition != sumXPosition)
            {
                var sumYPositionRight = CenterRightTopPosition_Y + y;

                if (!TryAddTileToRangeCollection(sumXPosition, sumYPositionRight))
                    return false;

                var subtractYPositionRight = CenterRightBottomPosition_Y - y;
                
                if (sumYPositionRight != subtractYPositionRight)
                    if (!TryAddTileToRangeCollection(CenterRightBottomPosition_X + x, subtractYPositionRight))
                        return false;
            }

            return true;
        }

        private bool TryAddTileToRangeCollection(int x, int y)
        {
            if (!TerrainGridController.TryGetTile(x, y, out var temp))
            {
                WasSomeTileOutOfBounds = true;
                // An off-map position is skipped and marks the result as not cacheable. It never
                // stops the scan.
                return true;
            }

            _TilesInRangeCollection_Temp.Add(temp);

            // The tile is added before the stop test, so the tile that triggers the stop is the
            // last one in the result.
            if (IsStopFunction && StopFunction.Invoke(temp))
                return false;

            return true;
        }
    }
}
