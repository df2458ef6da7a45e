/*
 * Manages tile definitions. It exposes the tile and group asset sets and builds a map of assets by
 * type during PreInitialize. On Initialize it has its state create the runtime instances, then
 * caches the roof-top instance and asset in static fields. The statics are reset when a play
 * session starts and set again after a game load, so static callers read the current state's
 * roof-top definition. Group queries read asset data directly, ID lookups go through the runtime
 * state, and the refresh methods reload both asset sets from their worksheets.
 */
using System.Collections.Generic;
using Sirenix.OdinInspector;
using UnityEngine;
using System.Linq;
using IXRANEX;

namespace PC
{
    [CreateAssetMenu(fileName = "PCTilesDefinitionsManager", menuName = "PC/PCTilesDefinitionsManager")]
    public class PCTilesDefinitionsManager : PCManagerWithState<PCTilesDefinitionsManagerState>, IModableManager
    {
        [field: SerializeField]
        public PCTilesDefinitionsAssetsSet TilesDefinitionsAssetsSet { get; private set; }

        [field: SerializeField]
        public PCTilesDefinitionsGroupsAssetsSet TilesDefinitionsGroupsAssetsSet { get; private set; }

        /// <summary>
        /// Keys are exact type values; a type that no asset has is absent rather than mapped to an
        /// empty set.
        /// </summary>
        private Dictionary<PCDataTilesTuple.EType, HashSet<PCTileDefinitionAsset>> _TilesDefinitionsAssetsByType;

        private static PCTileDefinitionInstance _RoofTopTileDefinitionInstance;
        private static PCTileDefinitionAsset _RoofTopTileDefinitionAsset;

        public IReadOnlyDictionary<PCDataTilesTuple.EType, HashSet<PCTileDefinitionAsset>> TilesDefinitionsAssetsByType => _TilesDefinitionsAssetsByType;

        public override List<VMAbstractAssetSet> GetAssetSets()
        {
            return new List<VMAbstractAssetSet>() { TilesDefinitionsAssetsSet, TilesDefinitionsGroupsAssetsSet };
        }

        /// <summary>
        /// Instance accessor for the same static asset as RoofTopTileDefinitionAsset.
        /// </summary>
        public PCTileDefinitionAsset GetRoofTopTileDefinitionAsset => _RoofTopTileDefinitionAsset;

        public static PCTileDefinitionInstance RoofTopTileDefinitionInstance => _RoofTopTileDefinitionInstance;
        public static PCTileDefinitionAsset RoofTopTileDefinitionAsset => _RoofTopTileDefinitionAsset;

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so values left from an earlier
        /// play session in the editor do not carry over when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticFieldsOnGameStart()
        {
            _RoofTopTileDefinitionInstance = null;
            _RoofTopTileDefinitionAsset = null;
        }

        /// <summary>
        /// The type map is filled before the base pre-initialization returns the state.
        /// </summary>
        public override PCTilesDefinitionsManagerState PreInitialize()
        {
            _TilesDefinitionsAssetsByType = CreateTilesDefinitionsAssetsByType();

            return base.PreInitialize();
        }

        /// <summary>
        /// Groups assets by Data.Type; the set ignores an asset added twice.
        /// </summary>
        public Dictionary<PCDataTilesTuple.EType, HashSet<PCTileDefinitionAsset>> CreateTilesDefinitionsAssetsByType()
        {
            Dictionary<PCDataTilesTuple.EType, HashSet<PCTileDefinitionAsset>> tilesDefinitionsAssetsByType = new Dictionary<PCDataTilesTuple.EType, HashSet<PCTileDefinitionAsset>>();
            foreach (PCTileDefinitionAsset tileDefinition in TilesDefinitionsAssetsSet.GetAssets())
            {
                if (!tilesDefinitionsAssetsByType.TryGetValue(tileDefinition.Data.Type, out var definitionsByType))
                {
                    definitionsByType = new HashSet<PCTileDefinitionAsset>();
                    tilesDefinitionsAssetsByType.Add(tileDefinition.Data.Type, definitionsByType);
                }

                definitionsByType.Add(tileDefinition);
            }

            return tilesDefinitionsAssetsByType;
        }

