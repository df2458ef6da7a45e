/*
 * Converts PCBuildingCategoryStatusSampleData to and from a compact JSON object with one-letter
 * keys. WriteJson and ReadJson must agree on the keys "w", "c" and "d". CanConvert restricts the
 * converter to that exact type.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PC;
using PC.Citizens.Needs;

namespace IXRANEX
{
	public class PCBuildingCategoryStatusSampleDataConverter : JsonConverter
	{
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			PCBuildingCategoryStatusSampleData sampleData = (PCBuildingCategoryStatusSampleData)value;
			writer.WriteStartObject();
			// Output looks like {"w":3,"c":10,"d":{...}}, where the dictionary's form is left to
			// the serializer's own settings.
			writer.WritePropertyName("w");
			serializer.Serialize(writer, sampleData.WeightValue);
			writer.WritePropertyName("c");
			serializer.Serialize(writer, sampleData.DataCount);
			writer.WritePropertyName("d");
			serializer.Serialize(writer, sampleData.CountPerStatus);
			writer.WriteEndObject();
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			JToken token = JToken.Load(reader);
			// An empty token gives null rather than a default-filled sample.
			if (ModestTree.LinqExtensions.IsEmpty(token))
			{
				return null;
			}

			JObject jsonObject = token as JObject;
			// Each value is read back through the same serializer, so any converters it carries
			// also apply to the status dictionary keys.
			return new PCBuildingCategoryStatusSampleData
			{
				WeightValue = serializer.Deserialize<int>(new JTokenReader(jsonObject["w"])),
				DataCount = serializer.Deserialize<int>(new JTokenReader(jsonObject["c"])),
				CountPerStatus = serializer.Deserialize<Dictionary<PCCitizenStatusInstance, int>>(new JTokenReader(jsonObject["d"]))
			};
		}

		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(PCBuildingCategoryStatusSampleData);
		}
	}
}
