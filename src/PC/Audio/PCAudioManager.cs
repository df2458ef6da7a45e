/*
 * Central audio coordinator held as a ScriptableObject asset. It wires injected services into a
 * set of audio module assets, keeps per-category mixer volumes and mute flags in step with user
 * preferences, and adjusts ambient pitch and building-ambient volume as the game's time scale
 * changes. Zenject calls Initialize on injection, and LaunchAudio later repeats it and then runs
 * DelayedInitialize, which loads saved volumes, starts the remaining modules and subscribes to the
 * time manager. Volume calls first resolve a category to a PCAudioMixerGroupData, then go through
 * its dB and 0–1 conversions, with MuteValues as the shared mute state they consult. A toggleable
 * on-screen overlay shows music, ambient and recent UI sound state, filled by OnTick and
 * AddCurrentlyPlayedUISound.
 */
using PC.Citizens;
using System;
using System.Collections.Generic;
using System.Linq;
using Junkhive.Audio;
using PC.WorldView;
using UnityEngine;
using UnityEngine.Audio;
using IXRANEX;
using Zenject;

namespace PC.Audio
{
    [JsonIgnoreSerialization, CreateAssetMenu(fileName = "PCAudioManager", menuName = "PC/Audio/AudioManager")]
    public class PCAudioManager : VMSerializableScriptableObject, ITimeClient
    {
        [Inject] public JHSoundManager JHSoundManager;
        [Inject] private IGameManager GameManager;
        [Inject] public PCCoroutineManager CoroutineManager;
        [Inject] public PCCitizenManager CitizenManager { get; private set; }
        [Inject] public PCTimeManager TimeManager { get; private set; }
        [SerializeField] public PCAudioModuleOneShotSounds AudioModuleOneShotSounds;
        [SerializeField] private PCAudioModuleLoopedSounds AudioModuleLoopedSounds;
        [SerializeField] public PCAudioModulePhaseAmbients AudioModulePhaseAmbients;
        [SerializeField] public PCAudioModuleMusicSystem AudioModuleMusicSystem;
        [SerializeField] public PCAudioModuleBuildingSounds AudioModuleBuildingSounds;
        [SerializeField] private PCAudioSnapshotsController AudioSnapshotsController;
        [SerializeField] public PCAudioModuleWeatherSounds AudioModuleWeatherSounds;
        [SerializeField] private AudioMixer Mixer;
        [SerializeField] private PCAudioMixerGroupData[] MixerGroups;
        [SerializeField] private PCAudioDefaults AudioDefaults;
        /// <summary>
        /// Gates both debug collectors. ToggleDebugInfo switches it together with the overlay's
        /// visibility, and DelayedInitialize resets it to false.
        /// </summary>
        private bool GatherAdditionalDebugData;
        /// <summary>
        /// Refilled on each tick while debugging: it is cleared, then filled by listeners of
        /// EventProvideAdditionalDebugData through AddBuildingAmbientInRange.
        /// </summary>
        private List<string> BuildingAmbientsInRange = new List<string>();
        private string BuildingAmbientsInRangeAsSingleString;
        /// <summary>
        /// Each entry is a newline-terminated "reason - cue name" line that removes itself after
        /// the sound's duration. The matching string mirrors the list for the overlay.
        /// </summary>
        private List<string> CurrentlyPlayedUISounds = new List<string>();
        private string CurrentlyPlayedUISoundsAsSingleString;
        /// <summary>
        /// Mute flag per category, where a missing key reads as not muted in GetMuteState. It is
        /// set from user prefs on load and by ToggleMute, and cleared whenever a volume above the
        /// muted dB level is written.
        /// </summary>
        private Dictionary<JHSoundCue.SoundCategory, bool> MuteValues = new Dictionary<JHSoundCue.SoundCategory, bool>();
        private AudioListener ActiveAudioListener;
        public bool ShowAdditionalDebugLogs = true;
        private PCAudioManagerDebugInfoDisplayHost DebugInfoDisplayHost;
        /// <summary>
        /// Raised from OnTick while debug data is gathered, so listeners can report building
        /// ambients through AddBuildingAmbientInRange.
        /// </summary>
        public event Action EventProvideAdditionalDebugData;
        private static PCAudioManager _Instance;
        public static PCAudioManager Instance
        {
            get
            {
                // Unity's overloaded bool test also treats a destroyed asset as missing, so the
                // lookup runs again. It takes the first loaded PCAudioManager found, or null if
                // none is loaded.
                if (!_Instance)
                {
                    _Instance = Resources.FindObjectsOfTypeAll<PCAudioManager>().FirstOrDefault();
                }
                return _Instance;
            }
        }
        public PCAudioDefaults GetAudioDefaults()
        {
            return AudioDefaults;
        }
        /// <summary>
        /// Runs when Zenject injects this asset and again from LaunchAudio, so each step here is
        /// reached repeatedly. The sound manager is reinitialised with the mixer only when it
        /// reports that it needs it.
        /// </summary>
        [Inject]
        private void Initialize()
        {
            if (JHSoundManager.ShouldBeReinitialized)
            {
                JHSoundManager.Initialize(Mixer);
            }

            AudioSnapshotsController.Initialize();

            AudioModuleLoopedSounds.Initialize(JHSoundManager);
            AudioModuleBuildingSounds.Initialize(this, JHSoundManager);
        }

