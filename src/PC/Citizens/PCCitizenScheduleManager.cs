/*
 * Runs a schedule of ticks, cycles and milestones and raises events as it moves between named
 * phases. Initialize fills a phase-start table and a duration table from the default phase list,
 * then waits for the game to start. OnGameStarted registers with the time manager, places the
 * clock at the configured starting offset and enters the first phase. Each OnTick then updates
 * citizen needs at a set interval, resets the death notification once it has lasted long enough,
 * advances the counters, rolls cycles into milestones and switches phase when the tick matches a
 * phase start.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Zenject;
using IXRANEX;

namespace PC.Citizens
{
    public class PCCitizenScheduleManager : VMSerializableScriptableObject, ITimeClient
    {
        #region Containers
        #region Constant
        public const string WorkPhaseID = "Phase_Work";
        public const string LeisurePhaseID = "Phase_Leisure";
        public const string RestPhaseID = "Phase_Rest";
        #endregion

        #region Injected
        [Inject]
        private PCDefaults Defaults;
        [Inject]
        private IGameManager GameManager;
        [Inject]
        private ITimeManager TimeManager;
        [Inject]
        private PCCitizenManager CitizenManager;
        [Inject(Id = "CoreEventNewPhase")]
        private PCCoreEventStringParameter CoreEventNewPhase;
        #endregion

        #region Serialized
        [field: SerializeField]
        public int Milestone { get; private set; }
        [field: SerializeField]
        public int Cycle { get; private set; }
        [field: SerializeField]
        public int TickInCycle { get; private set; }
        [field: SerializeField]
        public int TicksToPhaseEnd { get; private set; }
        [field: SerializeField]
        public string Phase { get; private set; } = WorkPhaseID;
        [SerializeField]
        private int NeedUpdateTickCounter;
        [SerializeField]
        private Dictionary<int, string> TickInCycleToPhase = new Dictionary<int, string>();
        [SerializeField]
        private Dictionary<string, int> _PhaseNameToDuration = new Dictionary<string, int>();
        #endregion

        #region Events
        [field: SerializeField]
        public event Action<int> EventCycle; // milestone
        [field: SerializeField]
        public event Action<string> EventPhase;
        [field: SerializeField]
        public event Action EventTicksToPhaseEndOverriden;
        [field: SerializeField]
        public event Action<string> EventPreChangingPhase;
        #endregion

        #region Properties
        public IReadOnlyDictionary<int, string> GetTickInCycleToPhase => TickInCycleToPhase;
        public IReadOnlyDictionary<string, int> PhaseNameToDuration => _PhaseNameToDuration;
        #endregion
        #endregion

        #region Methods
        #region Initialization
        public void Initialize()
        {
            // Every phase change is passed on to the injected core event.
            EventPhase += CoreEventNewPhase.Invoke;

            int tmpDesiredCurrentTick = 0;

            foreach(var t in Defaults.Data.Phases)
            {
                // Add throws on a repeated key, so a zero-length phase (same start tick as the
                // next) or a repeated phase name at 83 makes setup fail.
                TickInCycleToPhase.Add(tmpDesiredCurrentTick, t.Item1);

                tmpDesiredCurrentTick += t.Item2;

                _PhaseNameToDuration.Add(t.Item1, t.Item2);
            }

            GameManager.AddOnGameStartedListener(OnGameStarted);
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            EventCycle = null;
            EventPhase = null;
            EventTicksToPhaseEndOverriden = null;
            EventPreChangingPhase = null;

            TickInCycleToPhase?.Clear();
            TickInCycleToPhase = null;

            _PhaseNameToDuration?.Clear();
            _PhaseNameToDuration = null;

            CoreEventNewPhase = null;

            GameManager?.RemoveOnGameStartedListener(OnGameStarted);
        }

        private void OnGameStarted()
        {
            GameManager.RemoveOnGameStartedListener(OnGameStarted);

            TimeManager.RegisterClient(this, 1);

            // Wraps the offset into the range 0 to BaseTicksPerCycle - 1. With 24 ticks per cycle,
            // an offset of 30 gives 6, and an offset of -5 gives -5 in C#, which the branch turns
            // into 24 - 5 = 19.
            int tmpTickToSkip = Defaults.Data.StartingTimeOffset % Defaults.Data.BaseTicksPerCycle;

            if (tmpTickToSkip < 0)
            {
                tmpTickToSkip = Defaults.Data.BaseTicksPerCycle + tmpTickToSkip;
            }

            int tmpTicksToPhaseEndOverride = 0;

            if (tmpTickToSkip > 0)
            {
                int tmpTickIteration = 0;

                // Finds the phase that contains the offset. With durations 8, 4, 12 and an offset
                // of 10, the running total reaches 12 on the second phase, so TickInCycle becomes
                // 8 and 2 ticks are left in that phase.
                foreach (PCDataDefaultsTuple.PhasesTuple t in Defaults.Data.Phases)
                {
                    tmpTickIteration += t.Item2;

                    if (tmpTickToSkip < tmpTickIteration)
                    {
                        // TickInCycle is set to the phase start so that TryToChangePhase finds a
                        // table entry and enters that phase.
                        TickInCycle = tmpTickIteration - t.Item2;
                        tmpTicksToPhaseEndOverride = (tmpTickIteration) - tmpTickToSkip;
                        break;
                    }
                }
            }
            else
            {
                TickInCycle = tmpTickToSkip;
            }

            Cycle = 0;
            Milestone = 0;

            TryToChangePhase();

            // After the phase has been entered, the clock moves on to the real offset and the
            // remaining ticks are corrected. Listeners are told, because NewPhase had reset
            // TicksToPhaseEnd to the full duration.
            if (tmpTickToSkip > 0)
            {
                TickInCycle = tmpTickToSkip;
                TicksToPhaseEnd = tmpTicksToPhaseEndOverride;
                EventTicksToPhaseEndOverriden?.Invoke();
            }
        }

        protected override void HandleDeserialization(System.Runtime.Serialization.StreamingContext context)
        {
            base.HandleDeserialization(context);
            lock (GameManager)
            {
                // The forwarding to the core event is set up again once loading finishes.
                GameManager.EventGameLoaded += OnGameLoaded;
            }
        }

        private void OnGameLoaded()
        {
            GameManager.EventGameLoaded -= OnGameLoaded;

            // Removing before adding leaves exactly one forwarding subscription, even if one
            // already exists.
            EventPhase -= CoreEventNewPhase.Invoke;
            EventPhase += CoreEventNewPhase.Invoke;
        }
        #endregion

        #region Tick
        public void OnTick(int tickFrequency)
        {
            NeedUpdateTickCounter++;

            // Needs are updated once every NeedValueChangeTicks ticks, and the counter then
            // restarts at zero.
            if (NeedUpdateTickCounter >= Defaults.Data.NeedValueChangeTicks)
            {
                NeedUpdateTickCounter = 0;

                foreach(PCCitizen c in CitizenManager.GetState().Citizens)
                {
                    c.NeedManager.UpdateNeeds();
                }
            }

            int tmpCitizenDeathsCountChangedAtTick = CitizenManager.GetState().CitizenDeathsCountChangedAtTick;

            // Handle citizen death counts for notification reset
            if (tmpCitizenDeathsCountChangedAtTick > 0 && TimeManager.CurrentTick - tmpCitizenDeathsCountChangedAtTick >= Defaults.MortalityNotificationLifeTicks)
            {
                CitizenManager.ResetCitizenDeathsForNotification();
            }

            TickInCycle++;
            TicksToPhaseEnd--;

            // On reaching BaseTicksPerCycle, NewCycle resets TickInCycle to 0, so the call at 207
            // enters the phase that starts at tick 0.
            if (TickInCycle == Defaults.Data.BaseTicksPerCycle)
            {
                NewCycle();
            }
            
            TryToChangePhase();
        }


        private void TryToChangePhase()
        {
            if (TickInCycleToPhase.TryGetValue(TickInCycle, out string tmpPhase))
            {
                NewPhase(tmpPhase);
            }
        }

        private void NewMilestone() 
        {
            Cycle = 0;
            Milestone++;
        }
        private void NewCycle()
        {
            Cycle++;
            TickInCycle = 0;

            // Once Cycle reaches CyclesPerMilestone, Cycle is set back to 0 and Milestone
            // increases. EventCycle then receives the updated milestone.
            if (Cycle == Defaults.Data.CyclesPerMilestone)
            {
                NewMilestone();
            }

            EventCycle?.Invoke(Milestone);
        }

        private void NewPhase(string phase)
        {
            // Listeners get the new phase name while Phase still holds the old one.
            EventPreChangingPhase?.Invoke(phase);

            Phase = phase;

            // The dictionary indexer throws if the phase name is not in the table, and this
            // includes names passed to ForcePhaseChange.
            TicksToPhaseEnd = _PhaseNameToDuration[Phase];

            EventPhase?.Invoke(Phase);
        }

        private void Pause()
        {
            TimeManager.UnregisterClient(this);
        }
        private void Play()
        {
            TimeManager.RegisterClient(this, 1);
        }

        /// <summary>
        /// TickInCycle is left as it is, so the next scheduled start tick still switches phase as
        /// usual.
        /// </summary>
        public void ForcePhaseChange(string phase)
        {
            NewPhase(phase);
        }

        /// <summary>
        /// This resets TickInCycle to 0 but does not change the phase itself.
        /// </summary>
        public void ForceNewCycle()
        {
            NewCycle();
        }

        /// <summary>
        /// Gives the fraction of the current phase that has passed. For example, a duration of 8
        /// with 2 ticks left gives 6 / 8 = 0.75. The result is clamped because TicksToPhaseEnd can
        /// fall below zero or be overridden.
        /// </summary>
        public float CurrentPhasePercentage()
        {
            int tmpPhaseDuration = PhaseNameToDuration[Phase];

            return Mathf.Clamp01((float)(tmpPhaseDuration - TicksToPhaseEnd) / (float)tmpPhaseDuration);
        }
        #endregion
        #endregion
    }
}
