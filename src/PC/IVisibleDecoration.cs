/*
 * Instantiates a decoration prefab at a position with a rotation index and scale bonus, and
 * assigns it to a tile.
 */
using UnityEngine;

namespace PC
{
    public interface IVisibleDecoration
    {
        GameObject InstantiatePrefab(Vector3 visualPosition, int rotationIndex, float visualScaleBonus);
        void AssignToTile();
    }
}
