/*
 * Serializable description of one candidate segment. It records which asset the segment spawns,
 * how it is weighted, how far it sits from the road edge, and whether it joins with neighbors. A
 * single SegmentAsset field holds the asset; the typed properties are views of that field and
 * return null when the asset is of another type. Width and length in tiles are derived from the
 * asset on first request and cached, with 1 as the fallback. GetName likewise picks an ID or an
 * object name according to the asset type.
 */
using System;
using System.Collections.Generic;
using PC.Logistics;
using Sirenix.OdinInspector;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PC.WorldView
{
    [Serializable]
    public class RoadPathSegmentData
    {
        public enum EAssetType
        {
            ObjectPrefab,
            BuildingAsset,
            ResourceDepositAsset,
            RoadAsset
        }

        [SerializeField]
        [HideInInspector]
        private Object _RoadPathSegmentDataClient; 
        
        /// <summary>
        /// The client is kept as a UnityEngine.Object so Unity can serialize the reference. The
        /// setter throws InvalidCastException for a non-null value that is not a Unity object, and
        /// the getter yields null if the stored object lacks the interface.
        /// </summary>
        [HideInInspector]
        public IRoadPathSegmentDataClient RoadPathSegmentDataClient
        {
            get { return _RoadPathSegmentDataClient as IRoadPathSegmentDataClient; }
            set { _RoadPathSegmentDataClient = (UnityEngine.Object)value; }
        }
        
        [Range(0, 1)]
        public float Weight = 1.0f;

        [Range(0, 10)]
        public int DistanceToRoadEdge;

        public bool JoinWithOtherSegments = true;

        public EAssetType AssetType;

        [HideInInspector]
        public Object SegmentAsset;
        /// <summary>
        /// Setting any of these typed properties replaces the one shared SegmentAsset, so only one
        /// kind of asset is held at a time.
        /// </summary>
        public GameObject _ObjectPrefab {
            get
            {
                GameObject ObjectPrefab = this.SegmentAsset as GameObject;
                if (ObjectPrefab is null) { return null; }
                return ObjectPrefab;
            }
            set { this.SegmentAsset = value; }
        }
        /// <summary>
        /// Rejects anything that carries a StructureBlockComponent. Otherwise it accepts an object
        /// that has prefab properties or at least one MeshRenderer in its hierarchy.
        /// </summary>
        bool IsProperObjectPrefab(GameObject obj)
        {
            if (obj.GetComponent<StructureBlockComponent>()) { return false; }
            return obj.GetComponent<PCVisibleObjectPrefabProperties>()
                || obj.GetComponentsInChildren<MeshRenderer>().Length > 0;
        }

        [SerializeField]
        private PCBuildingAsset BuildingAsset;
        public PCBuildingAsset _BuildingAsset {
            get
            {
                PCBuildingAsset BuildingAsset = this.SegmentAsset as PCBuildingAsset;
                if (BuildingAsset is null) { return null; }
                return BuildingAsset;
            }
            set { this.SegmentAsset = value; }
        }

        bool IsBuildingAssetInDataSheets(PCBuildingAsset asset)
        {
            return IsAssetInDataSheets(asset);
        }

        public PCResourceDepositAsset _ResourceDepositAsset
        {
            get
            {
                PCResourceDepositAsset ResourceDepositAsset = this.SegmentAsset as PCResourceDepositAsset;
                if (ResourceDepositAsset is null) { return null; }
                return ResourceDepositAsset;
            }
            set { this.SegmentAsset = value; }
        }

        bool IsResourceDepositAssetInDataSheets(PCResourceDepositAsset asset)
        {
            return IsAssetInDataSheets(asset);
        }

        public PCLogisticRoadAsset _LogisticRoadAsset
        {
            get
            {
                PCLogisticRoadAsset RoadAsset = this.SegmentAsset as PCLogisticRoadAsset;
                if (RoadAsset is null) { return null; }
                return RoadAsset;
            }
            set { this.SegmentAsset = value; }
        }

        bool IsLogisticRoadAssetInDataSheets(PCLogisticRoadAsset asset)
        {
            return IsAssetInDataSheets(asset);
        }

        /// <summary>
        /// Reads the ID from whichever of the three asset types obj is; any other type gives an
        /// empty name and returns false. A non-empty ID counts as present only if the building
        /// manager returns a live asset for it. Deposit and road IDs are therefore also looked up
        /// as building assets.
        /// </summary>
        bool IsAssetInDataSheets(Object obj)
        {
            var BuildingManager = GetBuildingManager();
            var AssetName = (obj as PCBuildingAsset)?.Data.ID ??
                            (obj as PCResourceDepositAsset)?.Data.ID ??
                            (obj as PCLogisticRoadAsset)?.Data.ID ??
                            string.Empty;
            return !AssetName.IsNullOrEmpty() && BuildingManager.GetBuildingAsset(AssetName);
        }

        [SerializeField]
        [HideInInspector]
        private PCBuildingManager _BuildingManager;

        [SerializeField]
        private List<GameObject> DecorationsInAsset = new List<GameObject>();

        private PCBuildingManager GetBuildingManager()
        {
            return _BuildingManager;
        }

        [SerializeField]
        private Object PrefabFromAsset;

        [SerializeField]
        [HideInInspector]
        private PCVisibleObjectPrefabProperties VisibleObjectPrefabProperties;

        [HideInInspector]
        public int LastUpdateTimeStamp;

        /// <summary>
        /// A value of -1 means not yet computed, and the getters recompute while the value is not
        /// positive. The typed setters do not reset these fields, so a size cached for one asset is
        /// kept after SegmentAsset changes.
        /// </summary>
        [NonSerialized]
        private int CachedWidth = -1;

        [NonSerialized]
        private int CachedLength = -1;

        /// <summary>
        /// Combines width and length as (x, y); for example, a building of size (2, 3) gives (2,
        /// 3).
        /// </summary>
        public Vector2Int SizeOnGrid
        {
            get
            {
                return new Vector2Int(this.GetWidth(), this.GetLength());
            }
        }

        /// <summary>
        /// Data assets report their Data.ID, any other asset reports its object name, and a missing
        /// or destroyed asset gives "Unknown".
        /// </summary>
        public string GetName()
        {
            if (this.SegmentAsset)
            {
                if (this.SegmentAsset is PCLogisticRoadAsset LogisticRoadAsset)
                {
                    return LogisticRoadAsset.Data.ID;
                }
                else if (this.SegmentAsset is PCResourceDepositAsset ResourceDepositAsset)
                {
                    return ResourceDepositAsset.Data.ID;
                }
                else if (this.SegmentAsset is PCBuildingAsset BuildingAsset)
                {
                    return BuildingAsset.Data.ID;
                }
                
                return this.SegmentAsset.name;
            }
            
            return "Unknown";
        }

        private bool SegmentAssetHasDecorations()
        {
            return this.DecorationsInAsset.IsNullOrEmpty() == false;
        }

        public virtual int GetWidth()
        {
            if (CachedWidth <= 0)
            {
                CachedWidth = GetSizeFromAsset(true);
            }
            return CachedWidth;
        }
        
        public virtual int GetLength()
        {
            if (CachedLength <= 0)
            {
                CachedLength = GetSizeFromAsset(false);
            }
            return CachedLength;
        }

        /// <summary>
        /// Width takes the x component of the asset's size and length the y component. Roads use
        /// GetSize and buildings their BuildingSize. Resource deposits use the BuildingSize of
        /// their default building, looked up by name through the building manager. Prefabs use the
        /// PreferredGridSize of the stored prefab properties. Every other case, including no asset,
        /// gives 1.
        /// </summary>
        private int GetSizeFromAsset(bool widthRatherLength)
        {
            if (!this.SegmentAsset)
            {
                return 1;
            }

            if (this.SegmentAsset is PCLogisticRoadAsset LogisticRoadAsset)
            {
                return widthRatherLength ? LogisticRoadAsset.GetSize().x : LogisticRoadAsset.GetSize().y;
            }
            
            else if (this.SegmentAsset is PCResourceDepositAsset ResourceDepositAsset)
            {
                PCBuildingAsset DefaultBuilding = null;
                if (ResourceDepositAsset != null && ResourceDepositAsset.Data.DefaultBuilding.Length > 0)
                {
                    DefaultBuilding = GetBuildingManager().GetBuildingAsset(ResourceDepositAsset.Data.DefaultBuilding);
                }

                if (DefaultBuilding)
                {
                    return
                        widthRatherLength
                            ? DefaultBuilding.Data.BuildingSize.x
                            : DefaultBuilding.Data.BuildingSize.y;
                }

                return 1;
            }
            else if (this.SegmentAsset is PCBuildingAsset BuildingAsset)
            {
                return
                    widthRatherLength
                        ? BuildingAsset.Data.BuildingSize.x
                        : BuildingAsset.Data.BuildingSize.y;
            }
            else if (this.SegmentAsset is GameObject Prefab)
            {
                // The size comes from the serialized VisibleObjectPrefabProperties field, not from
                // a component on Prefab itself.
                if (VisibleObjectPrefabProperties)
                {
                    return widthRatherLength
                               ? VisibleObjectPrefabProperties.PreferredGridSize.x
                               : VisibleObjectPrefabProperties.PreferredGridSize.y;
                }
            }
            return 1;
        }
    }
}
