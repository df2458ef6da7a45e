/*
 * Spawner data whose interval and object limit vary by difficulty level, alongside a fixed id,
 * range and deposit to spawn.
 */
using PC.Scenarios;

namespace PC
{
    public interface IPCSpawnerDataInstance
    {
        string Id { get; }
        int Interval(DifficultyLevel difficultyLevel);
        int ObjectLimit(DifficultyLevel difficultyLevel);
        int Range { get; }
        PCResourceDeposit ResourceDepositToSpawn { get; }
    }
}