        /// <summary>
        /// Entry point for starting audio: it repeats the injection-time setup, then runs the part
        /// that depends on a started game.
        /// </summary>
        public void LaunchAudio()
        {
            Initialize();
            DelayedInitialize();
        }

        private void DelayedInitialize()
        {
            //Apply groups volumes on each category separately (has to be after starting game)
            LoadAllGroupsVolumesFromUserPrefs();

            // These modules start only after saved volumes are applied, unlike the looped and
            // building modules set up in Initialize.
            AudioModuleOneShotSounds.Initialize(this, JHSoundManager);
            AudioModulePhaseAmbients.Initialize(JHSoundManager);
            AudioModuleMusicSystem.Initialize();
            AudioModuleWeatherSounds.Initialize(JHSoundManager);

            // Removing before adding keeps a single subscription and a single time-client
            // registration when LaunchAudio runs more than once.
            TimeManager.GetState().EventTimeChanged -= OnTimeChanged;
            TimeManager.GetState().EventTimeChanged += OnTimeChanged;
            TimeManager.UnregisterClient(this);
            TimeManager.RegisterClient(this, 2);

            // Debug collection starts off with empty buffers on each launch.
            GatherAdditionalDebugData = false;
            BuildingAmbientsInRange.Clear();
            BuildingAmbientsInRangeAsSingleString = string.Empty;
            CurrentlyPlayedUISounds.Clear();
            CurrentlyPlayedUISoundsAsSingleString = string.Empty;

            //When loading a game, apply ambient volume and speed for the current time scale
            if (GameManager.IsGameLoadingFromSave())
            {
                // On a load from save, the pause-dependent building volume and the ambient pitch
                // for the current time scale are applied at once rather than waiting for
                // OnTimeChanged.
                RefreshAmbientBuildingsVolume(TimeManager.GetCurrentTimeScaleIndex());
                RefreshAmbientSpeed();
            }
        }

        /// <summary>
        /// Time-client callback; the tick value is not used. While debugging, it rebuilds the
        /// building-ambient list from scratch on each tick by clearing it and asking listeners to
        /// re-add what is in range, then joins the entries with a newline after each one.
        /// </summary>
        public void OnTick(int tick)
        {
            if (GatherAdditionalDebugData)
            {
                BuildingAmbientsInRange.Clear();
        
                EventProvideAdditionalDebugData?.Invoke();
        
                BuildingAmbientsInRangeAsSingleString = string.Empty;
                foreach (var entry in BuildingAmbientsInRange)
                {
                    BuildingAmbientsInRangeAsSingleString += entry + "\n";
                }
            }
        }

        public void AddBuildingAmbientInRange(string buildingAmbient)
        {
            BuildingAmbientsInRange.Add(buildingAmbient);
        }

