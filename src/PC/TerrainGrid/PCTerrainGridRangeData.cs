/*
 * Answers whether a grid tile lies within a circular range around an object's footprint on the
 * terrain grid. SetGridCoords turns the footprint into four quarter centers. On an odd-sized axis
 * these coincide; on an even-sized axis they split across the two middle columns or rows.
 * IsInRange picks the quarter that holds the checked tile and measures from that quarter's center
 * to the tile's outer half-tile edge. A shared static instance serves the coordinate-based
 * overload without allocating.
 */
using UnityEngine;
using Zenject;
using IXRANEX;

namespace PC.TerrainGrid
{
    [JsonIgnoreSerialization]
    public class PCTerrainGridRangeData 
    {
        /// <summary>
        /// Shared scratch instance reused by IsInRange(range, gridCoords, ...). Every such call
        /// overwrites its four corners, so a caller that keeps a reference sees them change.
        /// </summary>
        public static PCTerrainGridRangeData StaticHelper = new PCTerrainGridRangeData();
        
        /// <summary>
        /// Four center tiles, one per quarter of the footprint. On an odd-sized axis all four match
        /// the center tile; on an even-sized axis they differ by one.
        /// </summary>
        public Vector2Int CenterLeftTopPosition;
        public Vector2Int CenterLeftBottomPosition;
        public Vector2Int CenterRightTopPosition;
        public Vector2Int CenterRightBottomPosition;

        /// <summary>
        /// SubsystemRegistration runs when play starts, before the first scene loads. The shared
        /// helper is recreated there, so no coordinates carry over between play sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticFieldsOnGameStart()
        {
            StaticHelper = new PCTerrainGridRangeData();
        }

        public PCTerrainGridRangeData()
        {
            
        }

        public PCTerrainGridRangeData(PCWorldObjectGridCoords gridCoords)
        {
            SetGridCoords(gridCoords);
        }
        
        /// <summary>
        /// Example on X: bottom-left x 0 and top-right x 3 give size 4. With center x 2 the left
        /// part is longer (2 &gt; 1), so the left centers move to x 1 and the right centers stay at
        /// 2. With center x 1 the test (1 &gt; 2) fails, so the right centers move to 2. Size 1 or
        /// any odd size leaves all four at the center.
        /// </summary>
        public void SetGridCoords(PCWorldObjectGridCoords gridCoords)
        {
            Vector2Int centerPosition = gridCoords.CenterTileGridPosition;
            Vector2Int topRightGridPosition = gridCoords.TopRightGridPosition;
            Vector2Int bottomLeftGridPosition = gridCoords.BottomLeftGridPosition;
            
            // All four start at the center tile; only even-sized axes are split below.
            CenterLeftTopPosition = centerPosition;
            CenterLeftBottomPosition = centerPosition;
            CenterRightTopPosition = centerPosition;
            CenterRightBottomPosition = centerPosition;

            int centerPositionX = centerPosition.x;
            int centerPositionY = centerPosition.y;
            int bottomLeftGridPositionX = bottomLeftGridPosition.x;
            int bottomLeftGridPositionY = bottomLeftGridPosition.y;
            int topRightGridPositionX = topRightGridPosition.x;
            int topRightGridPositionY = topRightGridPosition.y;
            
            int gridSizeX = topRightGridPositionX - bottomLeftGridPositionX + 1;
            int gridSizeY = topRightGridPositionY - bottomLeftGridPositionY + 1;

            if (gridSizeX > 1 && gridSizeX % 2 == 0)
            {
                if (centerPositionX - bottomLeftGridPositionX > topRightGridPositionX - centerPositionX)
                {
                    CenterLeftTopPosition.x--;
                    CenterLeftBottomPosition.x--;
                }
                else
                {
                    CenterRightTopPosition.x++;
                    CenterRightBottomPosition.x++;
                }
            }

            // Same rule on Y: a longer lower part moves the bottom centers down; otherwise the top
            // centers move up.
            if (gridSizeY > 1 && gridSizeY % 2 == 0)
            {
                if (centerPositionY - bottomLeftGridPositionY > topRightGridPositionY - centerPositionY)
                {
                    CenterLeftBottomPosition.y--;
                    CenterRightBottomPosition.y--;
                }
                else
                {
                    CenterRightTopPosition.y++;
                    CenterLeftTopPosition.y++;
                }
            }
        }
        
