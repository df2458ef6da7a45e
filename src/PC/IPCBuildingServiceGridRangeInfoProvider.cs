/*
 * For one building service, returns its active-range tiles and full-range tiles as separate lists,
 * plus its range data.
 */
using System.Collections.Generic;
using PC.TerrainGrid;

namespace PC
{
    public interface IPCBuildingServiceGridRangeInfoProvider
    {
        List<PCTerrainGridTile> GetServiceActiveRangeTiles(PCBuildingService service);
        List<PCTerrainGridTile> GetServiceFullRangeTiles(PCBuildingService service);
        PCBuildingRange.RangeData GetServiceRangeData(PCBuildingService service);
    }    
}