        /// <summary>
        /// Records a UI sound for the overlay, but only while debug data is gathered. The entry is
        /// removed after the longer of the cue's first clip length and one second, so a 0.3 s click
        /// stays listed for 1 s and a 4 s clip for 4 s. The cue must have at least one clip.
        /// </summary>
        public void AddCurrentlyPlayedUISound(string playingReason, JHSoundCue soundCue)
        {
            if (!GatherAdditionalDebugData)
            {
                return;
            }

            if (soundCue == null)
            {
                Debug.LogWarning(
                    $"Tried to gather debug data about null sound cue.");
                return;
            }

            string newEntry = $"{playingReason} - {soundCue.name}\n";
            CurrentlyPlayedUISounds.Add(newEntry);
            CurrentlyPlayedUISoundsAsSingleString += newEntry;
            float soundDuration = Mathf.Max(soundCue.Clips[0].length, 1f);
            CoroutineManager.DelayedCall(soundDuration, () => 
                RemoveEntryFromCurrentlyPlayedUISounds(newEntry), true);
        }

        /// <summary>
        /// List.Remove drops the first equal string, so two identical entries, each removed by its
        /// own timer, still leave the list correct. The display string is then rebuilt from what
        /// remains.
        /// </summary>
        private void RemoveEntryFromCurrentlyPlayedUISounds(string entryToRemove)
        {
            CurrentlyPlayedUISounds.Remove(entryToRemove);
            CurrentlyPlayedUISoundsAsSingleString = string.Empty;
            foreach (var entry in CurrentlyPlayedUISounds)
            {
                CurrentlyPlayedUISoundsAsSingleString += entry;
            }
        }

        /// <summary>
        /// Before a loading screen, returns the mixer to its default snapshot and stops the
        /// day-phase and weather ambients.
        /// </summary>
        public void PrepareForLoadingScreen()
        {
            AudioSnapshotsController.ResetSnapshotToDefault();
            AudioModulePhaseAmbients.ForceStop();
            AudioModuleWeatherSounds.ForceStop();
        }

        /// <summary>
        /// Waits half a second, then fades the music out over 3.5 seconds.
        /// </summary>
        public void PrepareForUserInput()
        {
            CoroutineManager.DelayedCall(0.5f,
                () => { 
                    AudioModuleMusicSystem.FadeOutMusic(3.5f);
                }, true
                );
        }
        
        #region Sound volumes

        /// <summary>
        /// Returns a new list copied from the serialized groups.
        /// </summary>
        public List<PCAudioMixerGroupData> AllMixerGroups()
        {
            return MixerGroups.ToList();
        }

        /// <summary>
        /// Takes the first group whose Category matches, so later duplicates are never used. When
        /// none matches, it logs a warning, leaves mixerGroup null and returns false.
        /// </summary>
        public bool GetMixerGroupForCategory(JHSoundCue.SoundCategory category,
            out PCAudioMixerGroupData mixerGroup)
        {
            mixerGroup = MixerGroups.FirstOrDefault(group => group.Category == category);
            if (mixerGroup == null)
            {
                Debug.LogWarning(
                    $"There is not mixer group for {category.ToString()}");
            }

            return mixerGroup != null;
        }

        /// <summary>
        /// Reports the category's volume on a 0–1 scale. While unmuted, it converts the live mixer
        /// value from dB. While muted, the mixer holds the muted level, so it reports the volume
        /// stored in user prefs, or the group's DefaultValue if none is stored; this is what lets
        /// ToggleMute restore the level from before the mute.
        /// </summary>
        public bool GetVolumeForCategoryInNormalisedValue(JHSoundCue.SoundCategory category, out float volume)
        {
            volume = 0f;
            PCAudioMixerGroupData mixerGroup;
            if (!GetMixerGroupForCategory(category, out mixerGroup))
            {
                return false;
            }
            if (!Mixer.GetFloat(mixerGroup.ExposedParameterVolumeKey, out volume))
            {
                return false;
            }
            var userPrefsKeys = ConvertToUserPrefsKeys(category);
            if (GetMuteState(category))
            {
                volume = VMUserPrefsManager.HasKey(userPrefsKeys.Volume) ? VMUserPrefsManager.GetValue(userPrefsKeys.Volume): mixerGroup.DefaultValue;
            }
            else
            {
                volume = mixerGroup.ConvertDBToNormalizedValue(volume);
            }

            return true;
        }

