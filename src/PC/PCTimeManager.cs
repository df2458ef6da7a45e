/*
 * Runs the game clock. Each PCUpdate adds a capped frame delta to the runtime state's CurrentTime
 * and turns every whole TickTime of it into a tick, calling each registered ITimeClient whose
 * frequency divides the new tick number. Clients are kept in a dictionary on the runtime state,
 * and register or unregister calls made while a tick runs are queued until that tick's client pass
 * ends. Speed is held in TimeScaleIndex as -2 for paused, -1 for normal, or an index into
 * FastForwardTimeScales. It is changed by the public speed methods, optional input buttons and
 * schedule phase changes, which set Unity's Time.timeScale and raise events on the state. Ticking
 * needs an active state, which PrepareToPlay sets after InitializeAndStart has created the
 * milestone; Reset destroys the state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zenject;
using PC.Citizens;
using PC.PCInput;
using IXRANEX;

namespace PC
{
    [CreateAssetMenu(fileName = nameof(PCTimeManager), menuName = "PC/TimeManager")]
    public class PCTimeManager : PCManagerWithState<PCTimeState>, IUpdatable, ITimeManager
    {
        /// <summary>
        /// Caps one frame's scaled delta after multiplying by Time.timeScale, so at time scale 4 a
        /// long frame adds at most 0.4 seconds; the telemetry clock caps its unscaled delta at a
        /// third of it.
        /// </summary>
        public const float TICK_TIME = 0.1f;
        /// <summary>
        /// Minutes in one day; GetHoursAndMinutsCorespondWihTick maps a whole cycle onto this
        /// range.
        /// </summary>
        public const int MAX_MINUTES = 24 * 60;

        [Inject] private PCDefaults Defaults;
        [Inject] private IGameManager GameManager;
        [Inject] private PCTelemetryManager TelemetryManager;
        [Inject] PCCitizenManager CitizenManager;
        [Inject(Id = "CoreEventTimePause")] private VMEventVoid CoreEventTimePause;
        [Inject(Id = "CoreEventTimePlay")] private VMEventVoid CoreEventTimePlay;

        [field: Inject] public PCUpdateController UpdateController { get; }

        /// <summary>
        /// Null when CitizenManager is null; GetRestPhaseDuration reads the phase durations through
        /// it.
        /// </summary>
        private PCCitizenScheduleManager ScheduleManager => CitizenManager?.ScheduleManager;

        /// <summary>
        /// Optional: without an input manager, RebindEvents skips the speed-button bindings and
        /// speed changes only through the public methods and phase events.
        /// </summary>
        [InjectOptional] IInputManager InputManager;

        /// <summary>
        /// Seconds of accumulated time per tick; PrepareToPlay overwrites the serialized value with
        /// Defaults.BaseTickFrequency.
        /// </summary>
        [SerializeField] private float TickTime;
        /// <summary>
        /// Set by InterruptTicks to stop the tick loop after the current tick; cleared at the end
        /// of each PCUpdate that passes the IsStarted check, so a request lasts one frame.
        /// </summary>
        [NonSerialized] private bool _InterruptTicks;
        /// <summary>
        /// Unity frame count of the most recent tick, compared with Time.frameCount by
        /// WasTickAtCurrentFrame.
        /// </summary>
        [NonSerialized] private int _LastTickAtFrame;
        public int LastTickAtFrame => _LastTickAtFrame;
        public bool WasTickAtCurrentFrame => _LastTickAtFrame == Time.frameCount;

        /// <summary>
        /// Multipliers indexed by TimeScaleIndex: the last entry is the skip speed, the one before
        /// it the leisure speed, and indexes 1 and 2 belong to the second and third speed buttons.
        /// </summary>
        [SerializeField] public List<int> FastForwardTimeScales = new List<int>();

        [SerializeField] private bool Log;
        /// <summary>
        /// Reused buffer for RemoveNullClients, because entries cannot be removed from the Clients
        /// dictionary while it is being enumerated.
        /// </summary>
        private List<ITimeClient> NullClientsToRemove = new List<ITimeClient>();
        /// <summary>
        /// -2 means paused, -1 normal speed, 0 or more an index into FastForwardTimeScales;
        /// PCUpdate checks for -2 to hold back ticks.
        /// </summary>
        private int TimeScaleIndex = -1;
        /// <summary>
        /// Speed index restored by SetBeforePauseTime; it stays -1 until the first Pause, which
        /// gives normal play.
        /// </summary>
        private int BeforePauseTimeScale = -1;

        /// <summary>
        /// Returns 1 both while playing normally and while paused, because both indexes are
        /// negative; only fast-forward returns a value from the list.
        /// </summary>
        public int TimeScale
        {
            get
            {
                if (TimeScaleIndex >= 0)
                    return FastForwardTimeScales[TimeScaleIndex];
                return 1;
            }
        }

        /// <summary>
        /// With four scales these give 3 and 2; with one entry LeisureTimeScaleIndex is -1, which
        /// SetTimeScale treats as Play.
        /// </summary>
        public int SkipTimeScaleIndex { get { return FastForwardTimeScales.Count - 1; } }
        public int LeisureTimeScaleIndex { get { return FastForwardTimeScales.Count - 2; } }
        /// <summary>
        /// 0 when there is no runtime state, so it can be read before InitializeAndStart or after
        /// Reset.
        /// </summary>
        public int CurrentTick { get { return RuntimeState != null ? RuntimeState.CurrentTick : 0; } }
        /// <summary>
        /// Ticks counted from the starting offset that InitializeAndStart adds to CurrentTick;
        /// ShouldTriggerAtCurrentTick compares against this value.
        /// </summary>
        public int GameCurrentTick { get { return CurrentTick - Defaults.Data.StartingTimeOffset; } }
        public bool GetTimePaused { get { return RuntimeState.TimePaused; } }
        public bool GetTimeFastForwarded { get { return RuntimeState.TimeFastForwarded; } }
        public int GetBeforePauseTimeScale { get { return BeforePauseTimeScale; } }
        public int TicksPerHalfCycle { get { return RuntimeState.TicksPerHalfCycle; } }

        /// <summary>
        /// True during a client's OnTick when the accumulated time still covers at least one more
        /// tick in the same PCUpdate.
        /// </summary>
        public bool WillBeAnotherTickInThisFrame { get { return _WillBeAnotherTickInThisFrame; } }

        //Listener
        public void AddStateTimeMilestoneProgressUpdatedListener(Action<int> listener) { RuntimeState.StateTimeMilestoneProgressUpdated += listener; }
        public void RemoveStateTimeMilestoneProgressUpdatedListener(Action<int> listener) { RuntimeState.StateTimeMilestoneProgressUpdated -= listener; }
        public void AddStateTimeMilestoneUpdatedListener(Action<int> listener) { RuntimeState.StateTimeMilestoneUpdated += listener; }
        public void RemoveStateTimeMilestoneUpdatedListener(Action<int> listener) { RuntimeState.StateTimeMilestoneUpdated -= listener; }

        //SBService
        public VMScriptableObject GetStateSO() { return GetState(); }

        /// <summary>
        /// The milestone must exist before PrepareToPlay, whose RebindEvents subscribes to its
        /// events. Its Initialize registers it at frequency 1 at once because no tick is running.
        /// The starting offset is added on every call, so each call shifts CurrentTick again.
        /// </summary>
        public void InitializeAndStart()
        {
            RuntimeState.TimeMilestone = GenericFactory.Create<PCTimeMilestone>(RuntimeState);
            RuntimeState.TimeMilestone.Initialize();

            RuntimeState.CurrentTick += Defaults.Data.StartingTimeOffset;
            // Integer division, so a 1001-tick cycle gives 500.
            RuntimeState.TicksPerHalfCycle = Defaults.Data.BaseTicksPerCycle / 2;

            PrepareToPlay();
        }

        /// <summary>
        /// Returns to normal speed by writing Time.timeScale and TimeScaleIndex directly, so unlike
        /// Play it raises no started, changed or unpause events and leaves TimePaused unchanged.
        /// </summary>
        public void PrepareToPlay()
        {
            TickTime = Defaults.BaseTickFrequency;

            //Always activate time manager
            RuntimeState.Active = true;

            Time.timeScale = 1f;
            TimeScaleIndex = -1;
            CallTimeScaleChangeEventInTelemetry();
            RebindEvents();
            // -1 leaves the frame rate at Unity's platform default.
            Application.targetFrameRate = -1;
        }

        //Must be called after time manager has been created
        private void RebindEvents()
        {
            RegisterOnTimeMilestoneEvents();

            // Removing each handler before adding it keeps one subscription even when
            // PrepareToPlay runs many times; every binding here follows the same pattern.
            RuntimeState.ScheduleManager.EventPhase -= OnPhaseChanged;
            RuntimeState.ScheduleManager.EventPhase += OnPhaseChanged;

            if (InputManager != null)
            {
                InputManager.FastForwardTimeButtonDown -= SetFasterForward;
                InputManager.FastForwardTimeButtonDown += SetFasterForward;

                InputManager.SlowDownTimeButtonDown -= SlowDownTime;
                InputManager.SlowDownTimeButtonDown += SlowDownTime;

                InputManager.CycleThroughTimeSpeedButtonDown -= CycleThroughTimeSpeed;
                InputManager.CycleThroughTimeSpeedButtonDown += CycleThroughTimeSpeed;

                InputManager.EventTimeSpeed1ButtonDown -= OnTimeSpeed1ButtonDown;
                InputManager.EventTimeSpeed1ButtonDown += OnTimeSpeed1ButtonDown;

                InputManager.EventTimeSpeed2ButtonDown -= OnTimeSpeed2ButtonDown;
                InputManager.EventTimeSpeed2ButtonDown += OnTimeSpeed2ButtonDown;

                InputManager.EventTimeSpeed3ButtonDown -= OnTimeSpeed3ButtonDown;
                InputManager.EventTimeSpeed3ButtonDown += OnTimeSpeed3ButtonDown;
            }

            //We must unregister clients before the game is saved so that it is not dirty each save.
            GameManager.EventBeforeGameSaved -= OnBeforeGameSaved;
            GameManager.EventBeforeGameSaved += OnBeforeGameSaved;
        }

        /// <summary>
        /// Unsubscribes from the save event only when PCGameController.CanExecuteOnDestroyMethod
        /// allows it; the base cleanup runs in either case.
        /// </summary>
        public override void OnDestroy()
        {
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                GameManager.EventBeforeGameSaved -= OnBeforeGameSaved;
            }

            base.OnDestroy();
        }

        private void OnBeforeGameSaved()
        {
            Debug.Log($"{this} UnregisterWaitingClients()");
            UnregisterWaitingClients();
        }

        private void RegisterOnTimeMilestoneEvents()
        {
            RuntimeState.TimeMilestone.TimeMilestoneProgressUpdated -= OnMilestoneProgressUpdated;
            RuntimeState.TimeMilestone.TimeMilestoneProgressUpdated += OnMilestoneProgressUpdated;

            RuntimeState.TimeMilestone.TimeMilestoneUpdated -= OnMilestoneUpdated;
            RuntimeState.TimeMilestone.TimeMilestoneUpdated += OnMilestoneUpdated;
        }

        /// <summary>
        /// Flushes pending unregistrations, destroys the runtime state object and drops the
        /// reference, after which IsStarted is false and PCUpdate returns at once. Unity's bool
        /// conversion makes an already destroyed state skip the cleanup, but it is still set to
        /// null.
        /// </summary>
        public void Reset()
        {
            if (RuntimeState)
            {
                UnregisterWaitingClients();

                VMScriptableObject.DestroyImmediate(RuntimeState);
                RuntimeState.AfterReset();
            }
            RuntimeState = null;
        }

        public bool IsStarted()
        {
            return RuntimeState && RuntimeState.Active;
        }

        public float GetCurrentTime()
        {
            if (!RuntimeState)
                return 0;

            return RuntimeState.CurrentTime;
        }

        /// <summary>
        /// True first when the game tick equals offsetCheckTime, then every standardCheckTime ticks
        /// after it; with offset 10 and standard 5 it is true at 10, 15 and 20 and false at 9 or
        /// 12. standardCheckTime must be nonzero, since the modulo throws once the tick passes the
        /// offset.
        /// </summary>
        public bool ShouldTriggerAtCurrentTick(int offsetCheckTime, int standardCheckTime)
        {
            if (GameCurrentTick < offsetCheckTime)
                return false;
            if (GameCurrentTick == offsetCheckTime)
                return true;
            return (GameCurrentTick - offsetCheckTime) % standardCheckTime == 0;
        }

        public int GetCurrentMilestone()
        {
            if (!RuntimeState.TimeMilestone)
                return 0;
            return RuntimeState.TimeMilestone.GetCurrentMilestone();
        }
        public int GetCurrentDay() { return Mathf.FloorToInt(GetCurrentDayAsFloat()); }
        public int GetDayCorespondWithTick(int tick) { return Mathf.FloorToInt(GetDayCorespondWithTickAsFloat(tick)); }
        public float GetCurrentDayAsFloat() { return GetDayCorespondWithTickAsFloat(RuntimeState.CurrentTick); }
        /// <summary>
        /// Works from a raw tick that includes the starting offset, shifting it forward by
        /// CycleDelayedStartFactor of a cycle before dividing by the cycle length.
        /// </summary>
        public float GetDayCorespondWithTickAsFloat(int tick)
        {
            int cycleDuration = Defaults.Data.BaseTicksPerCycle;

            //Return first day while cycle is lesser than zero.
            if (cycleDuration < 0)
                return 1.0f;

            // With a 1000-tick cycle and factor 0.25, tick 1500 gives (1500 + 250) / 1000 = 1.75
            // before the adjustment below.
            float day = (tick + cycleDuration * Defaults.Data.CycleDelayedStartFactor) / cycleDuration;

            // Adds one day when StartingTimeOffset <= (1 - factor) * StartingTimeOffset. With
            // factor 0.25 this holds for offsets of 0 or less and fails for positive ones, so 1.75
            // becomes 2.75 only for a non-positive offset.
            if (Defaults.Data.StartingTimeOffset <= (1.0f - Defaults.Data.CycleDelayedStartFactor) * Defaults.Data.StartingTimeOffset)
                day++;
            return day;
        }
        /// <summary>
        /// The custom numeric format copies "tick=" literally and pads the number to six digits,
        /// giving for example tick=001234, four spaces, then 02d07:30.
        /// </summary>
        public string GetDebugTimeString(int tick)
        {
            GetHoursAndMinutsCorespondWihTick(tick, out int hours, out int minutes);

            string day = GetDayCorespondWithTick(tick).ToString("00");
            string sHours = hours.ToString("00");
            string sMinutes = minutes.ToString("00");
            return tick.ToString("tick=000000") + "    " + day + "d" + sHours + ":" + sMinutes;
        }
        /// <summary>
        /// Static, so it reads PCDefaults.Instance rather than the injected Defaults. The tick's
        /// place in its cycle is shifted by the delayed-start fraction and wrapped once, then
        /// InverseLerp, which clamps to 0..1, maps it onto 0..1440 minutes.
        /// </summary>
        public static void GetHoursAndMinutsCorespondWihTick(int tick, out int hours, out int minutes)
        {
            PCDefaults def = PCDefaults.Instance;
            int cycleDuration = def.Data.BaseTicksPerCycle;
            float time = tick % cycleDuration + cycleDuration * def.Data.CycleDelayedStartFactor;
            if (time > cycleDuration)
                time = time - cycleDuration;

            float minTime = Mathf.InverseLerp(0, cycleDuration, time) * MAX_MINUTES;
            //Do not remove those f, they are needed!
            int minute = (int)(minTime % (60f)) / 15;
            // Minutes are floored to a quarter hour. With a 1000-tick cycle and factor 0.25, tick
            // 310 gives time 560, then 806.4 minutes, then 26 past the hour, shown as 15, at hour
            // 13: 13:15.
            minutes = (minute < 4) ? (minute * 15) : 0;

            int hour = Mathf.FloorToInt(minTime / (60f));
            // Hour 24, reached when time equals a whole cycle, is shown as 0. A negative tick can
            // leave time below 0, which InverseLerp clamps to 00:00.
            hours = (hour < 24) ? (hour) : 0;
        }

        /// <summary>
        /// Day as a one-decimal number for telemetry, measured from the tick plus the rest phase
        /// duration, or 0 when that duration is unknown. With CurrentTick 1500, rest 200 and a
        /// 1000-tick cycle: 1700 / 1000 + 1 = 2.7.
        /// </summary>
        public decimal Telemetry_GetDaytime()
        {
            decimal value = 0;
            int restDuration = GetRestPhaseDuration();
            if (restDuration >= 0)
            {
                value = (decimal)(RuntimeState.CurrentTick + restDuration) / (decimal)Defaults.Data.BaseTicksPerCycle + decimal.One;
                value = Decimal.Round(value, 1, MidpointRounding.AwayFromZero);
            }

            return value;
        }

        /// <summary>
        /// Duration of the phase named Phase_Rest, or -1 when the schedule has no duration map or
        /// no such entry.
        /// </summary>
        int GetRestPhaseDuration()
        {
            if (ScheduleManager.PhaseNameToDuration != null)
            {
                if (ScheduleManager.PhaseNameToDuration.TryGetValue("Phase_Rest", out int duration))
                    return duration;
            }
            return -1;
        }

        // Get number of ticks per milestone
        public int GetTicksPerMilestone()
        {
            return RuntimeState.TimeMilestone.GetTicksPerMilestone();
        }

        // get how much is done until next milestone
        public float GetCurrentMilestoneProgress()
        {
            return RuntimeState.TimeMilestone.GetProgress();
        }

        /// <summary>
        /// This frame's delta after the TICK_TIME clamp; it is 0 while paused, because Unity
        /// reports no scaled delta at time scale 0.
        /// </summary>
        public float TickDeltaTime { get; private set; } = 0.0f;

        #region TIMEMANAGERSTATES
        /// <summary>
        /// Values stored in TimeScaleIndex: -2 and -1 are the pause and normal markers, and 1 and 2
        /// are FastForwardTimeScales indexes used by the second and third speed buttons.
        /// </summary>
        public int GetPauseTimeScale => -2;
        public int GetPlayTimeScale => -1;
        public int GetFastForwardLevel1Scale => 1;
        public int GetFastForwardLevel2Scale => 2;
        #endregion

        bool _WillBeAnotherTickInThisFrame = false;

        /// <summary>
        /// Runs one tick for each whole TickTime in the accumulated CurrentTime and keeps the
        /// remainder for later frames. With TickTime 0.1 and CurrentTime 0.25, two ticks run and
        /// 0.05 carries over.
        /// </summary>
        public void PCUpdate()
        {
            if (!IsStarted())
                return;

            TickDeltaTime = Mathf.Clamp(Time.deltaTime, 0f, TICK_TIME * Time.timeScale);
            RuntimeState.CurrentTime += TickDeltaTime;

            float tickDeltaTime = TickDeltaTime;

            // Raises the resumed event on the first frame with a nonzero delta after Pause has
            // cleared WasUnpaused.
            if (TickDeltaTime > 0f && !RuntimeState.WasUnpaused)
            {
                RuntimeState.WasUnpaused = true;
                RuntimeState.InvokeEventTimeResumed();
            }

            _WillBeAnotherTickInThisFrame = false;
            // Save blocking opens before the loop and closes after it, so it covers every tick of
            // the frame, including loops left early by break.
            GameManager.StartBlockSaveByElement(RuntimeState);
            while (RuntimeState.CurrentTime >= TickTime)
            {
                //WARNING ! If game is in pause mode, and you do it without adding this condition, teleportation will happen.
                if (TimeScaleIndex == -2)
                {
                    // Takes back what is left of this frame's delta (tickDeltaTime drops by
                    // TickTime for each tick already run) and stops. No tick runs while the index
                    // says paused, even when a client paused during an earlier tick of this frame.
                    RuntimeState.CurrentTime -= tickDeltaTime;
                    break;
                }

                tickDeltaTime -= TickTime;

                RuntimeState.CurrentTime -= TickTime;
                // While IsUpdating is set, RegisterClient and UnregisterClient calls made from
                // OnTick go to the pending collections, because changing Clients during the
                // foreach below would throw InvalidOperationException.
                RuntimeState.IsUpdating = true;
                RuntimeState.CurrentTick++;
                _LastTickAtFrame = Time.frameCount;

                _WillBeAnotherTickInThisFrame = RuntimeState.CurrentTime >= TickTime;

                if (Log)
                    Debug.LogFormat($"{nameof(PCTimeManager)}.TimeUpdate tick number [{{0}}]", RuntimeState.CurrentTick);

                foreach (var client in RuntimeState.Clients)
                {
                    // A client unregistered earlier in this tick, even by another client's OnTick,
                    // is skipped at once, though it stays in Clients until the flush below.
                    if (RuntimeState.ClientsToUnregisterSet.Contains(client.Key))
                        continue;

                    // A client runs on ticks divisible by its frequency, so frequency 5 runs on
                    // ticks 5, 10 and 15. Exceptions are logged per client, so one failure does
                    // not stop the rest.
                    if (RuntimeState.CurrentTick % client.Value == 0)
                    {
                        try
                        {
                            client.Key.OnTick(client.Value);
                        }
                        catch(System.Exception e)
                        {
                            Debug.LogError(e);
                            Debug.LogError($"{nameof(PCTimeManager)}.TimeUpdate OnTick for client {client.Key} failed because of Exception.");
                        }
                    }
                }
                // Unregistering before registering means a client unregistered and registered
                // again in the same tick ends up registered. Clients added during this tick get
                // their first OnTick on a later tick.
                UnregisterWaitingClients();
                RegisterWaitingClients();

                RuntimeState.IsUpdating = false;

                // Checked only after a whole tick, so an interrupt drops the remaining ticks of
                // this frame; their time stays in CurrentTime and runs in later frames.
                if (_InterruptTicks)
                {
                    Debug.LogWarning($"{nameof(PCTimeManager)}.TimeUpdate Ticks interrupted");
                    break;
                }
            }

            GameManager.StopBlockSaveByElement(RuntimeState);
            _InterruptTicks = false;

            CallGameTickEventInTelemetry();
        }

        /// <summary>
        /// Frequency 0 is rejected because the tick loop takes CurrentTick modulo it, which would
        /// throw DivideByZeroException. During a tick the registration is queued until the client
        /// pass ends; otherwise it takes effect now.
        /// </summary>
        public void RegisterClient(ITimeClient client, int frequency)
        {
            if (frequency == 0)
            {
                Debug.LogError($"{nameof(PCTimeManager)}.RegisterClient: cannot register client[{client}] with frequency[{frequency}]");
                return;
            }

            var clientTuple = new Tuple<int, ITimeClient>(frequency, client);

            CheckIsAlreadyRegistered(client);

            if (RuntimeState.IsUpdating)
            {
                RuntimeState.ClientsToRegister.Add(clientTuple);
            }
            else
            {
                DoRegisterClient(clientTuple);
            }
        }

        void CheckIsAlreadyRegistered(ITimeClient client)
        {
        }

        /// <summary>
        /// Null entries are dropped first, because a null key would make the dictionary lookup in
        /// DoRegisterClient throw.
        /// </summary>
        void RegisterWaitingClients()
        {
            RuntimeState.ClientsToRegister.RemoveAll(ClientIsUnityNull);

            RuntimeState.ClientsToRegister.ForEach(DoRegisterClient);
            RuntimeState.ClientsToRegister.Clear();
        }

        /// <summary>
        /// Each client maps to one frequency. Registering again with the same one only warns; with
        /// a different one it warns and replaces it. The disposal check only logs, and registration
        /// still goes ahead.
        /// </summary>
        void DoRegisterClient(Tuple<int, ITimeClient> clientTuple)
        {
            if (InternalDestroy)
            {
                Debug.LogError($"Time Manager Was Disposed!");
            }
            
            int frequency = clientTuple.Item1;
            var client = clientTuple.Item2;

            int oldFrequency;
            if (RuntimeState.Clients.TryGetValue(client, out oldFrequency))
            {
                if(oldFrequency == frequency)
                {
                    Debug.LogWarning($"{client} is already registered in TimeManager.Clients with same frequency: {oldFrequency}");
                    return;
                }
                Debug.LogWarning($"{client} is already registered in TimeManager.Clients with other frequencies - Old frequency: {oldFrequency} -> New frequency: {frequency}");
            }

            RuntimeState.Clients[client] = frequency;
        }

        /// <summary>
        /// With no runtime state there is nothing to remove. During a tick, a pending registration
        /// is cancelled and reported as unregistered at once, and the client is marked so the rest
        /// of the tick skips it and the flush removes it.
        /// </summary>
        public void UnregisterClient(ITimeClient client)
        {
            if (!RuntimeState)
                return;

            if (RuntimeState.IsUpdating)
            {
                //We first check if it is in the pending registration queue
                //If that is the case, an exception in OnTick in tick update prevented RegisterWaitingClients
                //(RegisterWaitingClients is called after the OnTick loop)
                //In that case, we unregister the client that has not yet been registered

                int clientIndex = RuntimeState.ClientsToRegister.FindIndex(c => c.Item2 == client);
                if (clientIndex >= 0)
                {
                    RuntimeState.ClientsToRegister.RemoveAt(clientIndex);
                    RuntimeState.InvokeEventClientUnregistered(client);
                }

                RuntimeState.ClientsToUnregisterSet.Add(client);
            }
            else
            {
                DoUnregisterClient(client);
            }
        }

        /// <summary>
        /// Null entries are skipped because Dictionary.Remove throws on a null key; the set is
        /// cleared either way.
        /// </summary>
        void UnregisterWaitingClients()
        {
            var clients = RuntimeState.Clients;
            foreach (var clientToRemove in RuntimeState.ClientsToUnregisterSet)
            {
                if (ClientIsUnityNull(clientToRemove))
                    continue;

                DoUnregisterClient(clients, clientToRemove);
            }

            RuntimeState.ClientsToUnregisterSet.Clear();
        }

        /// <summary>
        /// Finds clients whose Unity object was destroyed without unregistering: the object cast
        /// still holds a reference while Unity's bool conversion reports it dead. Clients that are
        /// not Unity objects are never removed here. Removal runs in a second pass because the
        /// dictionary cannot change during its own enumeration.
        /// </summary>
        void RemoveNullClients()
        {
            NullClientsToRemove.Clear();
            foreach (var client in RuntimeState.Clients)
            {
                var asUnityBehaviour = client.Key as UnityEngine.Object;
                if ((object)asUnityBehaviour != null && !asUnityBehaviour)
                {
                    Debug.LogError($"{client.Key} was not unregistered. REPORT IF YOU SEE THIS LOG!");
                    NullClientsToRemove.Add(client.Key);
                }
            }
            for (int i=0; i<NullClientsToRemove.Count; ++i)
            {
                var clientToRemove = NullClientsToRemove[i];
                RuntimeState.Clients.Remove(clientToRemove);
                RuntimeState.InvokeEventClientUnregistered(clientToRemove);
            }
            NullClientsToRemove.Clear();
        }

        bool ClientIsUnityNull(Tuple<int, ITimeClient> client)
        {
            return ClientIsUnityNull(client.Item2);
        }

        /// <summary>
        /// The comparison through the interface is a plain reference check, so a destroyed Unity
        /// object counts as non-null here, unlike in RemoveNullClients.
        /// </summary>
        bool ClientIsUnityNull(ITimeClient client)
        {
            return client == null;
        }

        void DoUnregisterClient(ITimeClient clientToRemove)
        {
            DoUnregisterClient(RuntimeState.Clients, clientToRemove);
        }

        /// <summary>
        /// Raises the unregistered event only when the client was present, so repeated calls are
        /// silent.
        /// </summary>
        void DoUnregisterClient(Dictionary<ITimeClient, int> clients, ITimeClient clientToRemove)
        {
            if (clients.Remove(clientToRemove))
            {
                RuntimeState.InvokeEventClientUnregistered(clientToRemove);
            }
        }

        /*    ______  ___      ___  _______   _______  ________  
             /" _  "\|"  \    /"  |/"     "| /"      \|"      "\ 
            (: ( \___)\   \  //  /(: ______)|:        |(.  ___  :)
             \/ \      \\  \/. ./  \/    |  |_____/   )|: \   ) ||
             //  \ _    \.    //   // ___)_  //      / (| (___\ ||
            (:   _) \    \\   /   (:      "||:  __   \ |:       :)
             \_______)    \__/     \_______)|__|  \___)(________/ */

        private void OnMilestoneProgressUpdated(int currentTick) { RuntimeState.InvokeStateTimeMilestoneProgressUpdated(currentTick); }

        /// <summary>
        /// Both handlers pass milestone events from the milestone object to listeners attached to
        /// the runtime state through the Add...Listener methods.
        /// </summary>
        private void OnMilestoneUpdated(int milestone) { RuntimeState.InvokeStateTimeMilestoneUpdated(milestone); }

        /* ___________  __     ___  ___      _______  
          ("     _   ")|" \   |"  \/"  |    /" _   "| 
           )__/  \\__/ ||  |   \   \  /    (: ( \___) 
              \\_ /    |:  |    \\  \/      \/ \      
              |.  |    |.  |    /\.  \      //  \ ___ 
              \:  |    /\  |___/  \   \    (:   _(  _|
               \__|   (__________) \___)    \_______) */

        public void Pause(bool notify = true)
        {
            // Pausing from the skip speed turns skip off and saves the speed from before the skip
            // rather than the skip speed. It then resets the cache to the last index, which
            // OnPhaseChanged treats as nothing to restore.
            if (TimeScaleIndex == FastForwardTimeScales.Count - 1)
            {
                DisableSkip();
                BeforePauseTimeScale = RuntimeState.FastForwardIndexBeforeSkip;
                RuntimeState.FastForwardIndexBeforeSkip = FastForwardTimeScales.Count - 1;
            }
            else
            {
                // Pausing while already paused stores -2, so a later SetBeforePauseTime pauses
                // again.
                BeforePauseTimeScale = TimeScaleIndex;
            }

            TimeScaleIndex = -2;
            RuntimeState.TimePaused = true;
            RuntimeState.WasUnpaused = false;
            Time.timeScale = 0;
            RuntimeState.InvokeEventTimeStopped();
            CallTimeScaleChangeEventInTelemetry();

            // notify gates only the changed event; the stopped event, the core pause event and
            // EventGamePaused fire every time.
            if (notify)
                RuntimeState.InvokeEventTimeChanged(TimeScaleIndex, BeforePauseTimeScale);

            CoreEventTimePause.Invoke();
            EventGamePaused?.Invoke();
        }

        /// <summary>
        /// Raises EventGameUnpaused and the core play event even when time was already running.
        /// WasUnpaused is left for PCUpdate to set on the next frame with a delta.
        /// </summary>
        public void Play(bool notify = true)
        {
            int oldTimeScaleIndex = TimeScaleIndex;
            TimeScaleIndex = -1;
            RuntimeState.TimePaused = false;
            Time.timeScale = 1;
            RuntimeState.InvokeEventTimeStarted();
            CallTimeScaleChangeEventInTelemetry();

            if (notify)
                RuntimeState.InvokeEventTimeChanged(TimeScaleIndex, oldTimeScaleIndex);

            CoreEventTimePlay.Invoke();
            EventGameUnpaused?.Invoke();
        }

        /// <summary>
        /// index must be a valid FastForwardTimeScales position, because the list is read without a
        /// check; Time.timeScale takes the multiplier itself. EventGameUnpaused fires only when
        /// leaving pause.
        /// </summary>
        public void SetFastForward(int index, bool notify = true)
        {
            int oldTimeScaleIndex = TimeScaleIndex;
            TimeScaleIndex = index;
            RuntimeState.TimePaused = false;
            Time.timeScale = FastForwardTimeScales[index];
            RuntimeState.InvokeEventTimeStarted();
            CallTimeScaleChangeEventInTelemetry();

            if (notify)
                RuntimeState.InvokeEventTimeChanged(TimeScaleIndex, oldTimeScaleIndex);

            if (oldTimeScaleIndex == -2)
            {
                EventGameUnpaused?.Invoke();
            }
        }

        /// <summary>
        /// Restores the speed saved by Pause through SetTimeScale; the initial -1 gives normal
        /// play.
        /// </summary>
        public void SetBeforePauseTime()
        {
            SetTimeScale(BeforePauseTimeScale);
        }

        /// <summary>
        /// Steps up one speed: paused to normal, normal to index 1, index 1 to index 2; at any
        /// other index nothing happens.
        /// </summary>
        private void SetFasterForward()
        {
            switch (TimeScaleIndex)
            {
                case -2:
                    Play();
                    break;
                case -1:
                    SetTimeScale(1);
                    break;
                case 1:
                    SetTimeScale(2);
                    break;
            }
        }

        /// <summary>
        /// Steps down one speed: index 2 to 1, 1 to normal, normal to paused; paused and other
        /// indexes are left as they are.
        /// </summary>
        private void SlowDownTime()
        {
            switch (TimeScaleIndex)
            {
                case -1:
                    SetTimeScale(-2);
                    break;
                case 1:
                    SetTimeScale(-1);
                    break;
                case 2:
                    SetTimeScale(1);
                    break;
            }
        }

        /// <summary>
        /// Cycles paused, normal, index 1, index 2 and back to paused; any other index does
        /// nothing.
        /// </summary>
        private void CycleThroughTimeSpeed()
        {
            switch (TimeScaleIndex)
            {
                case -2:
                    Play();
                    break;
                case -1:
                    SetTimeScale(1);
                    break;
                case 1:
                    SetTimeScale(2);
                    break;
                case 2:
                    Pause();
                    break;
            }
        }

        /// <summary>
        /// Any index of -2 or below, or past the end of the list, pauses; -1 plays; the rest
        /// fast-forward. With four scales, 4 pauses and 3 runs the skip speed; with an empty list
        /// every non-negative index pauses.
        /// </summary>
        private void SetTimeScale(int timeScaleIndex)
        {
            if (timeScaleIndex <= -2 || timeScaleIndex >= FastForwardTimeScales.Count)
                Pause();
            else if (timeScaleIndex == -1)
                Play();
            else
            {
                SetFastForward(timeScaleIndex);
            }
        }

        public Action EventGamePaused;
        public Action EventGameUnpaused;

        public bool CanSkipPhase { get { return RuntimeState.ScheduleManager.Phase == "Phase_Rest"; } }
        public bool CanLeisurePhaseFastForward { get { return RuntimeState.ScheduleManager.Phase != "Phase_Work"; } }

        /// <summary>
        /// Keeps the cached value when already at the leisure or skip speed, so boosting twice
        /// still restores the speed chosen before the first boost. Normal and paused indexes are
        /// cached as well.
        /// </summary>
        private void CacheTimeScaleIndexBeforeSkip()
        {
            //Can cache the index only when it's lesser than DebugExtraSpeed (forceSkip)
            if (TimeScaleIndex < FastForwardTimeScales.Count - 2)
                RuntimeState.FastForwardIndexBeforeSkip = TimeScaleIndex;
        }

        /// <summary>
        /// Allowed only outside Phase_Work; caches the current speed and then jumps to the
        /// second-to-last speed.
        /// </summary>
        public void SetLeisurePhaseMaxForward()
        {
            if (!CanLeisurePhaseFastForward)
                return;
            CacheTimeScaleIndexBeforeSkip();
            SetTimeScale(LeisureTimeScaleIndex);
        }

        public void InterruptTicks()
        {
            _InterruptTicks = true;
        }

        /// <summary>
        /// Allowed only in Phase_Rest. The skip-enabled event fires before the speed changes, and
        /// the current speed is cached first so OnPhaseChanged can restore it.
        /// </summary>
        public void SkipPhase()
        {
            if (!CanSkipPhase)
                return;
            RuntimeState.InvokeEventSkipEnabled();
            CacheTimeScaleIndexBeforeSkip();
            SetTimeScale(SkipTimeScaleIndex);
        }

        private void DisableSkip()
        {
            if (TimeScaleIndex == FastForwardTimeScales.Count - 1)
                RuntimeState.InvokeEventSkipDisabled();
        }

        /// <summary>
        /// On entering Phase_Work at the leisure or skip speed, a cached speed below the leisure
        /// index is restored and the cache is reset to the last index. With four scales, a player
        /// at index 1 who skips runs at index 3 and goes back to 1 when work starts. On
        /// Phase_Leisure the leisure speed is applied only when RestTimeAutoSpeed is set.
        /// </summary>
        void OnPhaseChanged(string newPhase)
        {
            if (newPhase == "Phase_Work" && TimeScaleIndex >= FastForwardTimeScales.Count - 2 && RuntimeState.FastForwardIndexBeforeSkip < FastForwardTimeScales.Count - 2)
            {
                DisableSkip();
                SetTimeScale(RuntimeState.FastForwardIndexBeforeSkip);
                RuntimeState.FastForwardIndexBeforeSkip = FastForwardTimeScales.Count - 1;
            }
            else if (newPhase == "Phase_Leisure" && Defaults.Data.RestTimeAutoSpeed)
                SetLeisurePhaseMaxForward();
        }

        public int GetCurrentTimeScaleIndex()
        {
            return TimeScaleIndex;
        }

        /// <summary>
        /// Fraction of the way to the next tick, clamped to 0..1; with TickTime 0.1 and 0.04
        /// accumulated it is 0.4.
        /// </summary>
        public float GetCurrentTickDelta()
        {
            return Mathf.Clamp01(RuntimeState.CurrentTime / TickTime);
        }

        /// <summary>
        /// Empties all three client collections without raising unregistered events, unlike
        /// DoUnregisterClient.
        /// </summary>
        void ClearClients()
        {
            RuntimeState.Clients.Clear();
            RuntimeState.ClientsToUnregisterSet.Clear();
            RuntimeState.ClientsToRegister.Clear();
        }

        private void OnTimeSpeed1ButtonDown()
        {
            Play();
        }

        /// <summary>
        /// Sets index 1 directly, without SetTimeScale's range check, so the list needs two entries
        /// for this button and three for the next one.
        /// </summary>
        private void OnTimeSpeed2ButtonDown()
        {
            SetFastForward(GetFastForwardLevel1Scale);
        }

        private void OnTimeSpeed3ButtonDown()
        {
            SetFastForward(GetFastForwardLevel2Scale);
        }

        /// <summary>
        /// Sends nothing until the telemetry host is initialized; reports the speed name, Unity's
        /// time scale and the raw tick.
        /// </summary>
        public void CallTimeScaleChangeEventInTelemetry()
        {
            if (!TelemetryManager.HostIsInitialized)
                return;
            object properties = new
            {
                daytime = TelemetryManager.Telemetry_Daytime,
                timescale = GetNameForTimeScale(),
                newscale = Time.timeScale,
                gametick = CurrentTick
            };
            TelemetryManager.TrySetEvent("timescale_changed", properties);
        }

        /// <summary>
        /// Sends the day as a quoted state only when it changes, then one playtime event for each
        /// TickTime of real time.
        /// </summary>
        public void CallGameTickEventInTelemetry()
        {
            if (!TelemetryManager.HostIsInitialized)
                return;

            int day = GetCurrentDay();
            if (!RuntimeState.TelemetryCurrentDay.Equals(day))
            {
                RuntimeState.TelemetryCurrentDay = day;
                TelemetryManager.TrySetState("day", string.Format("\"{0}\"", RuntimeState.TelemetryCurrentDay));
            }

            // Unscaled delta keeps play time counting while paused or fast-forwarded, and the
            // TICK_TIME / 3 cap means a one-second hitch adds only about 0.033 s. At 60 frames per
            // second and TickTime 0.1, an event goes out about every sixth frame.
            RuntimeState.TelemetryCurrentTime += Mathf.Clamp(Time.unscaledDeltaTime, 0f, TICK_TIME / 3);
            while (RuntimeState.TelemetryCurrentTime >= TickTime)
            {
                RuntimeState.TelemetryCurrentTime -= TickTime;
                ++RuntimeState.TelemetryPlayTimeInTicks;
                object properties = new
                {
                    playtimeInTicks = RuntimeState.TelemetryPlayTimeInTicks,
                    gameSpeedInSeconds = Time.realtimeSinceStartup,
                    timescale = GetNameForTimeScale(),
                    newscale = Time.timeScale,
                    gametick = CurrentTick,
                    daytime = TelemetryManager.Telemetry_Daytime
                };
                TelemetryManager.TrySetEvent("playtime_tick", properties);
            }
        }
        /// <summary>
        /// The name comes from Unity's time scale, not the index: 0 gives Pause, 1 gives Play,
        /// above 1 gives FastForward with the multiplier, and values between 0 and 1 or negative
        /// give None.
        /// </summary>
        string GetNameForTimeScale()
        {
            string s = "None";
            if (Time.timeScale == 0)
                s = "Pause";
            else if (Time.timeScale == 1)
                s = "Play";
            else if (Time.timeScale > 1)
                s = $"FastForward x{Time.timeScale}";

            return s;
        }
    }
}