        /// <summary>
        /// Unknown quarter values fall back to the top-left center.
        /// </summary>
        public Vector2Int GetCenterPosition(RangeQuarter quarter)
        {
            switch (quarter)
            {
                case RangeQuarter.TopLeft: return CenterLeftTopPosition;
                case RangeQuarter.TopRight: return CenterRightTopPosition;
                case RangeQuarter.BottomLeft: return CenterLeftBottomPosition;
                case RangeQuarter.BottomRight: return CenterRightBottomPosition;
                default: return CenterLeftTopPosition;
            }
        }
        
        /// <summary>
        /// Only the right-top center is compared, because it holds the larger x and the larger y of
        /// any split. A tile at or right of its column counts as right, and a tile at or above its
        /// row counts as top. Example: centers at x 1/2 and y 1/2 with tile (2,1) give BottomRight.
        /// </summary>
        private static RangeQuarter FindPositionQuarterInRange(PCTerrainGridRangeData centersPositions, Vector2Int positionToCheck)
        {
            if (positionToCheck.x >= centersPositions.CenterRightTopPosition.x)
            {
                if (positionToCheck.y >= centersPositions.CenterRightTopPosition.y)
                {
                    return RangeQuarter.TopRight;
                }
                else
                {
                    return RangeQuarter.BottomRight;
                }
            }
            else
            {
                if (positionToCheck.y >= centersPositions.CenterRightTopPosition.y)
                {
                    return RangeQuarter.TopLeft;
                }
                else
                {
                    return RangeQuarter.BottomLeft;
                }
            }
        }

        public static bool IsInQuarterRange(RangeQuarter quarter, Vector2Int centerPosition, float range, Vector2Int positionToCheck, float minRange = 0)
        {
            return IsInQuarterRange(quarter, centerPosition.x, centerPosition.y, range, positionToCheck.x, positionToCheck.y, minRange);
        }

        /// <summary>
        /// Moves the checked tile half a tile further from the center, in the quarter's direction,
        /// on each axis where it differs from the center, so distance is measured to the tile's
        /// outer edge. Example with center (5,5), range 3 and TopRight: tile (7,6) becomes
        /// (7.5,6.5), and 6.25+2.25=8.5 ≤ 9, so it is inside. Tile (8,5) becomes (8.5,5), and 12.25
        /// &gt; 9, so it is outside. The shift follows the quarter argument, not where the tile
        /// actually lies.
        /// </summary>
        public static bool IsInQuarterRange(RangeQuarter quarter, int centerPositionX, int centerPositionY, float range, int positionToCheckX, int positionToCheckY, float minRange = 0)
        {
            float checkToRangePositionX = positionToCheckX;
            float checkToRangePositionY = positionToCheckY;
            
            switch (quarter)
            {
                case RangeQuarter.TopLeft:
                    if (centerPositionX != positionToCheckX)
                    {
                        checkToRangePositionX -= 0.5f;
                    }
                    if (centerPositionY != positionToCheckY)
                    {
                        checkToRangePositionY += 0.5f;
                    }
                    break;
                case RangeQuarter.TopRight:
                    if (centerPositionX != positionToCheckX)
                    {
                        checkToRangePositionX += 0.5f;
                    }
                    if (centerPositionY != positionToCheckY)
                    {
                        checkToRangePositionY += 0.5f;
                    }
                    break;
                case RangeQuarter.BottomLeft:
                    if (centerPositionX != positionToCheckX)
                    {
                        checkToRangePositionX -= 0.5f;
                    }
                    if (centerPositionY != positionToCheckY)
                    {
                        checkToRangePositionY -= 0.5f;
                    }
                    break;
                case RangeQuarter.BottomRight:
                    if (centerPositionX != positionToCheckX)
                    {
                        checkToRangePositionX += 0.5f;
                    }
                    if (centerPositionY != positionToCheckY)
                    {
                        checkToRangePositionY -= 0.5f;
                    }
                    break;
                default: break;
            }
            
            return CheckIsInRange(centerPositionX, centerPositionY, range, checkToRangePositionX, checkToRangePositionY, minRange);
        }
        