        /// <summary>
        /// Writes a dB value to the group's exposed mixer parameter after clamping it to the range
        /// from the muted level of -80 dB up to MaxVolumeValue. With a maximum of 0, for example, a
        /// request of 6 becomes 0 and -100 becomes -80. Values between -80 and MinVolumeValue are
        /// kept as given.
        /// </summary>
        public bool SetVolumeForCategoryInDB(float newValue, JHSoundCue.SoundCategory category)
        {
            PCAudioMixerGroupData mixerGroup;
            if (!GetMixerGroupForCategory(category, out mixerGroup))
            {
                return false;
            }

            if (mixerGroup.ExposedParameterVolumeKey == null)
            {
                Debug.LogWarning("ExposedParameterVolumeKey for mixer group can't be null. Check values at AudioMixerGroup's SO in the project");
                return false;
            }
            newValue = Math.Min(mixerGroup.MaxVolumeValue, Math.Max(PCAudioMixerGroupData.DBVolumeForMutedSounds, newValue));
            Mixer.SetFloat(mixerGroup.ExposedParameterVolumeKey, newValue);

            // ConvertNormalizedValueToDBValue(0f) returns the -80 dB muted level, so any written
            // value above -80 clears the mute flag, while writing exactly -80 leaves the flag as
            // it was.
            if (newValue > mixerGroup.ConvertNormalizedValueToDBValue(0f)
                )
            {
                //Unmute when new volume is higher than 0
                MuteValues[category] = false;
            }

            return true;
        }

        /// <summary>
        /// Converts the 0–1 level to dB through the group and delegates. A level under 0.001
        /// becomes -80 dB and so does not clear the mute flag.
        /// </summary>
        public bool SetVolumeForCategoryInNormalisedValue(float volumeNormalisedLvl, JHSoundCue.SoundCategory category)
        {
            PCAudioMixerGroupData mixerGroup;
            if (!GetMixerGroupForCategory(category, out mixerGroup))
            {
                return false;
            }

            float newValueInDB = mixerGroup.ConvertNormalizedValueToDBValue(volumeNormalisedLvl);
            return SetVolumeForCategoryInDB(newValueInDB, category);
        }

        public bool GetMuteState(JHSoundCue.SoundCategory category)
        {
            return MuteValues.TryGetValue(category, out var muted) && muted;
        }
        
        /// <summary>
        /// Flips the category's mute flag. When muting, it first saves the current volume to user
        /// prefs while the flag is still false, then writes 0. When unmuting, it reads the volume
        /// before clearing the flag, so the read returns the stored level from before the mute
        /// rather than the muted mixer value; if that read fails, 0 is written instead.
        /// </summary>
        public void ToggleMute(JHSoundCue.SoundCategory category)
        {
            bool newMuteState = !GetMuteState(category);
            float newValue;
            if (newMuteState == true || !GetVolumeForCategoryInNormalisedValue(category, out newValue))
            {
                newValue = 0f;
            }

            if (newMuteState)
            {
                SaveGroupVolumeToUserPrefs(category);
            }
            
            // Setting the flag before writing the volume matters when muting: writing 0 yields -80
            // dB, which leaves the flag untouched, so the mute stays recorded.
            MuteValues[category] = newMuteState;
            SetVolumeForCategoryInNormalisedValue(newValue, category);
        }

        /// <summary>
        /// Persists the 0–1 volume and the mute flag, but only for categories that have user-prefs
        /// keys. It returns false for a category outside the four mapped in ConvertToUserPrefsKeys,
        /// a category with no group, or a volume that cannot be read.
        /// </summary>
        public bool SaveGroupVolumeToUserPrefs(JHSoundCue.SoundCategory category)
        {
            PCAudioMixerGroupData mixerGroup;
            if (!GetMixerGroupForCategory(category, out mixerGroup))
            {
                return false;
            }
            var userPrefsKeys = ConvertToUserPrefsKeys(mixerGroup.Category);
            if (userPrefsKeys.Volume == null || userPrefsKeys.IsMuted == null)
            {
                return false;
            }

            float volumeLevel;
            if (!GetVolumeForCategoryInNormalisedValue(mixerGroup.Category, out volumeLevel))
            {
                return false;
            }
            
            VMUserPrefsManager.SetValue(userPrefsKeys.Volume, volumeLevel);
            VMUserPrefsManager.SetValue(userPrefsKeys.IsMuted, GetMuteState(mixerGroup.Category));
            
            return true;
        }

