/*
 * Holds the asset-configured map from each structure state to its state data and answers lookups
 * by state. Missing states give false or an empty name rather than an error.
 */
#region

using System.Collections.Generic;
using UnityEngine;

#endregion

namespace PC
{
[CreateAssetMenu(fileName = "PCStructureStatesDataManager", menuName = "PC/Structure/Structure States Data Manager")]
public class PCStructureStatesDataManager : PCManagerWithState<PCStructureStatesDataManagerState>
{
    [SerializeField]
    private Dictionary<PCStructureStateData.StructureState, PCStructureStateData> _BuildingStatesData =
        new();

    public IReadOnlyDictionary<PCStructureStateData.StructureState, PCStructureStateData> BuildingStatesData =>
        _BuildingStatesData;

    public bool TryGetStateData(
        PCStructureStateData.StructureState type, out PCStructureStateData data)
    {
        data = null;

        return BuildingStatesData.TryGetValue(type, out data);
    }

    public string TryGetStateName(PCStructureStateData.StructureState type)
    {
        PCStructureStateData data = null;

        if (BuildingStatesData.TryGetValue(type, out data))
        {
            return data.GetCachedLocalizedName();
        }

        // No entry for the state yields an empty string, so callers show a blank name instead of
        // failing.
        return "";
    }
}
}
