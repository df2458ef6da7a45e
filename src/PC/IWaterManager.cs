/*
 * Exposes two float heights for the shallow and deep water levels.
 */
namespace PC
{
    public interface IWaterManager
    {
        float ShallowWaterLevel { get; }
        float DeepWaterLevel { get; }
    }
}
