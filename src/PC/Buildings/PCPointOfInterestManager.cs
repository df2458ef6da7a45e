/*
 * Manager asset for points of interest: it exposes its single asset set to the shared asset set
 * code, raises an event when a point of interest is found, and reloads the set's data on request.
 * Initialize sets the parent before initializing the state with this manager, so it has to run
 * before the state is used.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;

namespace PC.Buildings
{
    [CreateAssetMenu(fileName = "PCPointOfInterestManager", menuName = "PC/Buildings/PointsOfInterest/" + nameof(PCPointOfInterestManager))]
    public class PCPointOfInterestManager : PCManagerWithState<PCPointOfInterestManagerState>, IModableManager
    {
        [SerializeField] public PCPointOfInterestAssetSet PointOfInterestAssetSet { get; private set; }
        
        public override List<VMAbstractAssetSet> GetAssetSets()
        {
            return new List<VMAbstractAssetSet> { PointOfInterestAssetSet };
        }

        public event Action<PCPointOfInterestInstance> EventPointOfInterestFound;

        public void Initialize(VMScriptableObject parent)
        {
            SetParent(parent);

            GetState().Initialize(this);
        }

        public void RefreshPointsOfInterest()
        {
            // Builds the default refresh list for the set's own worksheet and runs it through
            // RefreshAssetSet.
            RefreshAssetSet(GetDefaultRefreshTuple(PointOfInterestAssetSet.Data.WorksheetName));
        }
        
        public void InvokeEventPointOfInterestFound(PCPointOfInterestInstance pointOfInterestInstance)
        {
            EventPointOfInterestFound?.Invoke(pointOfInterestInstance);
        }

        public void RefreshAssetSet(List<Tuple<string, bool>> fileNamesWithIsAdditive)
        {
            // Nothing happens when no asset set is assigned or when ShouldRefreshAssetSet rejects
            // the worksheet; the isAdditive result it gives is passed on to the data refresh.
            if (PointOfInterestAssetSet && ShouldRefreshAssetSet(fileNamesWithIsAdditive, 
                    PointOfInterestAssetSet.Data.WorksheetName, out bool isAdditive))
            {
                if (PointOfInterestAssetSet.RefreshDataSetWithAssets(null, null, isAdditive))
                {
                    // Logs only when the refresh reports success.
                    Debug.Log("PCPointOfInterestManager.RefreshPointsOfInterest: Refresh successful!!!");
                }
            }
        }
    }
}
