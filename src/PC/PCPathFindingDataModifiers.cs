/*
 * Holds pathfinding cost settings for one kind of path user: a cost multiplier per tile
 * definition, plus road and global multipliers. Before a search runs, it pushes the tile costs
 * into each tile asset's per-thread slot. Initialize either copies another instance or makes sure
 * a map exists. PrepareModifiersByAssets walks every tile definition in the manager's state and
 * writes the matching cost, or 1 when none is set, into the calling thread's slot.
 * CompareModifierParams decides whether two settings give the same costs, and returning to the
 * pool empties the terrain map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using PC.TerrainGrid;
using Sirenix.OdinInspector;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    [Serializable]
    public class PCPathFindingDataModifiers : VMSerializableScriptableObject, IVMPoolable
    {
        /// <summary>
        /// Kind of agent the settings belong to; CompareModifierParams treats different values as
        /// different settings.
        /// </summary>
        public enum EPathUser
        {
            Citizen,
            ScavengerCamp,
        }

        /// <summary>
        /// Keyed by tile definition instance; a tile with no entry gets cost 1 in
        /// PrepareModifiersByAssets.
        /// </summary>
        [field: SerializeField]
        public ConcurrentDictionary<PCTileDefinitionInstance, float> TerrainModifiers { get; private set; }
        public float RoadModifier = 1;
        public float GlobalModifier = 1;
        public EPathUser PathUser;

        [Inject] private PCTilesDefinitionsManager TilesDefinitionsManager;

        /// <summary>
        /// With no source, or a source without a map, existing entries stay and a map is created
        /// only if none exists. With a source, its entries are copied into a new dictionary, and
        /// the road and global multipliers are taken over.
        /// </summary>
        public void Initialize(PCPathFindingDataModifiers source = null)
        {
            if (source == null || source.TerrainModifiers == null)
            {
                TerrainModifiers ??= new ConcurrentDictionary<PCTileDefinitionInstance, float>();
            }
            else
            {
                TerrainModifiers = new ConcurrentDictionary<PCTileDefinitionInstance, float>(source.TerrainModifiers);
                RoadModifier = source.RoadModifier;
                GlobalModifier = source.GlobalModifier;
            }
        }

        /// <summary>
        /// threadUsedToCalculate picks the slot to fill. With ThreadsToUse of 4 the array has 5
        /// slots, indexed 0 to 4. Other slots are left as they are, so searches on different
        /// threads can hold different costs for the same asset at once.
        /// </summary>
        public void PrepareModifiersByAssets(PCAStar pathfindingAStar, int threadUsedToCalculate)
        {
            //Loop thru all tiles definitions
            //and set the terrain modifiers for each of them
            IReadOnlyDictionary<string, PCTileDefinitionInstance> instances = TilesDefinitionsManager.GetState().TilesDefinitionsInstancesByIDs;
            // Locks are taken outermost on the dictionary, then on the asset, then on its array,
            // in that order for every asset.
            lock (instances)
            {
                foreach (PCTileDefinitionInstance instance in instances.Values)
                {
                    PCTileDefinitionAsset asset = instance.Asset;
                    lock (asset)
                    {
                        // The array is replaced when the thread count no longer matches, which
                        // drops values already written by other threads.
                        if (asset.ModifierForPathfindingPerThread == null ||
                            asset.ModifierForPathfindingPerThread.Length != pathfindingAStar.ThreadsToUse + 1)
                        {
                            //Create a new array to store the modifier for each thread used for
                            //Also reserve another space in the array for the main thread
                            asset.ModifierForPathfindingPerThread = new float[pathfindingAStar.ThreadsToUse + 1];
                        }

                        lock (asset.ModifierForPathfindingPerThread)
                        {
                            float modifierValue;
                            if (TerrainModifiers != null)
                            {
                                modifierValue = 1;
                                // Matching is by asset data ID, not by instance reference. For
                                // example, an entry for ID x with value 2.5 gives 2.5 to the
                                // instance whose asset has ID x, and every other instance gets 1.
                                foreach (var kvp in TerrainModifiers)
                                {
                                    if (kvp.Key.Asset.Data.ID == instance.Asset.Data.ID)
                                    {
                                        modifierValue = kvp.Value;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                modifierValue = 1;
                            }

                            //Set the modifier cost for this thread available
                            asset.ModifierForPathfindingPerThread[threadUsedToCalculate] = modifierValue;
                        }
                    }
                }
            }
        }

        public bool CompareModifierParams(object objToCompare)
        {
            // A null argument or another type gives false.
            if (objToCompare is not PCPathFindingDataModifiers compareTo)
                return false;

            // The same Unity object counts as equal without checking any fields.
            if (compareTo.GetInstanceID().Equals(GetInstanceID()))
                return true;

            // The multipliers are compared with IsAlmostEqual rather than with ==.
            if (!compareTo.RoadModifier.IsAlmostEqual(RoadModifier))
            {
                return false;
            }

            if (!compareTo.GlobalModifier.IsAlmostEqual(GlobalModifier))
            {
                return false;
            }

            if (compareTo.PathUser != PathUser)
            {
                return false;
            }

            // Keys are unique, so when the counts are equal and every own key is found in the
            // other map with a close value, both maps hold the same keys. Keys match here by
            // dictionary key equality, unlike the ID match in PrepareModifiersByAssets.
            if (compareTo.TerrainModifiers.Count != TerrainModifiers.Count)
            {
                return false;
            }

            foreach (var kvp in TerrainModifiers)
            {
                if (!compareTo.TerrainModifiers.TryGetValue(kvp.Key, out float value) || !value.IsAlmostEqual(kvp.Value))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Empties the terrain map but keeps the map object, which Initialize then reuses when
        /// called without a source.
        /// </summary>
        public void OnReturnToPool()
        {
            TerrainModifiers.Clear();
        }
    }
}
