/*
 * Drives the sun and moon lights through the day cycle. Once the game is ready, it listens for
 * day-phase changes, which choose the current and target LightSettings. It also registers as a
 * tick client, and each tick advances the phase percentage. Every LateUpdate blends the last two
 * tick percentages by the tick delta and calls FadeToTargetSettings, which rotates both lights,
 * tints their disks, sets intensity and color, enables each light only while it points downward
 * and decides which one casts hard shadows. A positive FrameDelayToRefreshShadows switches shadow
 * maps to on-demand rendering, requested every few frames or on forward camera movement.
 */
namespace PC.WorldView
{
    using System;
    using Zenject;
    using UnityEngine;
    using UnityEngine.Rendering.HighDefinition;
    using Sirenix.OdinInspector;

    public class PCSunLight : SerializedMonoBehaviour, ITimeClient
    {
        [field: SerializeField] public bool ShadowsEnabled { get; private set; } = true;
        
        /// <summary>
        /// -1 or 0 keeps shadow maps updating every frame; with N above 0 they render on demand
        /// every N+1 frames.
        /// </summary>
        [field: SerializeField] public int FrameDelayToRefreshShadows { get; private set; } = -1;
        
        public bool DrawGizmos;
        
        [Inject]
        private IGameManager GameManager;
        [Inject]
        private PCTimeManager TimeManager;

        public LightData SunLight;
        public LightData MoonLight;

        [Serializable]
        public class LightData
        {
            public Material DiskMaterial;
            public Light UnityLight;
            private HDAdditionalLightData _AdditionalLightData;
            public Transform RootTransform;
            public Transform DiskTransform;
            
            /// <summary>
            /// -1 means not yet captured; the first SetIntensity stores the light's own intensity,
            /// used later when a phase does not drive intensity.
            /// </summary>
            [NonSerialized]
            public Single DefaultIntensity = -1.0f;
            /// <summary>
            /// Black means not yet captured; the first SetColor stores the light's own color for
            /// phases that do not drive emission color.
            /// </summary>
            [NonSerialized]
            public Color DefaultColor = Color.black;

            /// <summary>
            /// Looked up from UnityLight on first use and cached.
            /// </summary>
            public HDAdditionalLightData AdditionalLightData
            {
                get
                {
                    if (!_AdditionalLightData)
                    {
                        _AdditionalLightData = this.UnityLight.GetComponent<HDAdditionalLightData>();
                    }

                    return _AdditionalLightData;
                }
            }
            
            public void SetIntensity(float intensity)
            {
                if (DefaultIntensity < 0.0f)
                {
                    DefaultIntensity = this.UnityLight.intensity;
                }
                
                this.UnityLight.intensity = intensity;
            }
            
            public void SetColor(Color newColor)
            {
                if (DefaultColor.Equals(Color.black))
                {
                    DefaultColor = UnityLight.color;
                }
                
                this.UnityLight.color = newColor;
            }

            /// <summary>
            /// True when intensity times the length of the RGB color is above zero, so a zero
            /// intensity or a black color gives false.
            /// </summary>
            public Boolean CanCastShadow()
            {
                var currentColor = this.UnityLight.color;
                var colorVector = new Vector3(currentColor.r, currentColor.g, currentColor.b);
                return this.UnityLight.intensity * colorVector.magnitude > 0.0f;
            }
        }

        // Transient bools to help refresh shadow casting.
        private Boolean SunLightCanEnableShadows = true;
        private Boolean MoonLightCanEnableShadows = false;

        [Serializable]
        public class LightSettings
        {
            public DayPhaseLightSettingsData SunLightSettings;
            public DayPhaseLightSettingsData MoonLightSettings;
            public EDayPhase DayPhase;
            /// <summary>
            /// When current and target differ in this flag, colors are cross-blended; the pitch and
            /// yaw curves follow the current settings' flag.
            /// </summary>
            public Boolean IsThisRainSetting;
        }
        
