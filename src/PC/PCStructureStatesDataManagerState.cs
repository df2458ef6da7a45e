/*
 * Keeps, per structure state, a list of structure groups and maintains them as structures gain or
 * lose that state. Adding offers the structure to every group of the state, creates a new group if
 * none accepts, and merges all accepting groups into the first, since the structure links them.
 * Removing rebuilds the affected group: it is emptied, reseeded with one former member, and the
 * rest go back through the add path so they regroup by neighbourhood.
 */
#region

using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;

#endregion

namespace PC
{
public class PCStructureStatesDataManagerState : VMSerializableScriptableObject
{
    [SerializeField]
    private Dictionary<PCStructureStateData.StructureState, List<PCStructureStateGroup>> StateGroups = new();

    public override void OnDestroy()
    {
        base.OnDestroy();

        StateGroups?.Clear();
        StateGroups = null;
    }

    public void AddStructureToStateGroup(PCStructureInstance structureInstance,
        PCStructureStateData.StructureState state, PCStructureStateGroup.EGroupingMethod groupingMethod =
            PCStructureStateGroup.EGroupingMethod.Neighbor)
    {
        // The list for a state is created on first use.
        if (!StateGroups.TryGetValue(state, out var stateGroups))
        {
            stateGroups = new List<PCStructureStateGroup>();
            StateGroups[state] = stateGroups;
        }

        var groupsToMerge = new List<PCStructureStateGroup>();

        // The structure is added to every group that accepts it, so until the merge below it can
        // sit in several groups.
        foreach (var group in stateGroups)
        {
            if (group.TryAddStructure(structureInstance, groupingMethod))
            {
                groupsToMerge.Add(group);
            }
        }

        if (groupsToMerge.Count == 0)
        {
            var newGroup = GenericFactory.Create<PCStructureStateGroup>(this).Initialize(structureInstance, state);

            stateGroups.Add(newGroup);
            return;
        }

        // For example, if groups A, B and C all accept, B and C are dropped from the list and
        // merged into A. Each is dropped before MergeGroup destroys it, so the list never holds a
        // destroyed group.
        if (groupsToMerge.Count > 1)
        {
            for (var i = 1; i < groupsToMerge.Count; i++)
            {
                stateGroups.Remove(groupsToMerge[i]);
                groupsToMerge[0].MergeGroup(groupsToMerge[i]);
            }
        }
    }

    public void RemoveStructureFromStateGroup(PCStructureInstance structureInstance,
        PCStructureStateData.StructureState state, PCStructureStateGroup.EGroupingMethod groupingMethod =
            PCStructureStateGroup.EGroupingMethod.Neighbor)
    {
        if (!StateGroups.TryGetValue(state, out var stateGroups))
        {
            return;
        }

        PCStructureStateGroup groupToRemoveFrom = null;

        foreach (var group in stateGroups)
        {
            if (group.TryRemoveStructure(structureInstance))
            {
                groupToRemoveFrom = group;
                break;
            }
        }

        // Unity null test; the structure was in no group of this state, so nothing changes.
        if (!groupToRemoveFrom)
        {
            return;
        }

        // Copied before ClearStructures empties the live set this collection exposes.
        var structuresToProcess = groupToRemoveFrom.StructureInstances.ToList();

        groupToRemoveFrom.ClearStructures();

        if (structuresToProcess.Count == 0)
        {
            // The group is now empty, so we can remove it.
            stateGroups.Remove(groupToRemoveFrom);
            DestroyImmediate(groupToRemoveFrom);
            return;
        }

        // For example, removing B from {A, B, C} leaves [A, C] in set order. A reseeds this group,
        // and C is re-added, landing in a new group if it is not a neighbour of A.
        groupToRemoveFrom.Initialize(structuresToProcess[0], state);

        for (var i = 1; i < structuresToProcess.Count; i++)
        {
            AddStructureToStateGroup(structuresToProcess[i], state, groupingMethod);
        }
    }

    /// <summary>
    /// Scans groups of every state and returns true if the structure is a non-main member of any
    /// one, even if it is the main of a group for another state.
    /// </summary>
    public bool IsStructureInGroupAndNotMain(PCStructureInstance structureInstance)
    {
        foreach (var (key, value) in StateGroups)
        {
            foreach (var group in value)
            {
                if (group.MainStructure == structureInstance)
                {
                    continue;
                }

                if (group.StructureInstances.Contains(structureInstance))
                {
                    return true;
                }
            }
        }

        return false;
    }
}
}