        /// <summary>
        /// Applies saved settings to each configured mixer group. Groups whose category has no
        /// user-prefs keys are left untouched.
        /// </summary>
        public void LoadAllGroupsVolumesFromUserPrefs()
        {
            foreach (var group in AllMixerGroups())
            {
                LoadCategoryVolume(group);
            }
        }

        private void LoadCategoryVolume(JHSoundCue.SoundCategory category)
        {
            PCAudioMixerGroupData mixerGroup;
            if (GetMixerGroupForCategory(category, out mixerGroup))
            {
                LoadCategoryVolume(mixerGroup);
            }
        }
        
        /// <summary>
        /// With a saved volume, it restores the saved mute flag first (false if none is stored).
        /// The mixer then receives 0 when muted, which becomes -80 dB, or the saved 0–1 level
        /// otherwise.
        /// </summary>
        private void LoadCategoryVolume(PCAudioMixerGroupData group)
        {
            var userPrefsKeys = ConvertToUserPrefsKeys(group.Category);
            if (userPrefsKeys.Volume != null && userPrefsKeys.IsMuted != null)
            {
                if (VMUserPrefsManager.HasKey(userPrefsKeys.Volume))
                {
                    MuteValues[group.Category] = VMUserPrefsManager.HasKey(userPrefsKeys.IsMuted) &&
                                                 VMUserPrefsManager.GetValue(userPrefsKeys.IsMuted);
                    float newMixValue = GetMuteState(
                        group.Category)
                        ? 0f
                        : VMUserPrefsManager.GetValue(userPrefsKeys.Volume);

                    SetVolumeForCategoryInNormalisedValue(newMixValue, group.Category);
                }
                else
                {
                    //Set up default by assigning max possible value without muting. Setting by normalised value are might not assign max when exposed values are not 0 based scale.
                    MuteValues[group.Category] = false;
                    SetVolumeForCategoryInDB(group.MaxVolumeValue, group.Category);
                }
            }
        }

        /// <summary>
        /// Maps a category to its pair of user-prefs keys. Any category other than Master, Music,
        /// SFX and AmbientAudio gets a pair of nulls, which callers treat as not persisted.
        /// </summary>
        private static (UserPrefsKeys<float> Volume, UserPrefsKeys<bool> IsMuted) ConvertToUserPrefsKeys(JHSoundCue.SoundCategory category)
        {
            switch (category)
            {
                case JHSoundCue.SoundCategory.Master:
                    return (PCUserPrefsKeys.AudioGroupMasterKey, PCUserPrefsKeys.AudioGroupMasterMuteKey);
                case JHSoundCue.SoundCategory.Music:
                    return (PCUserPrefsKeys.AudioGrouplMusicKey, PCUserPrefsKeys.AudioGroupMusicMuteKey);
                case JHSoundCue.SoundCategory.SFX:
                    return (PCUserPrefsKeys.AudioGroupSFXKey, PCUserPrefsKeys.AudioGroupSFXMuteKey);
                case JHSoundCue.SoundCategory.AmbientAudio:
                    return (PCUserPrefsKeys.AudioGroupAmbientKey, PCUserPrefsKeys.AudioGroupAmbientMuteKey);
                default:
                    return(null, null);
            }

        }
        
        #endregion
        
        #region Pitch and speed volumes