        /// <summary>
        /// The settings faded from and to; both are replaced on each phase change or
        /// SetFadeToTargetPhaseByFactor call.
        /// </summary>
        private LightSettings CurrentLightSettings;
        private LightSettings TargetLightSettings;

        /// <summary>
        /// Phase percentage at the previous and the latest tick; LateUpdate interpolates between
        /// them so lighting moves smoothly between ticks.
        /// </summary>
        private Single CurrentPercentage;
        private Single TargetPercentage;
        
        /// <summary>
        /// Captured in Start; LateUpdate resets the disks to these before adding the camera offset
        /// each frame.
        /// </summary>
        private Vector3 DefaultMainLightDiskRendererLocalPosition;
        private Vector3 DefaultMoonLightDiskRendererLocalPosition;

        private static PCDayPhaseSettingsManager DayPhaseSettingsManager => PCDayPhaseSettingsManager.Instance;

        public event Action<Light> EventActiveLightChanged;

        private void Awake()
        {
            // Starts with per-frame shadows; OnGameReadyToPlay later applies
            // FrameDelayToRefreshShadows.
            this.SetUpdateMode(this.SunLight.AdditionalLightData, ShadowUpdateMode.EveryFrame);
            this.SetUpdateMode(this.MoonLight.AdditionalLightData, ShadowUpdateMode.EveryFrame);
        }

        private void Start()
        {
            if (!Application.isPlaying)
            {
                return;
            }
            
            this.DefaultMainLightDiskRendererLocalPosition = this.SunLight.DiskTransform.localPosition;
            this.DefaultMoonLightDiskRendererLocalPosition = this.MoonLight.DiskTransform.localPosition;
            
            // Removing first keeps a single phase subscription when OnGameReadyToPlay adds it.
            DayPhaseSettingsManager.EventNonSerializedPhaseChanged -= OnPhaseChanged;

            // Runs setup now if the game is already ready, otherwise waits for the event.
            if (!this.GameManager.IsGameReadyToPlay())
            {
                this.GameManager.EventGameReadyToPlay += OnGameReadyToPlay;
            }
            else
            {
                OnGameReadyToPlay();
            }
        }

        private void OnDestroy()
        {
            if (!Application.isPlaying)
            {
                return;
            }
            
            // During reload or quit the game and time managers are left alone, but the phase
            // handler is still removed whenever the settings manager exists.
            if (!PCGameController.gameReloadingOrQuitting)
            {
                if (GameManager != null)
                {
                    GameManager.EventGameReadyToPlay -= OnGameReadyToPlay;
                }
                
                if(this.TimeManager != null)
                {
                    this.TimeManager.UnregisterClient(this);
                }
            }

            if (DayPhaseSettingsManager)
            {
                DayPhaseSettingsManager.EventNonSerializedPhaseChanged -= OnPhaseChanged;
            }
        }

        private void OnGameReadyToPlay()
        {
            this.GameManager.RemoveOnGameReadyToPlayListenerIfWasInvoked(OnGameReadyToPlay);

            DayPhaseSettingsManager.EventNonSerializedPhaseChanged += OnPhaseChanged;
            
            // Subscribe to ticking event
            this.TimeManager.RegisterClient(this, 1);

            // Applies the current phase at once so lighting is correct before the first phase
            // event.
            OnPhaseChanged(DayPhaseSettingsManager.GetCurrentPhase());

            // Runs after the lights are configured, because the mode switch only touches lights
            // that are enabled and cast shadows.
            this.OnFrameDelayToRefreshShadowsChanged();
        }

