/*
 * Two small accessors: one yields a logistic point, the other a terrain tile.
 */
using PC.TerrainGrid;

namespace PC.Logistics
{
    public interface ILogisticPoint
    {
        PCLogisticPoint LogisticPoint { get; }
    }

    public interface ILogisticPointTile
    {
        PCTerrainGridTile Tile { get; }
    }
}