        /// <summary>
        /// Writes pitch and pitch bend to the group's two exposed mixer parameters. If either key
        /// is null, nothing is written and it returns false.
        /// </summary>
        private bool SetPitchForCategory(JHSoundCue.SoundCategory category, float pitchValue, float pitchBendValue)
        {
            PCAudioMixerGroupData mixerGroup;
            if (!GetMixerGroupForCategory(category, out mixerGroup))
            {
                return false;
            }

            if (mixerGroup.ExposedParameterPitchKey == null ||
                mixerGroup.ExposedParameterPitchBendKey == null)
            {
                Debug.LogWarning(
                    "At least one of the pitch ExposedParameterKey is null. Check values at AudioMixerGroup's SO in the project");
                return false;
            }
            Mixer.SetFloat(mixerGroup.ExposedParameterPitchKey, pitchValue);
            Mixer.SetFloat(mixerGroup.ExposedParameterPitchBendKey, pitchBendValue);
            return true;
        }

        /// <summary>
        /// Looks up pitch and pitch bend by the current Time.timeScale truncated to an int, so a
        /// scale of 2.5 reads the entry for 2 and 0.5 reads the entry for 0. A missing entry leaves
        /// its value at 1. Pitch is clamped to 0–10, while pitch bend is used as stored.
        /// </summary>
        private void RefreshAmbientSpeed()
        {
            float pitch = 1f;
            float pitchBend = 1f;
            if (AudioDefaults.TimeScaleToPitch.TryGetValue((int)Time.timeScale, out float newPitch))
            {
                pitch = Mathf.Clamp(newPitch, 0f, 10f);                
            }
            if (AudioDefaults.TimeScaleToPitchBend.TryGetValue((int) Time.timeScale, out float newPitchBend))
            {
                pitchBend = newPitchBend;
            }

            SetPitchForCategory(JHSoundCue.SoundCategory.AmbientAudio, pitch, pitchBend);
        }

        /// <summary>
        /// Writes 0 to the Environment category while the pause index is current and 1 otherwise.
        /// Environment has no user-prefs keys in ConvertToUserPrefsKeys, so this level is not
        /// persisted.
        /// </summary>
        private void RefreshAmbientBuildingsVolume(int currentTimeScaleIndex)
        {
            SetVolumeForCategoryInNormalisedValue(currentTimeScaleIndex == TimeManager.GetPauseTimeScale ? 0 : 1,
                JHSoundCue.SoundCategory.Environment);
        }

        /// <summary>
        /// Runs on time-scale changes. The building ambient volume changes only when entering or
        /// leaving the pause index, and the ambient pitch is refreshed unless both the old and new
        /// indices are negative.
        /// </summary>
        private void OnTimeChanged(int timeScaleIndex, int oldTimeScaleIndex)
        {
            if (timeScaleIndex != oldTimeScaleIndex)
            {
                if (timeScaleIndex == TimeManager.GetPauseTimeScale ||
                    oldTimeScaleIndex == TimeManager.GetPauseTimeScale)
                {
                    RefreshAmbientBuildingsVolume(timeScaleIndex);
                }

                if (timeScaleIndex < 0 && oldTimeScaleIndex < 0)
                {
                    return;
                }
                RefreshAmbientSpeed();
            }
        }
        #endregion

        /// <summary>
        /// Cached lookup of the listener under the RTS camera. Unity's null check fetches it again
        /// once the cached one is destroyed.
        /// </summary>
        public AudioListener GetActiveAudioListener()
        {
            if (ActiveAudioListener == null)
            {
                ActiveAudioListener = RTS_Camera.Instance.GetComponentInChildren<AudioListener>();
            }

            return ActiveAudioListener;
        }

        /// <summary>
        /// Sets each persisted category back to DefaultValue in dB, which equals MaxVolumeValue.
        /// When that lies above -80 dB, SetVolumeForCategoryInDB also clears the mute flag. User
        /// prefs are not written here.
        /// </summary>
        public void RestoreDefaultVolumes()
        {
            foreach (var group in AllMixerGroups())
            {
                var userPrefsKeys = ConvertToUserPrefsKeys(group.Category);
                if (userPrefsKeys.Volume != null && userPrefsKeys.IsMuted != null)
                {
                    SetVolumeForCategoryInDB(group.DefaultValue, group.Category);
                }
            }
        }
        
