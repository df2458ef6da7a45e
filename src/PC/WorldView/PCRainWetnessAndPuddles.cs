/*
 * Fades two HDRP decal projectors, one for wet surfaces while it rains and one for puddles, in and
 * out as rain starts and stops. SetRainState only sets a flag. LateUpdate then moves RainIntensity
 * and PuddlesIntensity toward 1 while raining and toward 0 otherwise, stepping by the time
 * manager's tick delta or by Unity's frame delta. Each change goes through TransitionCurve into
 * the projectors' fade factors, and a projector is enabled only while its value is above zero.
 * Wetting raises both values together; drying clears the rain value first and only then lets
 * puddles shrink.
 */
namespace PC.WorldView
{
    using System;
    using Zenject;
    using UnityEngine;
    using UnityEngine.Rendering.HighDefinition;

    public class PCRainWetnessAndPuddles : MonoBehaviour
    {
        /// <summary>
        /// Each frame adds deltaTime / WettingDuration to both values, so a 0.1 s step adds about
        /// 0.0167 with the default.
        /// </summary>
        [SerializeField] private float WettingDuration = 6.0f; // 6 real seconds
        /// <summary>
        /// Drying time is split 30 % for the rain value and 70 % for puddles, so with 2 the rain
        /// decal fades in 0.6 s and puddles then fade over 1.4 s.
        /// </summary>
        [SerializeField] private float DryingDuration = 2.0f; // 2 real seconds
        
        /// <summary>
        /// Optional; LateUpdate falls back to Time.deltaTime when nothing is injected.
        /// </summary>
        [Inject]
        private ITimeManager TimeManager;

        public DecalProjector DuringRainDecalProjector;
        public DecalProjector PuddlesDecalProjector;

        /// <summary>
        /// When set, the puddles projector stays disabled while RainIntensity is exactly 1, so
        /// puddles show only during wetting and drying.
        /// </summary>
        public bool DisablePuddlesDuringRain = false;
        /// <summary>
        /// Maps a linear 0..1 value to the fade factor of both projectors.
        /// </summary>
        [SerializeField] private AnimationCurve TransitionCurve;
        
        private Boolean IsRaining = false;

        /// <summary>
        /// Values 0 to 0.5 take rain from 1 to 0, and values 0.5 to 1 take puddles from 1 to 0; see
        /// OnSimulateRainDeltaChanged.
        /// </summary>
        [SerializeField][Range(0, 1)] private float SimulateRainDelta;
        [SerializeField][Range(0, 1)] private float RainIntensity;
        [SerializeField][Range(0, 1)] private float PuddlesIntensity;

        private void Awake()
        {
            if (!Application.isPlaying)
            {
                return;
            }
            
            // Starting at 1 gives RainIntensity = 1 - Clamp01(2) = 0 and PuddlesIntensity = 1 -
            // Clamp01(1) = 0, so both projectors start dry and disabled.
            SimulateRainDelta = 1.0f;
            this.OnSimulateRainDeltaChanged();
        }

        private void OnDisable()
        {
        }

        public void SetRainState(Boolean active)
        {
            this.IsRaining = active;
        }

        private void LateUpdate()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            var deltaTime = 0.0f;
            if(this.TimeManager != null)
            {
                deltaTime = this.TimeManager.TickDeltaTime;
            }
            else
            {
                deltaTime = Time.deltaTime;
            }
            
            // Set when either value moved, so the puddles projector is refreshed even if only rain
            // changed; its enabled state also reads RainIntensity.
            var shouldUpdate = false;

            if (IsRaining)
            {
                if (this.RainIntensity < 1.0f)
                {
                    this.RainIntensity += deltaTime / this.WettingDuration;
                    if (this.RainIntensity > 1.0f)
                    {
                        this.RainIntensity = 1.0f;
                    }
                    
                    this.OnRainIntensityChanged();
                    
                    shouldUpdate = true;
                }

                if (this.PuddlesIntensity < 1.0f)
                {
                    this.PuddlesIntensity += deltaTime / this.WettingDuration;
                    if (this.PuddlesIntensity > 1.0f)
                    {
                        this.PuddlesIntensity = 1.0f;
                    }
                    
                    shouldUpdate = true;
                }
            }
            else
            {
                if (this.RainIntensity > 0.0f)
                {
                    this.RainIntensity -= deltaTime / (this.DryingDuration * 0.3f);
                    if (this.RainIntensity < 0.0f)
                    {
                        this.RainIntensity = 0.0f;
                    }
                    
                    this.OnRainIntensityChanged();
                    
                    shouldUpdate = true;
                }

                // Puddles wait until the rain value has reached zero, so the wet decal has faded
                // before puddles start to shrink.
                if (this.PuddlesIntensity > 0.0f && this.RainIntensity <= 0.0f)
                {
                    this.PuddlesIntensity -= deltaTime / (this.DryingDuration * 0.7f);
                    if (this.PuddlesIntensity < 0.0f)
                    {
                        this.PuddlesIntensity = 0.0f;
                    }
                    
                    shouldUpdate = true;
                }
            }
            
            if (shouldUpdate)
            {
                this.OnPaddlesIntensityChanged();
            }
        }
        
        private void OnSimulateRainDeltaChanged()
        {
            // Example: 0.25 gives rain 0.5 and puddles 1, and 0.75 gives rain 0 and puddles 0.5.
            this.RainIntensity = 1.0f - Mathf.Clamp01(this.SimulateRainDelta / 0.5f);
            this.PuddlesIntensity = 1.0f - Mathf.Clamp01((this.SimulateRainDelta - 0.5f) / 0.5f);
            
            this.OnRainIntensityChanged();
            // While any rain shows, puddles are forced to full.
            if (this.RainIntensity > 0.0f)
            {
                this.PuddlesIntensity = 1.0f;
                this.OnPaddlesIntensityChanged();
            }
            
            this.OnPaddlesIntensityChanged();
        }
        
        private void OnRainIntensityChanged()
        {
            this.UpdateDuringRainDecalProjector(this.RainIntensity);
        }

        private void OnPaddlesIntensityChanged()
        {
            this.UpdatePuddlesDecalProjector(this.PuddlesIntensity);
        }
        
        private void UpdateDuringRainDecalProjector(Single delta)
        {
            this.DuringRainDecalProjector.fadeFactor = this.TransitionCurve.Evaluate(delta);
            this.DuringRainDecalProjector.enabled = delta > 0.0f;
        }

        private void UpdatePuddlesDecalProjector(Single delta)
        {
            this.PuddlesDecalProjector.fadeFactor = this.TransitionCurve.Evaluate(delta);
            this.PuddlesDecalProjector.enabled = delta > 0.0f && (!this.DisablePuddlesDuringRain || this.RainIntensity < 1.0f);
        }
    }
}
