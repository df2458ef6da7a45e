/*
 * Asset-facing part of a partial interface. It exposes size as width and length or as a
 * Vector2Int, asset id, name, name key and description, icon, prefab and colour, and water-surface
 * placement. Tile groups come with helpers for whether any exist, whether there is a single group,
 * and the first group.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PC
{
    public partial interface IVisibleArchetype
    {
        int GetWidth();
        int GetLength();
        Vector2Int GetSize();
        string GetAssetID();
        string GetName();
        string GetNameKey();
        string GetDescription();
        Sprite GetIcon();
        GameObject GetPrefab();
        Color GetPrimitiveColor();
        bool PrefabUseLegacyWorldScale();
        bool IsOnWaterSurface();
        List<PCTilesDefinitionsGroupInstance> TilesGroups { get; }
        bool HaveTilesGroups();
        bool IsSingleTilesGroups();
        PCTilesDefinitionsGroupInstance GetFirstTilesGroup();
    }
}