        /// <summary>
        /// Order matters: the state must be built before RebindStatics reads its roof-top instance,
        /// or the asset lookup there fails on null.
        /// </summary>
        public void Initialize(VMScriptableObject parent)
        {
            this.SetParent(parent);

            GetState().Initialize(this);

            RebindStatics();
        }
        public void OnGameLoaded()
        {
            RebindStatics();
        }

        private void RebindStatics()
        {
            // The instance is read first because the asset is taken from it.
            _RoofTopTileDefinitionInstance = GetState().RoofTopTileDefinition;
            _RoofTopTileDefinitionAsset = RoofTopTileDefinitionInstance.Asset;
        }

        public bool IsGroupContainsTileOfType(PCDataTilesTuple.EType type, string groupID)
        {
            return IsAnyGroupContainsTileOfType(type, groupID);
        }

        /// <summary>
        /// Returns false for a null or empty ID list. Otherwise it returns true as soon as one
        /// asset of exactly the given type lists any of the IDs among its groups. For example, type
        /// T with IDs a and b gives true if some T asset has group b.
        /// </summary>
        public bool IsAnyGroupContainsTileOfType(PCDataTilesTuple.EType type, params string[] groupIDs)
        {
            if (groupIDs == null || groupIDs.Length == 0) return false;

            foreach (PCTileDefinitionAsset tileDefinition in TilesDefinitionsAssetsSet.GetAssets())
            {
                if (tileDefinition.Data.Type != type) continue;

                string[] tileDefinitionGroups = tileDefinition.Data.Group;
                
                foreach (string groupID in groupIDs)
                {
                    if(tileDefinitionGroups.Contains(groupID)) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false and a null instance when the ID is not in the runtime state.
        /// </summary>
        public bool TryGetDefinitionInstanceById(string id, out PCTileDefinitionInstance definitionInstance)
        {
            return RuntimeState.TilesDefinitionsInstancesByIDs.TryGetValue(id, out definitionInstance);
        }
        
        /// <summary>
        /// Each call passes a refresh list built for one worksheet name, the groups' worksheet
        /// before the tile definitions'.
        /// </summary>
        public void RefreshTilesDefinitions()
        {
            RefreshAssetSet(GetDefaultRefreshTuple(TilesDefinitionsGroupsAssetsSet.Data.WorksheetName));
            RefreshAssetSet(GetDefaultRefreshTuple(TilesDefinitionsAssetsSet.Data.WorksheetName));
        }

        /// <summary>
        /// A set is refreshed only if it is assigned, ShouldRefreshAssetSet accepts it for the
        /// given list, and RefreshDataSetWithAssets succeeds. The &amp;&amp; chain stops at the
        /// first false, so later steps are skipped. The flag from the check decides whether old
        /// data is deleted first.
        /// </summary>
        public void RefreshAssetSet(List<System.Tuple<string,bool>> fileNamesWithIsAdditive)
        {
            if (TilesDefinitionsGroupsAssetsSet &&
                ShouldRefreshAssetSet(fileNamesWithIsAdditive, TilesDefinitionsGroupsAssetsSet.Data.WorksheetName, out var deleteDataBeforeRefresh) &&
                TilesDefinitionsGroupsAssetsSet.RefreshDataSetWithAssets(null,null,deleteDataBeforeRefresh))
            {
                Debug.Log("Refresh successful!!!");
            }

            if (TilesDefinitionsAssetsSet &&
                ShouldRefreshAssetSet(fileNamesWithIsAdditive, TilesDefinitionsAssetsSet.Data.WorksheetName, out deleteDataBeforeRefresh) &&
                TilesDefinitionsAssetsSet.RefreshDataSetWithAssets(null,null,deleteDataBeforeRefresh))
            {
                Debug.Log("Refresh successful!!!");
            }
        }
    }
}
