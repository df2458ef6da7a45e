/*
 * Plays a rain visual effect and keeps a rain schedule that runs one day phase ahead. Awake
 * subscribes to the manager's new-phase event and spawns the effect. Each event starts or stops
 * rain from the manager's RainDuringDayPhase flag for the new phase, then writes the flag for the
 * phase after it. A countdown of phases alternates between breaks of random length and rain
 * streaks whose lengths are drawn by chance. While quality is zero, each event stops rain and
 * clears the next flag.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.VFX;
using PC.WorldView;

namespace PC
{
    public class PCRainController : MonoBehaviour
    {
        [SerializeField] private float RainQuality = 1;
        [SerializeField] public PCRainWetnessAndPuddles RainWetnessAndPuddles;

        VisualEffect InstantiatedRainObject;

        private CurrentRainStatus CurrentPhaseRainStatus;
        private CurrentRainStatus NextPhaseRainStatus;

        private int PhasesLeftToWait;

        /// <summary>
        /// InstantiatedRainObject is only set in Awake, so calling this earlier throws
        /// NullReferenceException.
        /// </summary>
        public void SetRainQuality(float quality)
        {
            RainQuality = quality;

            InstantiatedRainObject.SetFloat("QualityRate", RainQuality);
            // A quality of 0.5 or below turns puddles off while rain falls.
            RainWetnessAndPuddles.DisablePuddlesDuringRain = RainQuality <= 0.5;

            if (RainQuality == 0)
            {
                InstantiatedRainObject.Stop();
                RainWetnessAndPuddles.SetRainState(false);
            }
        }

        void Awake()
        {
            PCDayPhaseSettingsManager.Instance.EventNonSerializedSetWeatherForNewPhase += OnEventSetWeatherForNewPhase;
            InstantiateRainObjects();
        }

        private void OnDestroy()
        {
            PCDayPhaseSettingsManager.Instance.EventNonSerializedSetWeatherForNewPhase -= OnEventSetWeatherForNewPhase;
        }

        private void OnEventSetWeatherForNewPhase(EDayPhase newPhase)
        {
            EDayPhase phaseAfter = PCDayPhaseSettingsManager.GetPhaseAfterTarget(newPhase);

            if (RainQuality == 0)
            {
                StopRain();
                PCDayPhaseSettingsManager.Instance.RainDuringDayPhase[phaseAfter] = false;
                return;
            }

            // On the first event, while the status still holds its default, this only starts a
            // break countdown and leaves every rain flag untouched.
            if (CurrentPhaseRainStatus == default(CurrentRainStatus))
            {
                SetBreakBetweenRainStreaksLength();
                CurrentPhaseRainStatus = CurrentRainStatus.DuringBreak;
                NextPhaseRainStatus = CurrentRainStatus.DuringBreak;

                return;
            }

            // The next phase's status was decided one event earlier and now takes effect.
            CurrentPhaseRainStatus = NextPhaseRainStatus;

            // A phase with no entry in the dictionary counts as dry.
            if (PCDayPhaseSettingsManager.Instance.RainDuringDayPhase.ContainsKey(newPhase) && 
                PCDayPhaseSettingsManager.Instance.RainDuringDayPhase[newPhase])
            {
                StartRain();
            } 
            else
            {
                StopRain();
            }

            // With PhasesLeftToWait at 3 it drops to 2, so the phase after repeats the pending
            // status and no new draw happens.
            PhasesLeftToWait--;
            if (PhasesLeftToWait > 0)
            {
                PCDayPhaseSettingsManager.Instance.RainDuringDayPhase[phaseAfter] = NextPhaseRainStatus == CurrentRainStatus.DuringRain;
                return;
            }

            if (CurrentPhaseRainStatus == CurrentRainStatus.DuringBreak)
            {
                List<int> GoodStreaks = new List<int>();
                // Each streak length gets its own roll and qualifies when the roll falls below its
                // chance. A chance of 0.3 qualifies on roughly 30% of rolls, and a chance of 0
                // never does. One qualifying length then becomes the countdown.
                foreach (KeyValuePair<int, float> Streak in PCDayPhaseSettingsManager.Instance.Rain.RainStreaksWithChances)
                {
                    float chance = UnityEngine.Random.Range(0.0f, 1.0f);
                    if (chance < Streak.Value)
                    {
                        GoodStreaks.Add(Streak.Key);
                    }
                }

                if (GoodStreaks.Count > 0)
                {
                    PhasesLeftToWait = GoodStreaks.GetRandomElement<int>();
                    NextPhaseRainStatus = CurrentRainStatus.DuringRain;
                    PCDayPhaseSettingsManager.Instance.RainDuringDayPhase[phaseAfter] = true;
                }
                else
                {
                    // No length qualified, so another break begins and NextPhaseRainStatus stays
                    // DuringBreak.
                    SetBreakBetweenRainStreaksLength();
                    PCDayPhaseSettingsManager.Instance.RainDuringDayPhase[phaseAfter] = false;
                }
            }
            else if (CurrentPhaseRainStatus == CurrentRainStatus.DuringRain)
            {
                // The streak's countdown has run out, so a break is scheduled from the phase after
                // onward.
                SetBreakBetweenRainStreaksLength();
                NextPhaseRainStatus = CurrentRainStatus.DuringBreak;
                PCDayPhaseSettingsManager.Instance.RainDuringDayPhase[phaseAfter] = false;
            } 
        }

        private void SetBreakBetweenRainStreaksLength()
        {
            // The integer Random.Range excludes its upper bound, and the +1 makes the max
            // reachable: min 2 and max 4 give 2, 3 or 4.
            PhasesLeftToWait = 
                UnityEngine.Random.Range(PCDayPhaseSettingsManager.Instance.Rain.MinBreakBetweenRainStreaks, 
                    PCDayPhaseSettingsManager.Instance.Rain.MaxBreakBetweenRainStreaks + 1);
        }

        private void StartRain()
        {
            
            InstantiatedRainObject.Play();
            RainWetnessAndPuddles.SetRainState(true);
        }

        private void StopRain()
        {
            InstantiatedRainObject.Stop();
            RainWetnessAndPuddles.SetRainState(false);
        }

        private void InstantiateRainObjects()
        {
            RainWetnessAndPuddles.SetRainState(false);
            // The effect is parented to this object at (100, deep water level, 100). It stays
            // stopped until a phase turns rain on.
            InstantiatedRainObject = Instantiate<VisualEffect>(PCDayPhaseSettingsManager.Instance.Rain.RainPrefab, new Vector3(100, PCDayPhaseSettingsManager.Instance.Rain.WaterManager.DeepWaterLevel, 100), Quaternion.identity, transform);
            InstantiatedRainObject.Stop();
        }
    }
}