        /// <summary>
        /// Unbinds the one-shot and phase-ambient modules, destroys the debug overlay object if one
        /// was created, and removes this client from the time manager if it still exists.
        /// </summary>
        public void Dispose()
        {
            AudioModuleOneShotSounds.ClearBindings();
            AudioModulePhaseAmbients.ClearBindings();
            if (DebugInfoDisplayHost != null)
            {
                Destroy(DebugInfoDisplayHost.gameObject);
            }
            
            if (TimeManager)
            {
                TimeManager.UnregisterClient(this);
            }
        }

        #region Debug Info
        
        /// <summary>
        /// The first call creates the overlay object and turns gathering on. Later calls flip the
        /// overlay's active state and the gathering flag together, so the two stay in step.
        /// </summary>
        public void ToggleDebugInfo()
        {
            if (DebugInfoDisplayHost == null)
            {
                GameObject audioManagerDebugInfoDisplayHost = new GameObject("AudioManagerDebugInfoDisplayHost");
                DebugInfoDisplayHost = audioManagerDebugInfoDisplayHost.AddComponent<PCAudioManagerDebugInfoDisplayHost>();
                DebugInfoDisplayHost.SetDebugInfoMethod(GetDebugInfo);
                GatherAdditionalDebugData = true;
            }
            else
            {
                DebugInfoDisplayHost.gameObject.SetActive(!DebugInfoDisplayHost.gameObject.activeSelf);
                GatherAdditionalDebugData = !GatherAdditionalDebugData;
            }
        }

        /// <summary>
        /// Builds the overlay text from the music, phase-ambient and weather modules plus the two
        /// debug strings. The current song and the weather emitter show "null" when they are
        /// absent.
        /// </summary>
        private string GetDebugInfo()
        {
            string debugInfo =
                $"=== Music ===\nCurrent song: {(AudioModuleMusicSystem.CurrentSong ? AudioModuleMusicSystem.CurrentSong.name : "null")}\n" +
                $"Current music mood: {AudioModuleMusicSystem.CurrentMusicMood}\n" +
                $"Tech tree advancement level: {AudioModuleMusicSystem.GetCurrentTechTreeAdvancementLevel()}\n" +
                $"{"AverageUnrest"}: {AudioModuleMusicSystem.AverageUnrest}\n" +
                $"Current story chapter: {AudioModuleMusicSystem.GetCurrentStoryChapterId()}\n" +
                $"=== Day phase ambients ===\nCurrent phase ambient: {AudioModulePhaseAmbients.CurrentAmbientEmitter.Cue.name}\n" +
                $"=== Weather ===\nRain ambient: {(AudioModuleWeatherSounds.CurrentAmbientEmitter != null ? AudioModuleWeatherSounds.CurrentAmbientEmitter.Cue.name : "null")}\n" +
                $"=== UI sounds ===\n{CurrentlyPlayedUISoundsAsSingleString}" +
                $"=== Building ambients in camera's range ===\n{BuildingAmbientsInRangeAsSingleString}";
            return debugInfo;
        }

        #endregion
    }

    /// <summary>
    /// MonoBehaviour created at runtime by ToggleDebugInfo; it draws the text returned by its
    /// delegate with Unity's immediate-mode GUI.
    /// </summary>
    public class PCAudioManagerDebugInfoDisplayHost : MonoBehaviour
    {
        private Func<string> GetDebugInfoToDisplay;
        /// <summary>
        /// Label area placed 10 px from the left and 160 px from the top, 2000 by 2000 px in size.
        /// </summary>
        private Rect DisplayLabelRect = new Rect(10f, 160f, 2000f, 2000f);

        public void SetDebugInfoMethod(Func<string> debugInfoMethod)
        {
            GetDebugInfoToDisplay = debugInfoMethod;
        }

        /// <summary>
        /// Unity calls this for each GUI event, so the delegate, and with it GetDebugInfo, runs
        /// several times per frame while the object is active. With no delegate set, the label is
        /// drawn with null text.
        /// </summary>
        private void OnGUI()
        {
            string debugInfo = GetDebugInfoToDisplay?.Invoke();
            GUI.Label(DisplayLabelRect, debugInfo);
        }
    }

}
