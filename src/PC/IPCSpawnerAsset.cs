/*
 * Minimal spawner asset contract: a string ID and an integer range.
 */
namespace PC
{
    public interface IPCSpawnerAsset
    {
        string ID { get; }
        int Range { get; }
    }
}