        private void LateUpdate()
        {
            if (PCGameController.isDuringGameAndIsNotReloadingOrQuitting)
            {
                // Resetting to the stored local position first stops the camera offset from piling
                // up frame after frame, so the disks follow the camera's last position.
                this.SunLight.DiskTransform.localPosition = this.DefaultMainLightDiskRendererLocalPosition;
                this.MoonLight.DiskTransform.localPosition = this.DefaultMoonLightDiskRendererLocalPosition;
                
                this.SunLight.DiskTransform.position += RTS_Camera.Instance.LastPosition;
                this.MoonLight.DiskTransform.position += RTS_Camera.Instance.LastPosition;

                this.UpdateFadeToTargetSettings();

                // Forward camera movement forces a shadow-map request outside the frame cadence.
                this.UpdateShadows(RTS_Camera.Instance.WasForwardMovement);
            }
            else
            {
                this.UpdateShadows(false);
            }
        }

        public void OnTick(Int32 tickFrequency)
        {
            // The old target becomes the start and the settings manager's new percentage becomes
            // the end.
            this.CurrentPercentage = this.TargetPercentage;
            this.TargetPercentage = DayPhaseSettingsManager.CurrentPhasePercentage();
        }
        
        private void OnPhaseChanged(EDayPhase currentPhase)
        {
            // The event's phase is mapped to the phase after it, which becomes the target, while
            // the phase before that target supplies the current settings. If no settings exist for
            // it, nothing changes.
            var newPhase = PCDayPhaseSettingsManager.GetPhaseAfterTarget(currentPhase);
            
            if (DayPhaseSettingsManager.GetProperLightSettingsPerPhase(newPhase).TryGetValue(newPhase, out var targetSettings))
            {
                this.FixCurrentSettings(newPhase);
                this.ApplySettings(targetSettings);
                
                // Restarts interpolation from 0 toward the present phase percentage and applies it
                // right away.
                this.CurrentPercentage = 0.0f;
                this.TargetPercentage = DayPhaseSettingsManager.CurrentPhasePercentage();

                this.UpdateFadeToTargetSettings();
            }
        }

        public void EnableShadows(Boolean value)
        {
            this.ShadowsEnabled = value;
            this.RefreshShadowsForEnable();
        }
        
        public void SetShadowsResolutionOverride(Boolean useOverride)
        {
            
            this.SunLight.AdditionalLightData.SetShadowResolutionOverride(useOverride);
            this.MoonLight.AdditionalLightData.SetShadowResolutionOverride(useOverride);
        }
        
        public void SetShadowsResolution(Int32 resolution)
        {
            
            this.SunLight.AdditionalLightData.SetShadowResolution(resolution);
            this.MoonLight.AdditionalLightData.SetShadowResolution(resolution);
        }

        private void OnFrameDelayToRefreshShadowsChanged()
        {
            var targetUpdateMode = ShadowUpdateMode.EveryFrame;
            if (this.FrameDelayToRefreshShadows > 0)
            {
                targetUpdateMode = ShadowUpdateMode.OnDemand;
            }

            // Lights that are disabled or cast no shadows keep their mode until
            // RefreshShadowsForEnable turns shadows on and calls this again.
            if (this.SunLight.AdditionalLightData.shadowUpdateMode != targetUpdateMode && this.SunLight.UnityLight.enabled && this.SunLight.UnityLight.shadows != LightShadows.None)
            {
                this.SetUpdateMode(this.SunLight.AdditionalLightData, targetUpdateMode);
            }

            if (this.MoonLight.AdditionalLightData.shadowUpdateMode != targetUpdateMode && this.MoonLight.UnityLight.enabled && this.MoonLight.UnityLight.shadows != LightShadows.None)
            {
                this.SetUpdateMode(this.MoonLight.AdditionalLightData, targetUpdateMode);
            }
        }

        private void SetUpdateMode(HDAdditionalLightData targetLightData, ShadowUpdateMode updateMode)
        {
            targetLightData.SetShadowUpdateMode(updateMode);
        }

