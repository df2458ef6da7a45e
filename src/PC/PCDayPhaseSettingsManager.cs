/*
 * A singleton ScriptableObject that turns DayPhases, the end hour of each phase, into tick
 * durations and tracks the current day phase as a time-manager client. It also picks the rain or
 * standard visual settings assets for each phase. Initialize registers with TimeManager, builds
 * the start-tick and duration maps, finds the current phase, and raises the phase events once the
 * game is ready. OnTick then switches phase when the tick in the cycle lands on a phase start.
 * Static caches are cleared on subsystem registration and by OnPhasesChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IXRANEX;
using Newtonsoft.Json;
using PC.Citizens;
using UnityEngine;
using UnityEngine.Rendering;
using Zenject;

namespace PC
{
    [CreateAssetMenu(fileName = "PCDayPhaseSettingsManager", menuName = "PC/PCDayPhaseSettingsManager")]
    public class PCDayPhaseSettingsManager : VMScriptableObject, ITimeClient
    {
        /// <summary>
        /// Filled lazily by Instance and cleared in ResetStaticFieldsOnGameStart.
        /// </summary>
        private static PCDayPhaseSettingsManager _Instance;
        [Inject] private IGameManager GameManager;
        [Inject] private PCTimeManager TimeManager;
        [Inject] private PCCitizenManager CitizenManager;
        
        /// <summary>
        /// Each value is the cumulative hour at which that phase ends; entries are read in
        /// enumeration order, and the last should be 24.
        /// </summary>
        public IXRANEX.SerializableDictionary<EDayPhase, float> DayPhases = new();

        public const EDayPhase BeginDayPhase = EDayPhase.Sunrise;

        /// <summary>
        /// Static, so every instance shares it; OnPhasesChanged and ResetStaticFieldsOnGameStart
        /// null it to force a rebuild.
        /// </summary>
        private static PCDataDefaultsTuple.PhasesTuple[] _FixedGameTimePhases;

        [JsonIgnore] public PCDayPhaseCameraVolumeSettings CameraVolume;
        [JsonIgnore] public PCDayPhaseCameraVolumeSettings RainCameraVolume;
        [JsonIgnore] public PCDayPhaseFogOfWarSettings FogOfWar;
        [JsonIgnore] public PCDayPhaseFogOfWarSettings RainFogOfWar;
        [JsonIgnore] public PCDayPhaseLightSettings SunLight;
        [JsonIgnore] public PCDayPhaseLightSettings RainSunLight;
        [JsonIgnore] public PCDayPhaseLightSettings MoonLight;
        [JsonIgnore] public PCDayPhaseLightSettings RainMoonLight;
        [JsonIgnore] public PCDayPhaseWaterSettings Water;
        [JsonIgnore] public PCDayPhaseRainSettings Rain;
        [JsonIgnore] public PCDayPhaseUISettings UI;

        [field: SerializeField]
        public Dictionary<EDayPhase, bool> RainDuringDayPhase { get; private set; } = new();

        [HideInInspector] public bool? DebugRainOverride;

        /// <summary>
        /// Runs at subsystem registration so the statics do not keep stale values from a previous
        /// play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStaticFieldsOnGameStart()
        {
            _Instance = null;
            _FixedGameTimePhases = null;
            _OrderedPhases = null;
        }

        public static PCDayPhaseSettingsManager Instance
        {
            get
            {
                if (_Instance == null)
                {
                    // Searches every loaded object of this type, including assets that are not in
                    // a scene; stays null if none is loaded.
                    _Instance = Resources.FindObjectsOfTypeAll<PCDayPhaseSettingsManager>().FirstOrDefault();
                }
                return _Instance;
            }
        }

        private static PCDefaults Defaults => PCDefaults.Instance;

        private PCCitizenScheduleManager CitizenScheduleManager => CitizenManager?.ScheduleManager;

        public PCDataDefaultsTuple.PhasesTuple[] FixedGameTimePhases
        {
            get
            {
                if (_FixedGameTimePhases.IsNullOrEmpty())
                {
                    int amount = DayPhases.Count;

                    _FixedGameTimePhases = new PCDataDefaultsTuple.PhasesTuple[amount];

                    int index = 0;
                    float lastPercentage = 0;
                    // The first pair is written to index amount-1, and later pairs wrap round to
                    // Night's index and count up from there, so the array order differs from the
                    // DayPhases order.
                    EDayPhase phase = (EDayPhase)(amount - 1);
                    foreach (var dayPhasePair in DayPhases)
                    {
                        var tuple = new PCDataDefaultsTuple.PhasesTuple();
                        // Converts the end hour into a cumulative tick; for example, with 2400
                        // ticks per cycle, ends at 6 and 8 hours give 600 and 800, so the stored
                        // durations are 600 and 200.
                        var percentage = dayPhasePair.Value / 24 * Defaults.BaseTicksPerCycle;

                        tuple.Item1 = dayPhasePair.Key.ToString();
                        // Each duration is rounded on its own, so the sum can drift from
                        // BaseTicksPerCycle; Initialize logs an error when it does.
                        tuple.Item2 = Mathf.RoundToInt(percentage - lastPercentage);

                        _FixedGameTimePhases[(int)phase] = tuple;
                        phase = (EDayPhase)(((int)phase + 1));
                        if ((int)phase >= amount)
                            phase = EDayPhase.Night;

                        ++index;
                        lastPercentage = percentage;
                    }
                }

                return _FixedGameTimePhases;
            }
        }
        [NonSerialized] private int _LastHoverBrightnessFrameTime = 0;

        public static List<Tuple<EWorkPhase, int>> _OrderedWorkPhases = null;
        public static List<Tuple<EDayPhase, int>> _OrderedPhases = null;

        /// <summary>
        /// Durations come from Defaults.Data.Phases entries named "Phase_" plus the work phase;
        /// First throws if an entry is missing.
        /// </summary>
        public static List<Tuple<EWorkPhase, int>> OrderedWorkPhases
        {
            get
            {
                if (_OrderedWorkPhases.IsNullOrEmpty())
                {
                    _OrderedWorkPhases = new();
                    var phases = EnumHelpers<EWorkPhase>.GetValues();

                    foreach (var phase in phases)
                    {
                        var tuple = Defaults.Data.Phases.First(p => p.Item1.Equals(("Phase_" + phase)));
                        var phaseTuple = new Tuple<EWorkPhase, int>(phase, tuple.Item2);
                        _OrderedWorkPhases.Add(phaseTuple);
                    }
                }

                return _OrderedWorkPhases;
            }
        }

        /// <summary>
        /// Clears both static caches so the next read rebuilds them from the current DayPhases.
        /// </summary>
        private void OnPhasesChanged()
        {
            _OrderedPhases = null;
            _FixedGameTimePhases = null;
        }

		/// <summary>
		/// Compares at tenths and then truncates: durations summing to 2400 give 240, matching
		/// (int)(2400 * 0.1).
		/// </summary>
		private int SumOfPhases => (int)FixedGameTimePhases.Sum(p => p.Item2 * 0.1f);
		private bool SumOfPhasesIsOk => SumOfPhases == (int)(Defaults.BaseTicksPerCycle * 0.1f);
		private bool SumOfPhasesIsWrong => !SumOfPhasesIsOk;
		private string PhasesInfo => "Time (hour) when phase will be finished. Every next have to be greater than previous and last must be equal 24.";

        /// <summary>
        /// Listed in enum order, with durations matched by name from FixedGameTimePhases; First
        /// throws if a phase name is absent.
        /// </summary>
        public static List<Tuple<EDayPhase, int>> OrderedPhases
        {
            get
            {
                if (_OrderedPhases.IsNullOrEmpty())
                {
                    _OrderedPhases = new();
                    var phases = EnumHelpers<EDayPhase>.GetValues();

                    foreach (var phase in phases)
                    {
                        var tuple = Instance.FixedGameTimePhases.First(p => p.Item1.Equals(phase.ToString() ?? ""));
                        var phaseTuple = new Tuple<EDayPhase, int>(phase, tuple.Item2);
                        _OrderedPhases.Add(phaseTuple);
                    }
                }

                return _OrderedPhases;
            }
        }

        // UNSERIALIZED (runtime)
        [NonSerialized] private int TicksToPhaseEnd;
        /// <summary>
        /// Stays Night until Initialize finds the phase that matches the current tick.
        /// </summary>
        [NonSerialized] private EDayPhase Phase;
        /// <summary>
        /// Maps the start tick of each phase within the cycle to that phase; OnTick switches phase
        /// only on an exact key match.
        /// </summary>
        [NonSerialized] private Dictionary<int, EDayPhase> TickInCycleToPhase;
        [NonSerialized] private Dictionary<EDayPhase, int> _PhaseToDuration;

        public EDayPhase GetCurrentPhase() => Phase;

        public IReadOnlyDictionary<int, EDayPhase> GetTickInCycleToPhase => TickInCycleToPhase;
        public IReadOnlyDictionary<EDayPhase, int> PhaseToDuration => _PhaseToDuration;

        public event Action<EDayPhase> EventNonSerializedPhaseChanged;
        public event Action<EDayPhase> EventNonSerializedSetWeatherForNewPhase;
        
        /// <summary>
        /// Adding BaseTicksPerCycle before the modulo keeps a negative offset sum positive: tick 0
        /// with offset -120 and 2400 ticks gives 2280. It returns -1 outside play mode.
        /// </summary>
        public int TickInCycle
        {
            get
            {
                if (!IsDuringGame)
                    return -1;

                return ((TimeManager.CurrentTick + GetGamePhaseTickOffset()) + Defaults.BaseTicksPerCycle) % Defaults.BaseTicksPerCycle;
            }
        }
        
        public int TickInDayCycleWithOffset
        {
            get
            {
                if (!IsDuringGame)
                    return -1;

                return ((TimeManager.CurrentTick + GetDayPhaseTickOffset()) + Defaults.BaseTicksPerCycle) % Defaults.BaseTicksPerCycle;
            }
        }

        /// <summary>
        /// Will return the offset of ticks out of one whole days' day/night period ticks + one FixPhase/WorkPhase. This will make the FixPhases/WorkPhases
        /// apply their effects during given intervals WorkPhase intervals even durign the transitioning day/night phases.
        /// Example:
        /// - if later we apply an offset which makes the WorkPhases be "perfect match" with the Day/Night cycle (ArrivalToWork will start every day exactly 
        ///   at the beggining of Sunrise), then we will need to start the citizen AI at the beggining of this delayed things -> Night phase. 
        /// </summary>
        public int GetGamePhaseTickOffset()
        {
            // Example: factor 0.3 with Night ending at 6 hours (0.25 of the day) and 2400 ticks
            // gives (0.3 - 0.25) * 2400 = 120; the factor less Night's fraction may be negative.
            var data = Defaults.Data;
            int cycleTicks = data.BaseTicksPerCycle;

            PCDayPhaseSettingsManager instance = Instance;
            // Reads DayPhases through the singleton, not this instance.
            float durationOfNight = instance.DayPhases[EDayPhase.Night] / 24;

            return (int)((data.CycleDelayedStartFactor - durationOfNight) * cycleTicks);  
        }

        /// <summary>
        /// Will return the offset of ticks out of one whole days' day/night period ticks + one FixPhase/WorkPhase. This will make the FixPhases/WorkPhases
        /// apply their effects during given intervals WorkPhase intervals even durign the transitioning day/night phases.
        /// </summary>
        public int GetDayPhaseTickOffset()
        {
            var data = Defaults.Data;
            int cycleTicks = data.BaseTicksPerCycle;

            // Example: factor 0.3 with 2400 ticks gives 720, truncated to an integer.
            return (int)(data.CycleDelayedStartFactor * cycleTicks);  
        }

        /// <summary>
        /// Time passing will be now partialy delayed -> works will start little bit after the turn of day phase
        /// </summary>
        public float GetDeltaTimeOffset()
        {
            var data = Defaults.Data;
            int cycleTicks = data.BaseTicksPerCycle;

            // The first work phase's duration as a fraction of the cycle; for example, 300 of 2400
            // gives 0.125, so a factor of 0.3 returns 0.175.
            float orderTotalTicktime = ((float)OrderedWorkPhases[0].Item2 / (float)cycleTicks);
            return (data.CycleDelayedStartFactor - orderTotalTicktime);  
        }

        private bool IsDuringGame => Application.isPlaying;

        // INITIALIZATION

        public void Initialize()
        {
            // Unregisters before registering, with frequency 1, so a second call to Initialize
            // re-registers this client.
            TimeManager.UnregisterClient(this);
            TimeManager.RegisterClient(this, 1);

            int sumOfTicks = 0;
            TickInCycleToPhase = new Dictionary<int, EDayPhase>();
            _PhaseToDuration = new Dictionary<EDayPhase, int>();
            // Stays Night with zero ticks left if no start tick is at or below the current tick,
            // as when TickInCycle is -1 outside play mode.
            Phase = EDayPhase.Night;

            TicksToPhaseEnd = 0;
            // Snapshot of the tick, used to find which phase it falls into.
            int tick = TickInCycle;

            // Start ticks build up in array order, and the last entry whose start is at or below
            // the tick wins. Example: durations 500 and 300 start at 0 and 500, so tick 650
            // selects the second and leaves 500 + 300 - 650 = 150 ticks.
            foreach (var item in FixedGameTimePhases)
            {
                var convertedType = EnumHelpers<EDayPhase>.Convert(item.Item1);

                // Dictionary.Add throws on a duplicate, which happens when a zero-length phase
                // shares its start tick with the next one, or when a phase name repeats.
                TickInCycleToPhase.Add(sumOfTicks, convertedType);
                _PhaseToDuration.Add(convertedType, item.Item2);

                if (tick >= sumOfTicks)
                {
                    Phase = convertedType;
                    TicksToPhaseEnd = (sumOfTicks + item.Item2) - tick;
                }

                sumOfTicks += item.Item2;

                // Every phase starts the session without rain.
                RainDuringDayPhase[convertedType] = false;
            }

            DebugRainOverride = null;

            if (sumOfTicks != Defaults.BaseTicksPerCycle)
                Debug.LogError(name + PhasesInfo);

            // Needs CitizenManager injected with a schedule manager; the handler unsubscribes
            // itself, so only the first override after Initialize is handled.
            CitizenScheduleManager.EventTicksToPhaseEndOverriden += OnTicksToPhaseEndOverriden;

            // If the game is already ready, the initial phase events fire at once instead of
            // waiting for the event.
            if (!GameManager.IsGameReadyToPlay())
            {
                GameManager.EventGameReadyToPlay += OnGameReadyToPlay;
            }
            else
            {
                OnGameReadyToPlay();
            }
        }

        public override void OnDestroy()
        {
            // Guards against GameManager not having been injected.
            if(GameManager != null)
                GameManager.EventGameReadyToPlay -= OnGameReadyToPlay;
            base.OnDestroy();
        }

        private void OnGameReadyToPlay()
        {
            // Removes this handler once it has run.
            GameManager.RemoveOnGameReadyToPlayListenerIfWasInvoked(OnGameReadyToPlay);
            // Weather is raised before the phase change, in the same order as NewPhase.
            EventNonSerializedSetWeatherForNewPhase?.Invoke(Phase);
            EventNonSerializedPhaseChanged?.Invoke(Phase);
        }

        /// <summary>
        /// Recomputes the phase and remaining ticks from the tick in the cycle rather than from the
        /// countdown. Example: starts 0, 500, 800 and 2000 with 2400 ticks and tick 900 pass three
        /// keys, so the next start is 2000 and 1100 ticks remain. At tick 2100 all four keys pass,
        /// and the cycle end gives 300.
        /// </summary>
        private void OnTicksToPhaseEndOverriden()
        {
            CitizenScheduleManager.EventTicksToPhaseEndOverriden -= OnTicksToPhaseEndOverriden;

            //We calculate TicksToPhaseEnd manually when OverrideVisualPhase is true
            //this is important mainly for transition animations (color and intensity lerps)
            EDayPhase nextPhase = EDayPhase.Night;
            int ticksToPhaseEnd = 0;

            int phaseIndex = 0;
            int phaseCount = TickInCycleToPhase.Count;
            int tickInCycle = TickInCycle;

            foreach (var tickPhasePair in TickInCycleToPhase)
            {
                if (tickInCycle < tickPhasePair.Key)
                    break;

                nextPhase = tickPhasePair.Value;
                phaseIndex++;
            }

            // Once every start has been passed, the end of the cycle stands in for the next start.
            int nextTickInCycle = phaseIndex < phaseCount ? TickInCycleToPhase.ElementAt(phaseIndex).Key : Defaults.BaseTicksPerCycle;
            ticksToPhaseEnd = nextTickInCycle - tickInCycle;

            // The computed count goes in as an override; an override of 0 would make NewPhase fall
            // back to the phase's full duration.
            if (nextPhase != Phase || ticksToPhaseEnd != 0)
                NewPhase(nextPhase, overrideTicksToEnd: ticksToPhaseEnd);
        }

        // SCHEDULING

        public void OnTick(int tickFrequency)
        {
            // Counts down to zero and stays there; it never triggers a phase change by itself.
            if (TicksToPhaseEnd > 0)
                TicksToPhaseEnd--;

            // Switches only when TickInCycle lands exactly on a start tick, so the change relies
            // on being ticked at every tick.
            TryToChangePhase();
        }

        private void TryToChangePhase()
        {
            if (TickInCycleToPhase.TryGetValue(TickInCycle, out EDayPhase phase))
                NewPhase(phase);
        }

        /// <summary>
        /// Called from OnTick and from the override handler; an overrideTicksToEnd of 0 means the
        /// full duration from _PhaseToDuration.
        /// </summary>
        private void NewPhase(EDayPhase phase, int overrideTicksToEnd = 0)
        {
            Phase = phase;
            if(overrideTicksToEnd != 0)
            {
                TicksToPhaseEnd = overrideTicksToEnd;
            }
            else
            {
                TicksToPhaseEnd = _PhaseToDuration[Phase];
            }

            EventNonSerializedSetWeatherForNewPhase?.Invoke(Phase);
            EventNonSerializedPhaseChanged?.Invoke(Phase);
        }

        /// <summary>
        /// Needs Initialize to have filled _PhaseToDuration. Example: duration 300 with 75 ticks
        /// left gives 225 / 300 = 0.75; an override longer than the duration would go negative and
        /// is clamped to 0.
        /// </summary>
        public float CurrentPhasePercentage()
        {
            int dayPhaseLength = _PhaseToDuration[Phase];
            return Mathf.Clamp01((float)(dayPhaseLength - TicksToPhaseEnd) / (float)dayPhaseLength);
        }

        /// <summary>
        /// Does nothing when no PCRenderingVolumeHandler instance exists.
        /// </summary>
        private void OnCameraVolumeChanged()
        {
            if (PCRenderingVolumeHandler.Instance)
                PCRenderingVolumeHandler.Instance.PrepareProfiles();
        }
        /// <summary>
        /// Wraps from the value 0 to the last enum value, and otherwise subtracts one, so the phase
        /// values must be contiguous from 0.
        /// </summary>
        public static EDayPhase GetPhaseBeforeTarget(EDayPhase targetPhase)
        {
            EDayPhase phaseForEffects = EDayPhase.Night;
            if (targetPhase == (EDayPhase)0)
            {
                phaseForEffects = (EDayPhase)(EnumHelpers<EDayPhase>.GetValues().Length - 1);
            }
            else
            {
                phaseForEffects = (EDayPhase)((int)targetPhase - 1);
            }

            return phaseForEffects;
        }
        /// <summary>
        /// Wraps from the last value to the first, and otherwise adds one.
        /// </summary>
        public static EDayPhase GetPhaseAfterTarget(EDayPhase targetPhase)
        {
            EDayPhase[] allDayPhases = EnumHelpers<EDayPhase>.GetValues();
            if (targetPhase == allDayPhases.Last())
            {
                targetPhase = allDayPhases[0];
            }
            else
            {
                targetPhase = (EDayPhase)((int)targetPhase + 1);
            }

            return targetPhase;
        }
        
        /// <summary>
        /// A phase missing from RainDuringDayPhase counts as dry and gets the standard asset.
        /// </summary>
        public PCDayPhaseCameraVolumeSettings GetProperCameraVolumeSettings(EDayPhase dayPhase)
        {
            if (RainDuringDayPhase.ContainsKey(dayPhase) && RainDuringDayPhase[dayPhase])
                return RainCameraVolume;
            else
                return CameraVolume;
        }
        public PCDayPhaseFogOfWarSettings GetProperFogOfWarSettings(EDayPhase dayPhase)
        {
            if (RainDuringDayPhase.ContainsKey(dayPhase) && RainDuringDayPhase[dayPhase])
                return RainFogOfWar;
            else
                return FogOfWar;
        }
        public Dictionary<EDayPhase, WorldView.PCSunLight.LightSettings> GetProperLightSettingsPerPhase(EDayPhase dayPhase)
        {
            if (RainDuringDayPhase.ContainsKey(dayPhase) && RainDuringDayPhase[dayPhase])
                return GetRainLightSettingsPerPhase();
            else
                return GetStandardLightSettingsPerPhase();
        }
        /// <summary>
        /// Built on first request and kept, since nothing here clears it.
        /// </summary>
        [NonSerialized] private Dictionary<EDayPhase, WorldView.PCSunLight.LightSettings> StandardLightSettingPerPhase;
        public Dictionary<EDayPhase, WorldView.PCSunLight.LightSettings> GetStandardLightSettingsPerPhase()
        {
            if (StandardLightSettingPerPhase == null)
                StandardLightSettingPerPhase = GetNewLightSettingPerPhase(SunLight, MoonLight, isThisRainSetting: false);
            return StandardLightSettingPerPhase;
        }
        [NonSerialized] private Dictionary<EDayPhase, WorldView.PCSunLight.LightSettings> RainLightSettingPerPhase;
        private Dictionary<EDayPhase, WorldView.PCSunLight.LightSettings> GetRainLightSettingsPerPhase()
        {
            if (RainLightSettingPerPhase == null)
                RainLightSettingPerPhase = GetNewLightSettingPerPhase(RainSunLight, RainMoonLight, isThisRainSetting: true);
            return RainLightSettingPerPhase;
        }
        
        /// <summary>
        /// Pairs each sun phase with the moon data for the same phase; MoonLightSettings ends up
        /// null where the moon asset has no data for that phase.
        /// </summary>
        private Dictionary<EDayPhase, WorldView.PCSunLight.LightSettings> GetNewLightSettingPerPhase(PCDayPhaseLightSettings sunLightSettings, PCDayPhaseLightSettings moonLightSettings, bool isThisRainSetting)
        {
            var lightSettingsPerPhaseForGettingData = new Dictionary<EDayPhase, WorldView.PCSunLight.LightSettings>();

            // The sun asset builds its dictionary inside GetSettingsPerDayPhase, but the moon
            // asset is read through TryGetSettingsDataByPhase, so its back-references are set
            // here.
            moonLightSettings.InitializeSettingsPerDayPhaseIfNecessary();
            foreach (var sunLightSettingPerPhase in sunLightSettings.GetSettingsPerDayPhase())
            {
                var newLightSetting = new WorldView.PCSunLight.LightSettings();
                newLightSetting.SunLightSettings = sunLightSettingPerPhase.Value;
                moonLightSettings.TryGetSettingsDataByPhase(sunLightSettingPerPhase.Key, out newLightSetting.MoonLightSettings);
                newLightSetting.DayPhase = sunLightSettingPerPhase.Key;
                newLightSetting.IsThisRainSetting = isThisRainSetting;

                lightSettingsPerPhaseForGettingData.Add(sunLightSettingPerPhase.Key, newLightSetting);
            }

            return lightSettingsPerPhaseForGettingData;
        }
        
        
        /// <summary>
        /// The standard entries come first and then the rain entries, so a phase appears twice when
        /// both assets define it.
        /// </summary>
        public List<(EDayPhase, DayPhaseCameraVolumeSettingsData)> GetAllCameraVolumeSettings()
        {
            List<(EDayPhase, DayPhaseCameraVolumeSettingsData)> list = new();
            foreach (KeyValuePair<EDayPhase, DayPhaseCameraVolumeSettingsData> keyValuePair in CameraVolume.GetSettingsPerDayPhase())
            {
                list.Add(new (keyValuePair.Key, keyValuePair.Value));
            }
            foreach (KeyValuePair<EDayPhase, DayPhaseCameraVolumeSettingsData> keyValuePair in RainCameraVolume.GetSettingsPerDayPhase())
            {
                list.Add(new(keyValuePair.Key, keyValuePair.Value));
            }
            return list;
        }
        /// <summary>
        /// Matches when a runtime profile's name ends with the given profile's name. It searches
        /// the standard asset first, then the rain one, and logs an error and returns null if
        /// neither matches.
        /// </summary>
        public DayPhaseCameraVolumeSettingsData GetCameraVolumeSettingsDataByRuntimeProfile(VolumeProfile runtimeProfile)
        {
            var result = CameraVolume.GetSettingsPerDayPhase().Values.FirstOrDefault(data => data.GetRuntimeVolumeProfile().name.EndsWith(runtimeProfile.name));
            if (result == null)
                result = RainCameraVolume.GetSettingsPerDayPhase().Values.FirstOrDefault(data => data.GetRuntimeVolumeProfile().name.EndsWith(runtimeProfile.name));
            if (result == null)
                Debug.LogError("SettingsData with corresponding VolumeProfile could not be found!");
            return result;
        }

        [NonSerialized] private float _LastHoverBrightness = 1.5f;
        /// <summary>
        /// Memoized per frame by Time.frameCount. The frame-time field starts at 0, so a call on
        /// frame 0 returns the initial 1.5 without evaluating.
        /// </summary>
        public float GetHoverBrightness()
        {
            int frameTime = Time.frameCount;
            if (_LastHoverBrightnessFrameTime == frameTime)
                return _LastHoverBrightness;
            
            float hoverBrightness = 1.5f; //default val
            // Falls back to 1.5 when no UI asset is assigned or the current phase has no data; the
            // Unity bool check treats a destroyed asset as missing.
            if (UI && UI.TryGetSettingsDataByPhase(GetCurrentPhase(), out var settingsData))
            {
                hoverBrightness = settingsData.HoverBrightnessCurve.Evaluate(CurrentPhasePercentage());
            }
            
            _LastHoverBrightness = hoverBrightness;                        
            _LastHoverBrightnessFrameTime = frameTime;                        
            return hoverBrightness;
        }
    }
}
