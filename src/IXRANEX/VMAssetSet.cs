using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityQuickSheet;

namespace IXRANEX
{
    /// <summary>
    /// One asset for each row of its sheet, found by the row's ID. Refreshing reloads the sheet
    /// and keeps the assets of IDs that are still there, so references to them stay valid.
    /// </summary>
    public class VMAssetSet<TAsset, TSheet, TTuple> : VMAbstractAssetSet
        where TAsset : VMAsset<TTuple>
        where TSheet : ScriptableObject, IBaseDataSet<TTuple>
        where TTuple : class, IBaseData
    {
        [SerializeField]
        private TSheet _Data;

        [SerializeField]
        private TTuple _DefaultAssetTuple;

        [SerializeField]
        private List<TAsset> Assets = new List<TAsset>();

        private Dictionary<string, TAsset> AssetsById;
        private int AssetsByIdCount = -1;

        public TSheet Data
        {
            get => _Data;
            set => _Data = value;
        }

        /// <summary>
        /// The row whose values fill the cells that a sheet leaves empty.
        /// </summary>
        public TTuple DefaultAssetTuple
        {
            get => _DefaultAssetTuple;
            set => _DefaultAssetTuple = value;
        }

        public List<TAsset> GetAssets()
        {
            return Assets;
        }

        public override List<object> GetUntypedAssets()
        {
            return Assets.Cast<object>().ToList();
        }

        public override void SetAssetSet(List<object> assets)
        {
            Assets = assets.Cast<TAsset>().ToList();
            AssetsById = null;
        }

        public override string GetWorksheetName()
        {
            return _Data != null ? _Data.GetWorksheetName() : null;
        }

        /// <summary>
        /// The asset whose row has the given ID, or null when there is none.
        /// </summary>
        public TAsset GetCategory(string id)
        {
            if (id == null)
            {
                return null;
            }

            if (AssetsById == null || AssetsByIdCount != Assets.Count)
            {
                RebuildIndex();
            }

            if (AssetsById.TryGetValue(id, out TAsset asset) && asset != null && asset.Data != null && asset.Data.ID == id)
            {
                return asset;
            }

            // The list was changed without the set knowing; look it up the slow way.
            RebuildIndex();
            return AssetsById.TryGetValue(id, out asset) ? asset : null;
        }

        /// <summary>
        /// Reloads the sheet and makes the assets match its rows. An additive refresh keeps the
        /// rows already loaded; a loaded row replaces the one with the same ID and other rows are
        /// added. getAssetPath names new assets after the file name it gives. Returns false when
        /// the sheet could not be loaded.
        /// </summary>
        public virtual bool RefreshDataSetWithAssets(Func<TTuple, string> getAssetPath = null, TTuple defaultTuple = null, bool isAdditive = false)
        {
            if (_Data == null)
            {
                Debug.LogError($"{name}: no sheet to refresh from.");
                return false;
            }

            TTuple[] previousRows = isAdditive && _Data.DataArray != null ? _Data.DataArray.ToArray() : null;

            try
            {
                if (!_Data.TryLoad(defaultTuple, previousRows))
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"{name}: refresh of worksheet '{GetWorksheetName()}' failed: {e.Message}");
                return false;
            }

            Dictionary<string, TAsset> existing = new Dictionary<string, TAsset>();
            foreach (TAsset asset in Assets)
            {
                if (asset != null && asset.Data != null && asset.Data.ID != null && !existing.ContainsKey(asset.Data.ID))
                {
                    existing.Add(asset.Data.ID, asset);
                }
            }

            List<TAsset> refreshed = new List<TAsset>();
            foreach (TTuple row in _Data.DataArray ?? new TTuple[0])
            {
                if (row == null)
                {
                    continue;
                }

                if (row.ID != null && existing.TryGetValue(row.ID, out TAsset asset))
                {
                    existing.Remove(row.ID);
                }
                else
                {
                    asset = ScriptableObject.CreateInstance<TAsset>();
                    asset.name = getAssetPath != null ? Path.GetFileNameWithoutExtension(getAssetPath(row)) : row.ID;
                }

                asset.Data = row;
                refreshed.Add(asset);
            }

            Assets = refreshed;
            AssetsById = null;
            return true;
        }

        private void RebuildIndex()
        {
            AssetsById = new Dictionary<string, TAsset>();
            foreach (TAsset asset in Assets)
            {
                if (asset != null && asset.Data != null && asset.Data.ID != null && !AssetsById.ContainsKey(asset.Data.ID))
                {
                    AssetsById.Add(asset.Data.ID, asset);
                }
            }

            AssetsByIdCount = Assets.Count;
        }
    }
}
