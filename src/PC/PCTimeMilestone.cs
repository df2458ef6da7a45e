/*
 * Counts ticks into milestones. The time manager creates it, and Initialize registers it at
 * frequency 1, so it advances its own count on every tick and raises a progress event each time.
 * When the count passes TicksPerMilestone, it resets the count to zero and raises the milestone
 * event with the new number; the time manager relays both events to its state's listeners.
 */
using System;
using Zenject;
using UnityEngine;
using IXRANEX;

namespace PC
{
    public class PCTimeMilestone : VMSerializableScriptableObject, ITimeClient
    {
        [Inject] PCDefaults Defaults;
        [Inject] PCTimeManager TimeManager;

        [SerializeField] int CurrentMilestone = 1;
        [SerializeField] int CurrentTick = 0;
        [SerializeField] int TicksPerMilestone = 0;

        [field: SerializeField] public event Action<int> TimeMilestoneProgressUpdated;
        [field: SerializeField] public event Action<int> TimeMilestoneUpdated;

        public void Initialize()
        {
            TicksPerMilestone = Defaults.BaseTicksPerMilestone;
            TimeManager.RegisterClient(this, 1);
        }

        //ITimeClient
        //---------------------------------------------------
        public void OnTick(int tickFrequency)
        {
            ++CurrentTick;
            TimeMilestoneProgressUpdated?.Invoke(CurrentTick);

            // The comparison is greater-than, so with TicksPerMilestone 10 progress events carry 1
            // through 11, and the eleventh tick resets the count and advances the milestone.
            if (CurrentTick > TicksPerMilestone)
            {
                CurrentTick = 0;
                CurrentMilestone++;
                TimeMilestoneUpdated?.Invoke(CurrentMilestone);
            }
        }
        //---------------------------------------------------
        public float GetProgress()
        {
            return (float)CurrentTick / TicksPerMilestone;
        }

        public int GetCurrentMilestone()
        {
            return CurrentMilestone;
        }

        public int GetTicksPerMilestone()
        {
            return TicksPerMilestone;
        }

        public override void OnDestroy()
        {
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                TimeManager.UnregisterClient(this);
            }
            
            base.OnDestroy();
        }
    }
}
