using PC.Extensions;
using Sirenix.OdinInspector;
using UnityEngine;
using IXRANEX;

namespace PC
{
    public class PCTileDefinitionAsset : VMAsset<PCDataTilesTuple>
    {
        [field: SerializeField]
        public TerrainLayer TerrainLayerPrefab { get; private set; }

        [field: SerializeField]
        public Color DebugColor { get; private set; }

        [field: SerializeField]
        public bool IsHardMaterial { get; private set; }

        //This has to separated because for some reason the values received are all the same for the 2 threads that are running...
        [System.NonSerialized]
        public float[] ModifierForPathfindingPerThread;

        public string GetLocalizedName()
        {
            return Data.NameKey.GetTranslationFromId();
        }

        public bool IsWalkable()
        {
            return PCTileDefinitionInstance.IsWalkable(Data.Type);
        }
        
        public bool IsWater()
        {
            return PCTileDefinitionInstance.IsWater(Data.Type);
        }
    }
}