        /// <summary>
        /// Compares squared distances, so no square root is needed. Beyond range, a position still
        /// counts as inside when IsAlmostEqual holds. Within range, it is rejected only when closer
        /// than minRange and not almost equal to it, so the default minRange 0 accepts every
        /// position inside range.
        /// </summary>
        private static bool CheckIsInRange(float centerPositionX, float centerPositionY, float range, float positionToCheckX, float positionToCheckY, float minRange)
        {
            float deltaX = positionToCheckX - centerPositionX;
            float deltaY = positionToCheckY - centerPositionY;
            float deltaMagnitude = deltaX * deltaX + deltaY * deltaY;
            float rangeMagnitude = range * range;
            if (deltaMagnitude > rangeMagnitude)
            {
                return deltaMagnitude.IsAlmostEqual(rangeMagnitude);
            }

            float minRangeMagnitude = minRange * minRange;
            return !(deltaMagnitude < minRangeMagnitude) || deltaMagnitude.IsAlmostEqual(minRangeMagnitude);
        }

        /// <summary>
        /// Reuses StaticHelper instead of allocating, and overwrites whatever corners it held.
        /// </summary>
        public static bool IsInRange(float range, PCWorldObjectGridCoords gridCoords, Vector2Int positionToCheck)
        {
            PCTerrainGridRangeData rangeData = StaticHelper;
            rangeData.SetGridCoords(gridCoords);
            return IsInRange(range, rangeData, positionToCheck);
        }
        
        /// <summary>
        /// rangeData must already hold corners set by SetGridCoords; an instance built with the
        /// empty constructor has all corners at (0,0).
        /// </summary>
        public static bool IsInRange(float range, PCTerrainGridRangeData rangeData, Vector2Int positionToCheck)
        {
            RangeQuarter quarter = FindPositionQuarterInRange(rangeData, positionToCheck);
            return IsInQuarterRange(quarter, rangeData.GetCenterPosition(quarter), range, positionToCheck);
        }
        
        /// <summary>
        /// Inclusive Euclidean test between the center tiles only; footprint extent is ignored.
        /// Example: centers (0,0) and (3,4) are 5 apart, so ranges 2 and 3 overlap while ranges 2
        /// and 2 do not.
        /// </summary>
        public static bool IsRangesOverlapping(PCWorldObjectGridCoords rangeOwnerCoords, int ownerRange, PCWorldObjectGridCoords targetCoords, int targerRange)
        {
            return Vector2.Distance(rangeOwnerCoords.CenterTileGridPosition, targetCoords.CenterTileGridPosition) <= ownerRange + targerRange;
        }
        
        /// <summary>
        /// Same test with a bare tile position as the target.
        /// </summary>
        public static bool IsRangesOverlapping(PCWorldObjectGridCoords rangeOwnerCoords, int ownerRange, Vector2Int targetPosition, int targerRange)
        {
            return Vector2.Distance(rangeOwnerCoords.CenterTileGridPosition, targetPosition) <= ownerRange + targerRange;
        }
        
        /// <summary>
        /// Quarters of a footprint as used by GetCenterPosition and IsInQuarterRange; top means
        /// larger y and right means larger x.
        /// </summary>
        public enum RangeQuarter
        {
            TopLeft,
            TopRight,
            BottomLeft,
            BottomRight,
        }
    }
}
