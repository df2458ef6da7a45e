/*
 * Json.NET converters for two game types. A terrain tile is written as its global [x, y] index
 * pair and looked up again through the grid controller when read. A building category status
 * sample is written as its tribe dictionary alone and wrapped in a new sample when read.
 */
using System;
using System.Collections.Generic;
using ModestTree;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Object = UnityEngine.Object;
using Type = System.Type;
using PC;
using PC.TerrainGrid;
using PC.Citizens;
using IXRANEX;
using Vector2Int = UnityEngine.Vector2Int;

namespace IXRANEX
{
    /// <summary>
    /// The grid controller can be replaced through SetTerrain because the save code reuses one
    /// converter instance across saves.
    /// </summary>
    public class PCTerrainGridTileConverter : JsonConverter
    {
        private PCTerrainGridController TerrainGridController;

        public PCTerrainGridTileConverter(PCTerrainGridController terrainGridController)
        {
            SetTerrain(terrainGridController);
        }

        public void SetTerrain(PCTerrainGridController terrainGridController)
        {
            TerrainGridController = terrainGridController;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var ter = (PCTerrainGridTile) value;
            serializer.Serialize(writer, new []{ter.GlobalIndex_X, ter.GlobalIndex_Y});
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            // An empty or non-array token gives null; otherwise [12, 7] returns GetTile(12, 7),
            // which needs a grid controller set.
            JToken tileIndexes = JToken.Load(reader);
            if (tileIndexes.IsEmpty())
            {
                return null;
            }

            if (tileIndexes.Type != JTokenType.Array)
            {
                return null;
            }

            var indexes = tileIndexes.ToObject<int[]>();
            return TerrainGridController.GetTile(indexes[0], indexes[1]);
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(PCTerrainGridTile);
        }
    }

    public class PCBuildingCategoryStatusSampleConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var sample = (PCBuildingCategoryStatusSample) value;
            serializer.Serialize(writer, sample.TribeToStatusCategoryValue);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            JToken tribeToStatusCategoryValue = JToken.Load(reader);
            if (tribeToStatusCategoryValue.IsEmpty())
            {
                return null;
            }

            if (tribeToStatusCategoryValue.Type != JTokenType.Object)
            {
                return null;
            }

            // The dictionary is read with the same serializer, so its keys and values go through
            // that serializer's converters.
            return new PCBuildingCategoryStatusSample
            {
                TribeToStatusCategoryValue = serializer.Deserialize
                    <Dictionary<PCCitizenTribe, PCBuildingCategoryStatusSampleData>>
                    (tribeToStatusCategoryValue.CreateReader())
            };
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(PCBuildingCategoryStatusSample);
        }
    }
}
