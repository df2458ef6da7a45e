/*
 * Manager that owns the deposit spawner asset set and a state object holding the runtime spawners.
 * Initialize attaches it to its parent and then builds the state from the asset set. The refresh
 * methods reload the asset set's data from named worksheets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;

namespace PC
{
    [CreateAssetMenu(fileName = "PCResourceDepositSpawnersManager", menuName = "PC/PCResourceDepositSpawnersManager")]
    public class PCResourceDepositSpawnersManager : PCManagerWithState<PCResourceDepositSpawnersManagerState>, IModableManager
    {
        [field: SerializeField] public PCResourceDepositSpawnersAssetSet SpawnersAssetSet { get; private set; }

        public override List<VMAbstractAssetSet> GetAssetSets()
        {
            return new List<VMAbstractAssetSet>() { SpawnersAssetSet };
        }


        public void Initialize(VMScriptableObject parent)
        {
            this.SetParent(parent);
            // The state reads SpawnersAssetSet from this manager, so the asset set must already be
            // assigned.
            GetState().Initialize(this);
        }


        public void RefreshSpawners()
        {
            // Refreshes using the default file list for this set's own worksheet.
            RefreshAssetSet(GetDefaultRefreshTuple(SpawnersAssetSet.Data.WorksheetName));
        }


        /// <summary>
        /// Returns without doing anything when no asset set is assigned or when
        /// ShouldRefreshAssetSet rejects the given files for this worksheet. Otherwise it reloads
        /// the set, additively or not as reported for the matching file.
        /// </summary>
        public void RefreshAssetSet(List<Tuple<string, bool>> fileNamesWithIsAdditive)
        {
            if (!SpawnersAssetSet)
                return;

            if (!ShouldRefreshAssetSet(fileNamesWithIsAdditive, SpawnersAssetSet.Data.WorksheetName, out bool isAdditive))
            {
                return;
            }
            
            if (SpawnersAssetSet.RefreshDataSetWithAssets(isAdditive: isAdditive))
            {
                Debug.Log("Refresh successful!!!");
            }
        }
    }
}
