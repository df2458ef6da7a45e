/*
 * Groups the structure instances that share one structure state and picks one member as the main
 * structure, which alone gets the state's visual added and removed refresh events. A structure
 * joins only when the grouping test passes, which here means being a neighbour of a current
 * member. Adding re-picks the main, while removal only clears the main if it was the removed
 * member, so the caller must re-pick it afterwards. Merging moves another group's members into
 * this one and destroys the other group.
 */
#region

using System.Collections.Generic;
using System.Linq;
using PC.Logistics;
using Sirenix.Utilities;
using UnityEngine;
using IXRANEX;

#endregion

namespace PC
{
public class PCStructureStateGroup : VMSerializableScriptableObject
{
    /// <summary>
    /// A HashSet ignores duplicate adds, and its enumeration order is not guaranteed, so "first"
    /// member below means whichever member the set yields first.
    /// </summary>
    [SerializeField]
    private HashSet<PCStructureInstance> _StructureInstances = new();

    [SerializeField]
    private PCStructureStateData.StructureState RelatedState;

    public IReadOnlyCollection<PCStructureInstance> StructureInstances => _StructureInstances;

    [field: SerializeField]
    public PCStructureInstance MainStructure { get; private set; }

    /// <summary>
    /// Seeds the group with one structure, which becomes the main because it is the only member,
    /// and returns this so it can be chained after creation.
    /// </summary>
    public PCStructureStateGroup Initialize(
        PCStructureInstance initStructure, PCStructureStateData.StructureState relatedState)
    {
        RelatedState = relatedState;
        _StructureInstances.Add(initStructure);
        RefreshMainStructure();

        return this;
    }

    // Determines which structure should be bound to the group.
    public void RefreshMainStructure()
    {
        var newMainBuilding = _StructureInstances.FirstOrDefault();

        // Nothing changed.
        if (newMainBuilding == MainStructure)
        {
            return;
        }

        ClearMainStructure();

        // Unity's null test; an empty set yields null here, and the group is then left with no
        // main.
        if (!newMainBuilding)
        {
            return;
        }

        // Special case for construction production cycle.
        // The group is associated with the structure that has completed the most recent construction requests.
        if (newMainBuilding.GetStructureContent() is IConstructionProductionCycleProvider)
        {
            // OrderBy is ascending, so this picks the member whose first listed request has the
            // lowest CreationTime. For example, times 50 and 20 pick the 20 member. Members
            // without a provider or without requests get long.MaxValue and sort last, and ties
            // keep set order.
            newMainBuilding = _StructureInstances.OrderBy(s =>
                {
                    var constructionProvider = s.GetStructureContent() as IConstructionProductionCycleProvider;

                    if (constructionProvider == null)
                    {
                        return long.MaxValue;
                    }

                    var constructionRequestProvider = constructionProvider.ConstructionRequestProvider;

                    var mostRecentRequest = constructionRequestProvider.Requests.FirstOrDefault();

                    if (mostRecentRequest == null)
                    {
                        return long.MaxValue;
                    }

                    return mostRecentRequest.CreationTime;
                })
                .First();
        }

        MainStructure = newMainBuilding;
        // ClearMainStructure has already raised the removed event on the previous main, so only
        // the new main shows the state.
        MainStructure.StatesManager.InvokeStateAddedVisualRefreshEvent(RelatedState);
    }

    public bool TryAddStructure(PCStructureInstance structureInstance, EGroupingMethod groupingMethod)
    {
        var addStructureInGroup = false;

        // Only Neighbor can set the flag, so any other method rejects the structure.
        if (groupingMethod == EGroupingMethod.Neighbor)
        {
            addStructureInGroup = structureInstance.IsNeighbour(_StructureInstances);
        }

        if (!addStructureInGroup)
        {
            return false;
        }

        _StructureInstances.Add(structureInstance);

        RefreshMainStructure();

        return true;
    }

    public bool TryRemoveStructure(PCStructureInstance structureInstance)
    {
        if (!_StructureInstances.Remove(structureInstance))
        {
            // Not in the group.
            return false;
        }

        // The main is cleared but not re-picked here; the data manager state calls ClearStructures
        // and then Initialize to rebuild the group.
        if (MainStructure == structureInstance)
        {
            ClearMainStructure();
        }

        return true;
    }

    public void MergeGroup(PCStructureStateGroup groupToMerge)
    {
        // Set union drops duplicates, and this group's main is not re-picked.
        _StructureInstances.AddRange(groupToMerge._StructureInstances);

        // Clearing first fires the removed event on the other group's main before that group is
        // destroyed.
        groupToMerge.ClearStructures();

        DestroyImmediate(groupToMerge);
    }

    public void ClearStructures()
    {
        ClearMainStructure();

        _StructureInstances.Clear();
    }

    private void ClearMainStructure()
    {
        if (MainStructure == null)
        {
            return;
        }

        // Raise the removed event while the reference is still set, then drop it.
        MainStructure.StatesManager.InvokeStateRemovedVisualRefreshEvent(RelatedState);
        MainStructure = null;
    }

    public enum EGroupingMethod
    {
        Neighbor
    }
}
}
