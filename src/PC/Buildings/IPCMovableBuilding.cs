/*
 * Read-only view of a building that reports its definition, a visual position separate from that
 * definition, and whether construction is still in progress.
 */
using PC.Actors;
using PC.GameEvents;
using PC.TerrainGrid;
using UnityEngine;

namespace PC.Buildings
{
    public interface IPCMovableBuilding
    {
        PCBuilding Building { get; }
        Vector3 VisualPosition { get; }
        bool IsDuringConstruction { get; }
    }
}
