/*
 * Blends HDRP camera volumes between day phases and drives the pause-menu depth-of-field blur.
 * MainCameraVolume holds the current phase's profile. A runtime child volume holds the next
 * phase's profile, and its weight follows the fade factor. Mid-fade, both profiles' HDRI skies
 * point at one shared cubemap that is refilled by blending the two original sky cubemaps. Start
 * waits for the game to be ready. OnGameReadyToPlay then registers for ticks, builds a snapshot of
 * each profile's sky and shadow values, and only then lets OnTick and OnPhaseChanged run.
 * OnDestroy writes the snapshot back into the profiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.UI;
using PC.Utils;
using PC.WorldView;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.Serialization;
using Zenject;

namespace PC
{
    [ExecuteInEditMode]
    public class PCRenderingVolumeHandler : MonoBehaviour, ITimeClient
    {
        /// <summary>
        /// Runs at subsystem registration, before any scene loads, so each play session starts with
        /// depth of field allowed and no cached instance.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStaticFieldsOnGameStart()
        {
            Debug.Log($"{nameof(PCRenderingVolumeHandler)}()");
            DepthOfFieldEnabled = true;
            _Instance = null;
        }
        
        private static PCRenderingVolumeHandler _Instance;
        /// <summary>
        /// Searches again with FindObjectOfType whenever the cached object is destroyed, inactive
        /// or disabled, so this can return null when no enabled handler exists.
        /// </summary>
        public static PCRenderingVolumeHandler Instance
        {
            get
            {
                if (!_Instance || !_Instance.isActiveAndEnabled)
                {
                    _Instance = FindObjectOfType<PCRenderingVolumeHandler>();
                }
                return _Instance;
            }
        }

        public PCDayPhaseSettingsManager DayPhaseSettingsManager => PCDayPhaseSettingsManager.Instance;
        public List<(EDayPhase, DayPhaseCameraVolumeSettingsData)> GetAllCameraVolumeSettings() => DayPhaseSettingsManager.GetAllCameraVolumeSettings();
        
        /// <summary>
        /// Raised with true as soon as blur is switched on, before any fade-in finishes. Raised
        /// with the current IsBlurEnabled value once the depth of field has been restored.
        /// </summary>
        [SerializeField]
        public event Action<bool> EventBlurVisibilityChanged;
        
        [Inject] private IGameManager GameManager;
        [Inject] private PCDefaults Defaults;
        [Inject] private PCTimeManager TimeManager;
        
        /// <summary>
        /// Holds the current phase's profile, and takes the next phase's profile when a transition
        /// finishes.
        /// </summary>
        public Volume MainCameraVolume;
        /// <summary>
        /// Created once at runtime by RecreateNextVolume. Its weight is the blend amount toward
        /// NextProfile.
        /// </summary>
        private Volume NextCameraVolume;

        /// <summary>
        /// BlendCubemap writes into HDRI_Sky_RenderTexture, which is then copied into
        /// HDRI_SkyCubemap, the cubemap both profiles show mid-transition.
        /// </summary>
        public RenderTexture HDRI_Sky_RenderTexture;
        public Cubemap HDRI_SkyCubemap;
        private Color[] HDRI_SkyCubemapPixels;
        
        private VolumeProfile CurrentProfile;
        private VolumeProfile NextProfile;
        
        /// <summary>
        /// CurrentPercentage is the phase progress from the previous tick and TargetPercentage is
        /// the progress from the latest tick. LateUpdate interpolates between them.
        /// </summary>
        private float CurrentPercentage;
        private float TargetPercentage;

        /// <summary>
        /// Throttles sky blending in play mode to at most once every 0.02 seconds of unscaled time.
        /// </summary>
        private float LastUpdateSkyCubemapTextureTime;
        private const float UpdateSkyCubemapTextureInterval = 0.02f;
        private bool ShouldUpdateSkyCubemapTexture = true;

        private int CubeMapChangedPhase;

        /// <summary>
        /// Set only after PrepareContent has filled the profile snapshot. Until then, ticks and
        /// phase changes are ignored.
        /// </summary>
        private bool IsGameRady;
        
        /// <summary>
        /// CurrentPhaseType selects which phase's transition curve shapes the volume weight.
        /// </summary>
        private EDayPhase CurrentPhaseType;
        private EDayPhase NextPhaseType;

        /// <summary>
        /// Maps a profile's instance ID to its untouched sky and shadow values. It is marked
        /// NonSerialized, so only PrepareProfiles fills it at runtime. Several phases sharing one
        /// profile share one entry.
        /// </summary>
        [NonSerialized] 
        private SerializedDictionary<int, DefaultHDRISkySettings> ProfileToDefaultHDRISkySettings =
            new SerializedDictionary<int, DefaultHDRISkySettings>();

        /// <summary>
        /// Filled as out values by FadeToNextProfile and read by UpdateSkyCubemap and
        /// UpdateSkyCubemapTexture.
        /// </summary>
        private DefaultHDRISkySettings CurrentHDRISkySettings;
        private DefaultHDRISkySettings NextHDRISkySettings;

        private void Awake()
        {
        }
        
        private void OnEnable()
        {
        }

        private void OnDisable()
        {
        }

        /// <summary>
        /// Reports the stored default rotation. When the profile has no snapshot entry, it gives 0
        /// and false.
        /// </summary>
        public bool TryGetDefaultHDRISkyRotation(int profileInstanceID, out float angle)
        {
            angle = 0;
            if (ProfileToDefaultHDRISkySettings.TryGetValue(profileInstanceID, out DefaultHDRISkySettings defaultSettings))
            {
                angle = defaultSettings.Rotation;
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Changes only the stored snapshot value, not the HDRISky component. The new value is used
        /// by the next rotation interpolation and written back by ResetDefaultCubemaps.
        /// </summary>
        public bool TrySetDefaultHDRISkyRotation(int profileInstanceID, float angle)
        {
            if (ProfileToDefaultHDRISkySettings.TryGetValue(profileInstanceID, out DefaultHDRISkySettings defaultSettings))
            {
                defaultSettings.Rotation = angle;
                return true;
            }
            return false;
        }

        #region Depth of Field / Blur Handling

        /// <summary>
        /// These two events switch the blur on or off, either instantly or with a fade. The
        /// DepthOfField component found in BlurVolumeProfile is the template that gets pushed into
        /// every phase's settings.
        /// </summary>
        [SerializeField] private PCCoreEventBoolParameter EventBlurToggled;
        [SerializeField] private PCCoreEventBoolParameter EventBlurFadeToggled;
        [SerializeField] private VolumeProfile BlurVolumeProfile;

        /// <summary>
        /// When the next volume swaps profiles, ApplySettings applies this flag to the outgoing
        /// profile's runtime depth-of-field component.
        /// </summary>
        public static bool DepthOfFieldEnabled = true;
        
        private DepthOfField PauseMenuDepthOfField;
        private FadeHandler FadeHandler;

        /// <summary>
        /// Set true on enable and false on disable. A second enable request is ignored while this
        /// is true.
        /// </summary>
        public bool IsBlurEnabled;

        /// <summary>
        /// Invoked without a null check when blur is switched off, so it must be assigned before
        /// either blur event reports false.
        /// </summary>
        public Func<bool> AnyWindowWithBlurActive;

        private void OnCameraBlurToggled(bool on)
        {
            if (on)
            {
                EnablePauseMenuDepthOfField();
            }
            else
            {
                TryDisablePauseMenuDepthOfField();
            }
        }

        private void OnCameraBlurFadeToggled(bool on)
        {
            if (on)
            {
                EnablePauseMenuDepthOfField(true);
            }
            else
            {
                TryDisablePauseMenuDepthOfField(true);
            }
        }

        /// <summary>
        /// The event is raised before the fade starts. A fade-in runs only when requested and when
        /// the current farMaxBlur differs from the fade target. Otherwise farMaxBlur jumps straight
        /// to the target value. Both paths dereference FadeHandler, so Start must already have run.
        /// </summary>
        private void EnablePauseMenuDepthOfField(bool withFade = false)
        {
            if (IsBlurEnabled)
            {
                return;
            }
            IsBlurEnabled = true;
            EventBlurVisibilityChanged?.Invoke(true);
            FadeHandler?.CancelAllFades();
            if (withFade && FadeHandler != null && PauseMenuDepthOfField.farMaxBlur != FadeHandler.GetTargetValue())
            {
                FadeHandler.FadeIn(
                    FadeStart,
                    FadeStep
                );
                return;
            }
            PauseMenuDepthOfField.farMaxBlur = FadeHandler.GetTargetValue();
            OverrideDepthOfFieldComponent(PauseMenuDepthOfField);
        }

        /// <summary>
        /// Keeps the blur on while any window that uses blur is still open.
        /// </summary>
        private void TryDisablePauseMenuDepthOfField(bool withFade = false)
        {
            if (AnyWindowWithBlurActive())
            {
                return;
            }
            DisablePauseMenuDepthOfField(withFade);
        }

        /// <summary>
        /// The flag is cleared before any fade-out, so an enable request during the fade-out
        /// cancels it and starts again. Fading out only happens when there is blur to remove.
        /// Otherwise FadeEnd restores every phase's depth of field at once.
        /// </summary>
        private void DisablePauseMenuDepthOfField(bool withFade = false)
        {
            IsBlurEnabled = false;
            FadeHandler?.CancelAllFades();
            if (withFade && PauseMenuDepthOfField.farMaxBlur > 0f  && FadeHandler != null)
            {
                FadeHandler.FadeOut(FadeStep,
                    FadeEnd
                );
                return;
            }
            FadeEnd();
        }

        /// <summary>
        /// The fade-in starts from zero blur and pushes the whole component, using the default
        /// paramIndex of -1.
        /// </summary>
        private void FadeStart()
        {
            PauseMenuDepthOfField.farMaxBlur = 0f;
            OverrideDepthOfFieldComponent(PauseMenuDepthOfField);
        }

        /// <summary>
        /// Each fade step writes the interpolated farMaxBlur and passes 9 as paramIndex, where the
        /// other calls pass -1.
        /// </summary>
        private void FadeStep(float value)
        {
            PauseMenuDepthOfField.farMaxBlur = value;
            OverrideDepthOfFieldComponent(PauseMenuDepthOfField, 9);
        }
        
        /// <summary>
        /// Pushed into every day phase's settings, so the blur stays in place if the phase changes
        /// during a pause.
        /// </summary>
        private void OverrideDepthOfFieldComponent(DepthOfField newDepth, int paramIndex = -1)
        {
            foreach ((EDayPhase phase, DayPhaseCameraVolumeSettingsData settings) in GetAllCameraVolumeSettings())
            {
                settings.OverrideDepthOfFieldComponent(newDepth, paramIndex);
            }
        }

        private void FadeEnd()
        {
            RestoreDepthOfFieldComponent();
        }

        /// <summary>
        /// Runs when a fade-out ends or right after an instant disable. The event then reports
        /// IsBlurEnabled, which is false after a disable.
        /// </summary>
        private void RestoreDepthOfFieldComponent()
        {
            foreach ((EDayPhase phase, DayPhaseCameraVolumeSettingsData settings) in GetAllCameraVolumeSettings())
            {
                settings.RestoreDepthOfFieldComponent();
            }
            EventBlurVisibilityChanged?.Invoke(IsBlurEnabled);
        }

        #endregion  

        private void Start()
        {
            // Does nothing in edit mode.
            if (!Application.isPlaying) return;
            
            // Unsubscribes first because OnGameReadyToPlay subscribes, so the handler is never
            // attached twice.
            DayPhaseSettingsManager.EventNonSerializedPhaseChanged -= OnPhaseChanged;
            if (!GameManager.IsGameReadyToPlay())
                GameManager.EventGameReadyToPlay += OnGameReadyToPlay;
            else
                OnGameReadyToPlay();

            #region Depth of Field

            PCUIBlurVisualDefinition blurVisualDefinition = Defaults.BlurVisualDefinition;
            // The fade durations come from the blur definition, and BlurStrength becomes the value
            // that GetTargetValue compares against and fades toward.
            FadeHandler = new FadeHandler();
            FadeHandler.Initialize(
                blurVisualDefinition.CameraBlurFadeInDuration,
                blurVisualDefinition.CameraBlurFadeOutDuration,
                blurVisualDefinition.BlurStrength
            );
            
            PauseMenuDepthOfField = BlurVolumeProfile.components.Find((c) => c is DepthOfField) as DepthOfField;
            IsBlurEnabled = false;

            EventBlurToggled.Event += OnCameraBlurToggled;
            EventBlurFadeToggled.Event += OnCameraBlurFadeToggled;

            #endregion
        }

        private void OnDestroy()
        {
            // Does nothing in edit mode, matching Start.
            if (!Application.isPlaying) return;
            
            // This instance may not exist because it's created/destroyed on runtime.
            if (DayPhaseSettingsManager != null)
                DayPhaseSettingsManager.EventNonSerializedPhaseChanged -= OnPhaseChanged;
            if (FadeHandler != null)
            {
                // Cancelling before dropping the handler stops pending fade callbacks from writing
                // depth of field after teardown.
                FadeHandler.CancelAllFades();
                FadeHandler = null;
            }

            // While the game is reloading or quitting, unsubscribing from the game manager and
            // time manager is skipped.
            if (!PCGameController.gameReloadingOrQuitting)
            {
                if(GameManager != null)
                    GameManager.EventGameReadyToPlay -=OnGameReadyToPlay;
                
                if (TimeManager != null)
                    TimeManager.UnregisterClient(this);
            }

            EventBlurToggled.Event -= OnCameraBlurToggled;
            EventBlurFadeToggled.Event -= OnCameraBlurFadeToggled;
            // An instant disable restores each phase's own depth of field, and RevertContent then
            // writes the sky and shadow snapshot back into the profiles.
            if (DayPhaseSettingsManager != null)
                DisablePauseMenuDepthOfField();
            RevertContent();
        }

        public void RevertContent()
        {
            ResetDefaultCubemaps();
        }

        /// <summary>
        /// Shadow distance follows camera zoom from 37.5% to 100% of the stored maximum. With a
        /// stored 200 it runs from 75 at zoom delta 0 to 200 at zoom delta 1, and Mathf.Lerp clamps
        /// the delta to that range. The profile fade is then updated every frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!PCGameController.isDuringGameAndIsNotReloadingOrQuitting) return;
            
            foreach (KeyValuePair<int, DefaultHDRISkySettings> pair in ProfileToDefaultHDRISkySettings)
            {
                pair.Value.ShadowSettings.maxShadowDistance.value =
                    Mathf.Lerp(pair.Value.ShadowMaxDistance*0.375f, pair.Value.ShadowMaxDistance, RTS_Camera.Instance.GetZoomDelta());
            }

            UpdateFadeToNextProfile();
        }

        /// <summary>
        /// Called by the time manager, which registers this handler with frequency 1. If the last
        /// target was 0.4 and the manager now reports 0.5, LateUpdate blends from 0.4 to 0.5 as the
        /// tick delta grows. A target of 1 or more ends the transition.
        /// </summary>
        public void OnTick(int tickFrequency)
        {
            if (!IsGameRady)
            {
                return;
            }
            
            CurrentPercentage = TargetPercentage;
            TargetPercentage = DayPhaseSettingsManager.CurrentPhasePercentage();
            ShouldUpdateSkyCubemapTexture = true;

            if (TargetPercentage >= 1f)
            {
                OnTransitionFinished();
            }
        }

        /// <summary>
        /// The listener is removed before anything else runs. The flag is set last, so ticks and
        /// phase changes run only after the next volume and the snapshot exist.
        /// </summary>
        private void OnGameReadyToPlay()
        {
            GameManager.RemoveOnGameReadyToPlayListenerIfWasInvoked(OnGameReadyToPlay);
            DayPhaseSettingsManager.EventNonSerializedPhaseChanged += OnPhaseChanged;
            TimeManager.RegisterClient(this, 1);
            
            PrepareContent();
            IsGameRady = true;
        }
        
        /// <summary>
        /// The order matters: profiles are requested, the next volume is created, and then the
        /// snapshot is taken from the runtime profiles.
        /// </summary>
        private void PrepareContent()
        {
            InitializeAllVolumes();
            RecreateNextVolume();
            PrepareProfiles();
        }

        /// <summary>
        /// The returned profiles are discarded. The calls are made for their effect on the normal
        /// and rain volume settings of each phase.
        /// </summary>
        private void InitializeAllVolumes()
        {
            foreach(var phase in EnumHelpers<EDayPhase>.GetValues())
            {
                DayPhaseSettingsManager.CameraVolume.GetVolumeProfileByDayPhase(phase);
                DayPhaseSettingsManager.RainCameraVolume.GetVolumeProfileByDayPhase(phase);
            }
        }
        
        /// <summary>
        /// Builds the next volume at most once, as an unsaved child of this object. With weight 0
        /// it has no effect until a fade raises the weight.
        /// </summary>
        private void RecreateNextVolume()
        {
            if (NextCameraVolume)
                return;

            var nextCameraVolumeObj = new GameObject("NextCameraVolume");
            nextCameraVolumeObj.hideFlags = HideFlags.DontSave;
            nextCameraVolumeObj.transform.SetParent(transform);
            NextCameraVolume = nextCameraVolumeObj.AddComponent<Volume>();
            NextCameraVolume.hideFlags = HideFlags.DontSave;
            NextCameraVolume.priority = 1;
            NextCameraVolume.weight = 0f;
            if (MainCameraVolume!=null)
                NextCameraVolume.profile = MainCameraVolume.profile;
        }

        /// <summary>
        /// The phase after currentPhase becomes the target, and the current side is the phase
        /// before that target. Progress restarts at 0 and is faded once right away, so the new
        /// profiles show in the same frame.
        /// </summary>
        private void OnPhaseChanged(EDayPhase currentPhase)
        {
            if (!IsGameRady)
            {
                return;
            }
            
            EDayPhase targetPhase = PCDayPhaseSettingsManager.GetPhaseAfterTarget(currentPhase);

            FixCurrentSettings(targetPhase);
            ApplySettings(targetPhase);
            
            CurrentPercentage = 0f;
            ShouldUpdateSkyCubemapTexture = true;
            TargetPercentage = DayPhaseSettingsManager.CurrentPhasePercentage();
            UpdateFadeToNextProfile();
        }

        /// <summary>
        /// Sets both profiles for targetPhase and applies a given factor from 0 to 1 directly. It
        /// skips the IsGameRady check and the tick percentages.
        /// </summary>
        public void SetFadeToTargetPhaseByFactor(EDayPhase targetPhase, float factor)
        {
            FixCurrentSettings(targetPhase);
            ApplySettings(targetPhase);
            FadeToNextProfile(factor);
        }

        /// <summary>
        /// Uses the settings GetProperCameraVolumeSettings picks for the phase. If no profile
        /// exists, the current profile and the main volume are left unchanged.
        /// </summary>
        private void FixCurrentSettings(EDayPhase targetPhase)
        {
            CurrentPhaseType = PCDayPhaseSettingsManager.GetPhaseBeforeTarget(targetPhase);
            VolumeProfile currentVolumeProfile = DayPhaseSettingsManager.GetProperCameraVolumeSettings(CurrentPhaseType).GetVolumeProfileByDayPhase(CurrentPhaseType);
            if (!currentVolumeProfile)
            {
                return;
            }
            CurrentProfile = currentVolumeProfile;
            MainCameraVolume.profile = CurrentProfile;
        }

        /// <summary>
        /// Needs CurrentProfile, which FixCurrentSettings sets first. A missing target profile
        /// leaves the next side unchanged apart from NextPhaseType.
        /// </summary>
        private void ApplySettings(EDayPhase targetPhase)
        {
            NextPhaseType = targetPhase;
            VolumeProfile nextVolumeProfile = DayPhaseSettingsManager.GetProperCameraVolumeSettings(targetPhase).GetVolumeProfileByDayPhase(targetPhase);
            if (!nextVolumeProfile)
            {
                return;
            }
            if (NextProfile != nextVolumeProfile)
            {
                CubeMapChangedPhase = 0;
            }
            
            NextProfile = nextVolumeProfile;

            // The profile being replaced on the next volume gets its runtime depth of field set
            // back to DepthOfFieldEnabled.
            if (NextCameraVolume.profile != null && NextCameraVolume.profile != NextProfile)
            {
                DayPhaseCameraVolumeSettingsData lastCameraVolumeSettingsData = DayPhaseSettingsManager.GetCameraVolumeSettingsDataByRuntimeProfile(NextCameraVolume.profile);
                if (lastCameraVolumeSettingsData != null && lastCameraVolumeSettingsData.RuntimeDepthOfField)
                    lastCameraVolumeSettingsData.RuntimeDepthOfField.active = DepthOfFieldEnabled;

            }
            NextCameraVolume.profile = NextProfile;
            
            // When both profiles have snapshot entries, the next profile's sky starts on the
            // current profile's original cubemap.
            ProfileToDefaultHDRISkySettings.TryGetValue(CurrentProfile.GetInstanceID(), out DefaultHDRISkySettings currentSettings);
            if (ProfileToDefaultHDRISkySettings.TryGetValue(NextProfile.GetInstanceID(), out DefaultHDRISkySettings nextSettings))
            {
                if (currentSettings != null)
                {
                    nextSettings.HDRISky.hdriSky.value = currentSettings.Cubemap;
                }
            }
        }

        /// <summary>
        /// Any old snapshot is first written back, so the new snapshot records the profiles'
        /// defaults and not a blended cubemap or an interpolated rotation. Each runtime profile
        /// must contain HDRISky and HDShadowSettings components, because both are dereferenced.
        /// </summary>
        public void PrepareProfiles()
        {
            
            if(!ProfileToDefaultHDRISkySettings.IsNullOrEmpty())
            {
                ResetDefaultCubemaps();
            }

            ProfileToDefaultHDRISkySettings.Clear();
            
            foreach ((EDayPhase phase, DayPhaseCameraVolumeSettingsData settingsData) in GetAllCameraVolumeSettings())
            {
                VolumeProfile profile = settingsData.GetRuntimeVolumeProfile();
                if (!ProfileToDefaultHDRISkySettings.TryGetValue(profile.GetInstanceID(), out var defaultHDRISkySettings))
                {
                    defaultHDRISkySettings = new DefaultHDRISkySettings();
                    defaultHDRISkySettings.Profile = profile;
                    defaultHDRISkySettings.PhaseType = phase;
                    
                    HDRISky hdriSky = profile.components.Find(c => c is HDRISky) as HDRISky;
                    defaultHDRISkySettings.HDRISky = hdriSky;
                    Cubemap cubemap = hdriSky.hdriSky.value;


                    defaultHDRISkySettings.Cubemap = cubemap;
                    defaultHDRISkySettings.Rotation = hdriSky.rotation.value;
                    defaultHDRISkySettings.ScrollDirection = hdriSky.scrollDirection.value;
                    
                    HDShadowSettings shadowSettings = profile.components.Find(c => c is HDShadowSettings) as HDShadowSettings;
                    defaultHDRISkySettings.ShadowSettings = shadowSettings;
                    defaultHDRISkySettings.ShadowMaxDistance = shadowSettings.maxShadowDistance.value;
                    
                    ProfileToDefaultHDRISkySettings.Add(profile.GetInstanceID(), defaultHDRISkySettings);
                }
            }
        }

        /// <summary>
        /// Writes each snapshot's cubemap, rotation, scroll direction and shadow distance back into
        /// its profile.
        /// </summary>
        private void ResetDefaultCubemaps()
        {
            if(ProfileToDefaultHDRISkySettings.IsNullOrEmpty())
            {
                return;
            }
            foreach (DefaultHDRISkySettings dhSettings in ProfileToDefaultHDRISkySettings.Values)
            {
                VolumeProfile profile = dhSettings.Profile;
                HDRISky hdriSky = profile.components.Find(c => c is HDRISky) as HDRISky;

                hdriSky.hdriSky.value = dhSettings.Cubemap;
                hdriSky.rotation.value = dhSettings.Rotation;
                hdriSky.scrollDirection.value = dhSettings.ScrollDirection;
                
                HDShadowSettings shadowSettings = profile.components.Find(c => c is HDShadowSettings) as HDShadowSettings;
                shadowSettings.maxShadowDistance.value = dhSettings.ShadowMaxDistance;
            }
        }

        /// <summary>
        /// With CurrentPercentage 0.4, TargetPercentage 0.5 and a tick delta of 0.5, the fade
        /// factor is 0.45.
        /// </summary>
        private void UpdateFadeToNextProfile()
        {
            FadeToNextProfile(Mathf.Lerp(CurrentPercentage, TargetPercentage, TimeManager.GetCurrentTickDelta()));
        }

        /// <summary>
        /// The volume weight uses the factor shaped by the current phase's TransitionToNextCurve
        /// when that phase enables TransitionToNext. Sky rotation and scroll direction use the raw
        /// factor. Sky updates are skipped when either profile has no snapshot entry.
        /// </summary>
        private void FadeToNextProfile(float factor)
        {
            if (!NextProfile || !CurrentProfile || !NextCameraVolume)
                return;
            
            if (!NextCameraVolume.enabled)
                NextCameraVolume.enabled = true;
            
            float evalFactor = factor;
            if (DayPhaseSettingsManager.GetProperCameraVolumeSettings(CurrentPhaseType).GetSettingsPerDayPhase()
                .TryGetValue(CurrentPhaseType, out var settings))
            {
                
                if (settings.Parameters.TransitionToNext)
                    evalFactor = settings.TransitionToNextCurve.Evaluate(factor);
            }
                
            NextCameraVolume.weight = evalFactor;
            
            if (!ProfileToDefaultHDRISkySettings.TryGetValue(CurrentProfile.GetInstanceID(), out CurrentHDRISkySettings))
                return;
            
            if (!ProfileToDefaultHDRISkySettings.TryGetValue(NextProfile.GetInstanceID(), out NextHDRISkySettings))
                return;
            
            UpdateSkyCubemap(factor, evalFactor);
        }

        /// <summary>
        /// At factor 0 or 1, each profile gets its own cubemap back, and the shared texture is
        /// marked for refresh at the next mid-transition frame. In between, both skies point at
        /// HDRI_SkyCubemap. It is refreshed every call in edit mode, or after the interval in play
        /// mode.
        /// </summary>
        private void UpdateSkyCubemap(float factor, float evaluatedFactor)
        {
            float currentFactor = factor;
            float nextFactor = factor;
            
            // correct cube map texture for fastest blending on start and end of transition time
            if (factor <= 0f || factor >= 1f)
            {
                ShouldUpdateSkyCubemapTexture = true;

                if (CurrentHDRISkySettings.HDRISky.hdriSky.value != CurrentHDRISkySettings.Cubemap)
                {
                    CurrentHDRISkySettings.HDRISky.hdriSky.value = CurrentHDRISkySettings.Cubemap;
                }
                
                if (NextHDRISkySettings.HDRISky.hdriSky.value != NextHDRISkySettings.Cubemap)
                {
                    NextHDRISkySettings.HDRISky.hdriSky.value = NextHDRISkySettings.Cubemap;
                }
            }
            else
            {    
                if (CurrentHDRISkySettings.HDRISky.hdriSky.value != HDRI_SkyCubemap)
                {
                    ShouldUpdateSkyCubemapTexture = true;
                    CurrentHDRISkySettings.HDRISky.hdriSky.value = HDRI_SkyCubemap;
                }

                if (NextHDRISkySettings.HDRISky.hdriSky.value != HDRI_SkyCubemap)
                {
                    ShouldUpdateSkyCubemapTexture = true;
                    NextHDRISkySettings.HDRISky.hdriSky.value = HDRI_SkyCubemap;
                }
            
                if (ShouldUpdateSkyCubemapTexture)
                {
                    if (!Application.isPlaying || (Time.unscaledTime - LastUpdateSkyCubemapTextureTime > UpdateSkyCubemapTextureInterval))
                    {
                        ShouldUpdateSkyCubemapTexture = false;
                        LastUpdateSkyCubemapTextureTime = Time.unscaledTime;

                        UpdateSkyCubemapTexture(factor, evaluatedFactor);
                    }
                }
            }

            int offset = NextHDRISkySettings.PhaseType == EDayPhase.First ? 360 : 0;

            
            // The 360 offset is added when the next phase is EDayPhase.First, so the rotation lerp
            // goes forward across the wrap instead of swinging back through the whole circle. For
            // example, current 350 and next 10: the lerp runs from 350 to 370, and FixAngle brings
            // the in-between values back into 0..360.
            float currentRotation = FixAngle(Mathf.Lerp(CurrentHDRISkySettings.Rotation,
                NextHDRISkySettings.Rotation + offset, currentFactor));
            CurrentHDRISkySettings.HDRISky.rotation.value = currentRotation;

            float nextRotation = FixAngle(Mathf.Lerp(CurrentHDRISkySettings.Rotation,
                NextHDRISkySettings.Rotation + offset, nextFactor));
            NextHDRISkySettings.HDRISky.rotation.value = nextRotation;
            
            // The scroll value is taken relative to rotation, so the wrap offset is reversed here.
            // Take current scroll 0 with rotation 350, and next scroll 0 with rotation 10 in phase
            // First. The lerp runs from -350 to -370, so at factor 0.5 it gives -360, which
            // FixAngle turns into 0.
            offset = NextHDRISkySettings.PhaseType == EDayPhase.First ? -360 : 0;

            float scrollDirection =
                FixAngle(Mathf.Lerp(
                    CurrentHDRISkySettings.ScrollDirection - CurrentHDRISkySettings.Rotation,
                    NextHDRISkySettings.ScrollDirection - NextHDRISkySettings.Rotation + offset,
                    factor)
                );
            
            // Both profiles get the same scroll direction.
            CurrentHDRISkySettings.HDRISky.scrollDirection.value =
                NextHDRISkySettings.HDRISky.scrollDirection.value =
                    scrollDirection;
        }

        /// <summary>
        /// Maps any angle into 0 up to but not including 360.
        /// </summary>
        private float FixAngle(float angle)
        {
            if (angle < 0f)
            {
                // This wraps a negative angle. Note that for -30 the result is -30 + 360 = 330,
                // because ceil(30/360) is 1.
                return angle + Mathf.CeilToInt(-angle / 360f) * 360;
            }
            else if (angle >= 360f)
            {
                // For example, 725 minus floor(725/360) times 360, which is 720, gives 5.
                return angle - Mathf.Floor(angle / 360f) * 360;
            }
            
            return angle;
        }

        /// <summary>
        /// Runs only when both the render texture and the shared cubemap are assigned. The blend
        /// uses the curve-shaped factor, so the sky matches the volume weight. Graphics.CopyTexture
        /// needs the two textures to match in size and have compatible formats.
        /// </summary>
        private void UpdateSkyCubemapTexture(float factor, float evaluatedFactor)
        {
            if (HDRI_Sky_RenderTexture && HDRI_SkyCubemap)
            {
                Cubemap currentProfileCubemap = CurrentHDRISkySettings.Cubemap;
                Cubemap nextProfileCubemap = NextHDRISkySettings.Cubemap; 
                
                // Update HDRI_Sky_RenderTexture by lerping from currentProfile arr to nextProfile arr
                ReflectionProbe.BlendCubemap(currentProfileCubemap, nextProfileCubemap,
                    evaluatedFactor,
                    HDRI_Sky_RenderTexture);
                
                Graphics.CopyTexture(HDRI_Sky_RenderTexture, HDRI_SkyCubemap);
            }
        }

        /// <summary>
        /// A final fade at factor 1 restores both original cubemaps and sets the final rotations.
        /// The next volume is then switched off, and its profile becomes the current one on the
        /// main volume.
        /// </summary>
        private void OnTransitionFinished()
        {
            FadeToNextProfile(1f);
            NextCameraVolume.weight = 0f;
            NextCameraVolume.enabled = false;
            
            MainCameraVolume.profile = NextProfile;

            CurrentProfile = NextProfile;
            CurrentPhaseType = NextPhaseType;
        }

        /// <summary>
        /// Multiplies distance settings only in the main volume's current profile and skips any
        /// component the profile lacks. Repeated calls compound, so a scale of 2 applied twice
        /// turns a max shadow distance of 100 into 400.
        /// </summary>
        public void ScaleWorldSizeParameters(float scaleMultiplier)
        {
            ContactShadows contactShadows = MainCameraVolume.profile.components.Find(c => c is ContactShadows) as ContactShadows;
            if (contactShadows)
            {
                contactShadows.minDistance.value *= scaleMultiplier;
                contactShadows.maxDistance.value *= scaleMultiplier;
                contactShadows.fadeInDistance.value *= scaleMultiplier;
                contactShadows.fadeDistance.value *= scaleMultiplier;
            }
            
            HDShadowSettings shadowSettings = MainCameraVolume.profile.components.Find(c => c is HDShadowSettings) as HDShadowSettings;
            if (shadowSettings)
            {
                shadowSettings.maxShadowDistance.value *= scaleMultiplier;
            }

            Fog fog = MainCameraVolume.profile.components.Find(c => c is Fog) as Fog;
            if (fog)
            {
                fog.meanFreePath.value *= scaleMultiplier;
                fog.baseHeight.value *= scaleMultiplier;
                fog.maximumHeight.value *= scaleMultiplier;
                fog.maxFogDistance.value *= scaleMultiplier;
            }
        }

        /// <summary>
        /// Stores one profile's original sky and shadow values so they can be interpolated and
        /// written back.
        /// </summary>
        [Serializable]
        class DefaultHDRISkySettings
        {
            public VolumeProfile Profile;
            public EDayPhase PhaseType;
            public HDRISky HDRISky;
            public HDShadowSettings ShadowSettings;
            public Cubemap Cubemap;
            public float Rotation;
            public float ScrollDirection;
            public float ShadowMaxDistance;

            /// <summary>
            /// The pixel count of face 0 gives the edge length: 65536 pixels gives 256. An unfilled
            /// face gives 0.
            /// </summary>
            private int CubemapPixelSize => CubemapPixels[0] == null ? 0 : (int)Mathf.Sqrt(CubemapPixels[0].Length);
            [NonSerialized]
            public Color[][] CubemapPixels = new Color[6][];

            public override bool Equals(object obj)
            {
                if (obj == null || !(obj is DefaultHDRISkySettings))
                    return false;
                // Two entries are equal when they reference the same HDRISky component. The hash
                // uses that component's name, so equal entries hash alike.
                return HDRISky == ((DefaultHDRISkySettings)obj).HDRISky;
            }

            public override int GetHashCode()
            {
                return HDRISky.name.GetHashCode();
            }

            public override string ToString()
            {
                return HDRISky.name;
            }
        }
    }
}
