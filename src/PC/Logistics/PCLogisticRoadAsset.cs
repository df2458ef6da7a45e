 /*
  * A road type's asset: it holds the icon, prefab, colour and data row, and derives the kind flags
  * and a square size from that data.
  */
 using UnityEngine;
using PC.Mods;
using IXRANEX;

namespace PC.Logistics
{
    public class PCLogisticRoadAsset : VMAsset<PCDataRoadsTuple>
    {
        [field: SerializeField]
        public Sprite Icon
        {
            private get;
            set;
        }

        [field: SerializeField]
        public bool PrefabUseLegacyWorldScale { get; set; } = true;
        /// <summary>
        /// A sprite registered under the data ID by the mods manager wins over the serialized icon.
        /// </summary>
        public Sprite GetIcon => PCModsManager.TryGetSprite(Data.ID, out Sprite icon) ? icon : Icon;
        
        [field: SerializeField]
        public GameObject Prefab { get; private set; }

        [field: SerializeField]
        public Color PrimitiveColor { get; private set; }

        public bool IsRegionsConnector()
        {
            return Data.RegionsConnector;
        }
        public bool IsWall()
        {
            return Data.Wall;
        }
        /// <summary>
        /// Bridges and platforms are both regions connectors. A tiles type override is what makes
        /// one a platform rather than a bridge.
        /// </summary>
        public bool IsBridge()
        {
            return Data.RegionsConnector && Data.TilesTypeOverride.IsNullOrEmpty();
        }
        public bool IsPlatform()
        {
            return Data.RegionsConnector && !Data.TilesTypeOverride.IsNullOrEmpty();
        }
        
        /// <summary>
        /// The side length is the footprint count's square root, rounded and at least 1. For
        /// example, 4 entries give 2x2, 3 give 2x2, 1 gives 1x1 and 0 gives 1x1.
        /// </summary>
        public Vector2Int GetSize()
        {
            int footPrintSplit = Data.Footprint.Length;

            footPrintSplit = footPrintSplit <= 0 ? 1 : Mathf.Max(1, Mathf.RoundToInt(Mathf.Sqrt(footPrintSplit)));
			
            return new Vector2Int(footPrintSplit, footPrintSplit);
        }
    }
}
