/*
 * Runtime group of tile definitions: a set filled through RegisterTileDefinition, plus a lazily
 * built array that the lookup methods scan in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;

namespace PC
{
    public class PCTilesDefinitionsGroupInstance : VMSerializableScriptableObject
    {
        [field: SerializeField]
        public PCTilesDefinitionsGroupAsset Asset { get; private set; }

        [SerializeField]
        private HashSet<PCTileDefinitionInstance> _TilesDefinitions;

        [NonSerialized] private PCTileDefinitionInstance[] _TilesDefinitionsArray;

        /// <summary>
        /// The array is built on first read and reset only when Add actually inserts. Reads between
        /// registrations therefore share one array, and a duplicate registration keeps it.
        /// </summary>
        public PCTileDefinitionInstance[] TilesDefinitions
        {
            get
            {
                _TilesDefinitionsArray ??= _TilesDefinitions.ToArray();

                return _TilesDefinitionsArray;
            }
        }

        public void Initialize(PCTilesDefinitionsGroupAsset asset)
        {
            Asset = asset;
            name = Asset.name ?? "";

            // Must run before RegisterTileDefinition, which adds to this set.
            _TilesDefinitions = new HashSet<PCTileDefinitionInstance>();
        }

        public void RegisterTileDefinition(PCTileDefinitionInstance tileDefinitionInstance)
        {
            if(_TilesDefinitions.Add(tileDefinitionInstance))
                _TilesDefinitionsArray = null;
        }

        public bool ContainsTileDefinition(PCTileDefinitionInstance tileDefinitionInstance)
        {
            foreach (PCTileDefinitionInstance definition in TilesDefinitions)
            {
                if (definition.Equals(tileDefinitionInstance)) return true;
            }

            return false;
        }

        /// <summary>
        /// Compares the asset reference, so any instance wrapping the given asset matches.
        /// </summary>
        public bool ContainsTileDefinition(PCTileDefinitionAsset tileDefinitionAsset)
        {
            foreach (PCTileDefinitionInstance definition in TilesDefinitions)
            {
                if (definition.Asset == tileDefinitionAsset)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Uses exact type equality, not the flag-mask test of the walkable and water checks.
        /// </summary>
        public bool ContainsAnyTileOfType(PCDataTilesTuple.EType type)
        {
            foreach (PCTileDefinitionInstance definition in TilesDefinitions)
            {
                if (definition.Asset.Data.Type == type)
                    return true;
            }

            return false;
        }
    }
}