        private void UpdateShadows(Boolean force = false)
        {
            if (this.FrameDelayToRefreshShadows > 0 && this.ShadowsEnabled)
            {
                // With a delay of 2, requests go out on frames where frameCount % 3 == 0 (0, 3, 6
                // and so on); force skips this check.
                if (!force && Time.frameCount % (this.FrameDelayToRefreshShadows + 1) != 0)
                {
                    return;
                }

                if (this.SunLight.UnityLight.enabled && this.SunLight.UnityLight.shadows != LightShadows.None)
                {
                    this.SunLight.AdditionalLightData.RequestShadowMapRendering();
                }
                
                if (this.MoonLight.UnityLight.enabled && this.MoonLight.UnityLight.shadows != LightShadows.None)
                {
                    this.MoonLight.AdditionalLightData.RequestShadowMapRendering();
                }
            }
        }
        
        /// <summary>
        /// Applies a given factor instead of the tick-based one. It replaces the same current and
        /// target settings that LateUpdate fades, so during gameplay the next LateUpdate reapplies
        /// them with its own factor.
        /// </summary>
        public void SetFadeToTargetPhaseByFactor(EDayPhase targetPhase, Single factor)
        {
            if (DayPhaseSettingsManager.GetProperLightSettingsPerPhase(targetPhase).TryGetValue(targetPhase, out var targetSettings))
            {
                this.FixCurrentSettings(targetPhase);
                this.ApplySettings(targetSettings);
                
                FadeToTargetSettings(factor);
            }
        }

        private void FixCurrentSettings(EDayPhase targetPhase)
        {
            // If no settings exist for the preceding phase, the previous CurrentLightSettings
            // stay.
            var before = PCDayPhaseSettingsManager.GetPhaseBeforeTarget(targetPhase);
            
            if (DayPhaseSettingsManager.GetProperLightSettingsPerPhase(before).TryGetValue(before, out var currentSettings))
            {
                this.CurrentLightSettings = currentSettings;
            }
        }

        private void ApplySettings(LightSettings targetSettings)
        {
            // A missing start point is logged and replaced by an empty LightSettings rather than
            // ending the call.
            if (this.CurrentLightSettings == null)
            {
                Debug.LogError("Light ApplySettings() - CurrentSettings == null");
                this.CurrentLightSettings = new LightSettings();
            }
            
            this.TargetLightSettings = targetSettings;
        }

        private void UpdateFadeToTargetSettings()
        {
            var currentTickDelta = TimeManager.GetCurrentTickDelta();
            // Example: percentages 0.2 and 0.3 with a tick delta of 0.5 give a factor of 0.25.
            this.FadeToTargetSettings(Mathf.Lerp(this.CurrentPercentage, this.TargetPercentage, currentTickDelta));
        }

