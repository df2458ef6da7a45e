/*
 * The JsonObject IsReference setting asks Json.NET to write implementers with reference ids, so
 * shared instances are not duplicated.
 */
using Newtonsoft.Json;

namespace PC
{
    [JsonObject(IsReference = true)]
    public interface IRangeClient
    {
        float GetActiveRangePercent();
        PCBuildingRange GetBuildingRange();
    }
}
