/*
 * Game clock contract. Tick clients register with a frequency that defaults to 1 and must be
 * unregistered explicitly. Milestone progress and milestone update listeners each have matching
 * add and remove methods. Callers can read the current and game ticks, tick delta time, milestone,
 * day and state object, and ShouldTriggerAtCurrentTick decides per tick from an offset and a
 * standard check time.
 */
using System;
using IXRANEX;

namespace PC
{
    public interface ITimeManager
    {
        void AddStateTimeMilestoneProgressUpdatedListener(Action<int> listener);
        void RemoveStateTimeMilestoneProgressUpdatedListener(Action<int> listener);
        void AddStateTimeMilestoneUpdatedListener(Action<int> listener);
        void RemoveStateTimeMilestoneUpdatedListener(Action<int> listener);
        int CurrentTick { get; }
        int GameCurrentTick { get; }
        float TickDeltaTime { get; }
        int GetCurrentMilestone();
        VMScriptableObject GetStateSO();
        int GetCurrentDay();

        void RegisterClient(ITimeClient client, int frequency = 1);
        void UnregisterClient(ITimeClient client);
        bool ShouldTriggerAtCurrentTick(int offsetCheckTime, int standardCheckTime);
    }
}