        private void FadeToTargetSettings(Single factor)
        {
            // Nothing changes until both settings are set and a sun light exists.
            if (this.CurrentLightSettings == null || this.TargetLightSettings == null || this.SunLight.UnityLight == null)
            {
                return;
            }
            
            // Makes UpdateLightBySettings subtract 360 from the starting roll when leaving Sunset.
            var isLastSetting = this.CurrentLightSettings.DayPhase == EDayPhase.Sunset;
            var shouldMixRainAndStandardSettings = this.CurrentLightSettings.IsThisRainSetting !=
                                                   this.TargetLightSettings.IsThisRainSetting;

            // The rain or standard curve is chosen by the current settings' flag only.
            var sunLightPitchAndYawCurve = !this.CurrentLightSettings.IsThisRainSetting 
                                     ? DayPhaseSettingsManager.SunLight.PitchAndYawTransitionCurve
                                     : DayPhaseSettingsManager.RainSunLight.PitchAndYawTransitionCurve;
            var moonLightPitchAndYawCurve = !this.CurrentLightSettings.IsThisRainSetting 
                                     ? DayPhaseSettingsManager.MoonLight.PitchAndYawTransitionCurve
                                     : DayPhaseSettingsManager.RainMoonLight.PitchAndYawTransitionCurve;
            
            var sunLightPitchAndYawEvaluateFactor = sunLightPitchAndYawCurve.Evaluate(factor);
            var moonLightPitchAndYawEvaluateFactor = moonLightPitchAndYawCurve.Evaluate(factor);
            
            var mainLightChanged = UpdateLightBySettings(this.SunLight,
                this.CurrentLightSettings.SunLightSettings,
                this.TargetLightSettings.SunLightSettings,
                factor,
                sunLightPitchAndYawEvaluateFactor,
                true,
                isLastSetting,
                shouldMixRainAndStandardSettings);
            var moonLightChanged = UpdateLightBySettings(this.MoonLight,
                this.CurrentLightSettings.MoonLightSettings,
                this.TargetLightSettings.MoonLightSettings,
                factor,
                moonLightPitchAndYawEvaluateFactor,
                false,
                isLastSetting,
                shouldMixRainAndStandardSettings);
            
			//logic to refresh shadow casting on falsy/truths
			this.SunLightCanEnableShadows = this.SunLight.UnityLight.enabled;
			// The moon may cast shadows only while the sun is off, so at most one light casts.
			this.MoonLightCanEnableShadows = this.MoonLight.UnityLight.enabled && !this.SunLight.UnityLight.enabled;

            this.RefreshShadowsForEnable();

            if (mainLightChanged || moonLightChanged)
            {
                // Fires only when a light's enabled state flipped. It passes the moon when the
                // moon alone is on, otherwise the sun.
                EventActiveLightChanged?.Invoke(!this.SunLight.UnityLight.enabled && this.MoonLight.UnityLight.enabled ? this.MoonLight.UnityLight : this.SunLight.UnityLight);
            }
        }
		
        private void RefreshShadowsForEnable()
        {
            var markShadowForUpdate = false;

            // Hard only when shadows are enabled overall, this light is allowed them and it emits
            // any light; otherwise None.
            var sunTargetShadowCasting =
                this.ShadowsEnabled && this.SunLightCanEnableShadows && this.SunLight.CanCastShadow()
                    ? LightShadows.Hard
                    : LightShadows.None;
            if (this.SunLight.UnityLight.shadows != sunTargetShadowCasting)
            {
                this.SunLight.UnityLight.shadows = sunTargetShadowCasting;
                markShadowForUpdate = true;
            }

            var moonTargetShadowCasting =
                this.ShadowsEnabled && this.MoonLightCanEnableShadows && this.MoonLight.CanCastShadow()
                    ? LightShadows.Hard
                    : LightShadows.None;
            if (this.MoonLight.UnityLight.shadows != moonTargetShadowCasting)
            {
                this.MoonLight.UnityLight.shadows = moonTargetShadowCasting;
                markShadowForUpdate = true;
            }
			
            if (markShadowForUpdate)
            {
                // A change in shadow casting runs the update-mode switch again, which skips lights
                // without shadows.
                this.OnFrameDelayToRefreshShadowsChanged();
            }
        }
        
        /// <summary>
        /// Returns true only when the light's enabled state flips; a null Parameters on current
        /// leaves the light untouched and returns false.
        /// </summary>
        private static Boolean UpdateLightBySettings(
            LightData targetLight,
            DayPhaseLightSettingsData current,
            DayPhaseLightSettingsData target,
            Single factor,
            Single pitchAndYawEvaluatedFactor,
            Boolean isSunLight,
            Boolean isLastSetting,
            Boolean shouldMixRainAndStandardSettings
            )
        {
            var factorRoll = factor;

            if (current.Parameters == null)
            {
                return false;
            }
            
            if (current.Parameters.RollTransitionActive && current.RollTransitionCurve != null)
            {
                factorRoll = current.RollTransitionCurve.Evaluate(factor);
                // A curve that yields NaN falls back to the linear factor.
                if (Single.IsNaN(factorRoll))
	            {
		            factorRoll = factor;
	            }
            }

            var newRotation = current.Angle;
            if (isLastSetting)
            {
                // Example: a sunset roll of 350 becomes -10, so lerping toward a next roll of 10
                // sweeps 20 degrees forward instead of 340 back.
                newRotation.z -= 360f;
            }

            var nextRotationAngle = target.Angle;

            // keep the old angle if pitch,yaw,roll not active
            var lightRootEulerAngle = targetLight.RootTransform.eulerAngles;
            
            // Pitch and yaw use the curved factor and roll uses factorRoll; each axis that is not
            // active keeps the root's present angle.
            newRotation.x = current.Parameters.AnglePitch ? Mathf.Lerp(newRotation.x, nextRotationAngle.x, pitchAndYawEvaluatedFactor) : lightRootEulerAngle.x; // pitch
            newRotation.y = current.Parameters.AngleYaw ? Mathf.Lerp(newRotation.y, nextRotationAngle.y, pitchAndYawEvaluatedFactor) : lightRootEulerAngle.y; // yaw
            newRotation.z = current.Parameters.AngleRoll ? Mathf.Lerp(newRotation.z, nextRotationAngle.z, factorRoll) : lightRootEulerAngle.z; // roll

            targetLight.RootTransform.rotation = Quaternion.Euler(newRotation);

            // 1 when the light points straight down, 0 when it points horizontally, negative when
            // it points upward.
            var dotUp = Vector3.Dot(targetLight.UnityLight.transform.forward, Vector3.down);
            // Sun: 0 up to dotUp 0.02 and full from 0.12, so 0.07 gives 0.5. Moon: Unity's
            // SmoothStep returns a value between 0.2 and 0.3, so dotUp 0.5 gives 0.25.
            var dotUpFactor = isSunLight ? Mathf.Clamp01((dotUp - 0.02f) / 0.1f) : Mathf.SmoothStep(0.2f, 0.3f, dotUp);

            var color = Color.white;
            if (targetLight.DiskMaterial != null)
            {
                //main disk imgae
                if (current.Parameters.DiskColor)
                {
                    // When only one side is a rain setting, the current gradient is blended toward
                    // the start of the target gradient by the transition curve.
                    color = shouldMixRainAndStandardSettings
                        ? Color.Lerp(current.DiskColorGradient.Evaluate(factor),
                            target.DiskColorGradient.Evaluate(0f),
                            current.ColorAndIntensityTransitionCurve.Evaluate(factor))
                        : current.DiskColorGradient.Evaluate(factor);
                }

                targetLight.DiskMaterial.SetColor(ShaderPropertyIDs.BaseColor, color);
                targetLight.DiskMaterial.SetColor(ShaderPropertyIDs.UnlitColor, color);
            }
            
            // The disk color's alpha also scales intensity; without a disk material the color
            // stays white with alpha 1.
            targetLight.SetIntensity(current.Parameters.Intensity ? Mathf.Lerp(current.Intensity, target.Intensity, factor) * dotUpFactor * color.a : targetLight.DefaultIntensity);
            targetLight.SetColor(current.Parameters.EmissionColor ?
                shouldMixRainAndStandardSettings
                    ? Color.Lerp(current.EmissionColorGradient.Evaluate(factor),
                        target.EmissionColorGradient.Evaluate(0f),
                        current.ColorAndIntensityTransitionCurve.Evaluate(factor))
                    : current.EmissionColorGradient.Evaluate(factor)
                : targetLight.DefaultColor
                );
            
            // A light is on only while the dot of its forward with down exceeds 0.001.
            var changeActiveState = targetLight.UnityLight.enabled != dotUp > 0.001f;
            if (changeActiveState)
            {
                targetLight.UnityLight.enabled = dotUp > 0.001f;
                return true;
            }

            return false;
        }

        public Light GetActiveLight()
        {
            // Returns the sun unless only the moon is enabled, so with both off it still returns
            // the sun.
            return SunLight.UnityLight.enabled || !MoonLight.UnityLight.enabled ? SunLight.UnityLight : MoonLight.UnityLight;
        }
    }
}
