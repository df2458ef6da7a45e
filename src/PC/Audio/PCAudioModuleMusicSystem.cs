/*
 * Runs the game's background music through one sound emitter. It picks ambient cues from the music
 * library by tech level and by a mood derived from tribe unrest, and switches to one-shot tracks
 * when game events or story chapters start. Cues are crossfaded with LeanTween volume tweens.
 * Initialize subscribes to game state and core events and may first fade out music left from a
 * load; FinalizeInitialization then resets state, prepares the library and starts playback. Once
 * registered, PCUpdate polls the emitter and moves to the next ambient cue near the end of each
 * clip, pausing its checks while any fade-in or fade-out tween ID is non-negative.
 */
using DG.Tweening;
using Junkhive.Audio;
using Newtonsoft.Json;
using PC.Citizens;
using PC.GameEvents;
using PC.StoryChapters;
using PC.TechTree;
using Sirenix.OdinInspector;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Serialization;
using IXRANEX;
using Zenject;

namespace PC.Audio
{
    [CreateAssetMenu(fileName = "AudioModuleMusicSystem", menuName = "PC/Audio/AudioModuleMusicSystem")]
    public class PCAudioModuleMusicSystem : SerializedScriptableObject, IUpdatable
    {
        /// <summary>
        /// The one emitter all music plays through. PlayMusicCue allocates it when needed and Reset
        /// releases it.
        /// </summary>
        private JHSoundManager.AudioEmitter CurrentMusicEmitter;

        [Inject] private IGameManager GameManager;
        [Inject] private JHSoundManager JHSoundManager;
        [Inject] private PCAudioManager AudioManager;
        [Inject] private PCUpdateController UpdateController;
        [Inject] private PCGameEventsManager EventsManager;
        [Inject] private PCCitizenManager CitizenManager;
        [Inject] private PCStoryChaptersManager StoryManager;
        [Inject] private PCTechTreeManager TechTreeManager;

        [Inject(Id = "CoreEventQuestSucceeded")]
        private VMEventVoid CoreEventQuestSucceeded;
        [Inject(Id = "CoreEventQuestFailed")]
        private VMEventVoid CoreEventQuestFailed;
        [Inject(Id = "CoreEventSmallNewGameEventOrQuestStarted")]
        private VMEventVoid CoreEventSmallNewGameEventOrQuestStarted;
        [Inject(Id = "CoreEventNewGameEventOrQuestStarted")]
        private VMEventVoid CoreEventNewGameEventOrQuestStarted;
        [Inject(Id = "CoreEventStoryComplete")]
        [JsonIgnore]
        private VMEventVoid CoreEventStoryComplete;

        [Inject]
        public PC.GameEvents.PCGameEventsFlagsController FlagsController;
        [Inject] private PCDefaults Defaults;

        [SerializeField]
        private PCAudioModuleMusicLibrary MusicLibrary;

        #region Transition variables
        /// <summary>
        /// Transition end, time.wait then transition start factor
        /// </summary>
        public int TransitionFadeOut = 3;
        /// <summary>
        /// Transition start, time.wait factor
        /// </summary>
        public int TransitionFadeIn = 3;
        /// <summary>
        /// Wait time between fade out and in, in seconds 
        /// </summary>
        public int TransitionSilenceTime = 3;

        public float VolumeDownFactor = 0.25f;
        [FormerlySerializedAs("VolumeDownFadeIn")]
        public float VolumeDownFadeInTime = 5f;
        #endregion

        /// <summary>
        /// Each holds a LeanTween id while its tween runs and -1 otherwise. CancelAllFades and the
        /// completion callbacks reset them.
        /// </summary>
        private int FadeOut_ID = -1;
        private int FadeIn_ID = -1;
        private int LoweredVolumeFadeIn_ID = -1;
        /// <summary>
        /// True during the load fade-out in Initialize. PlayNextAmbientSong and PlayOneShotMusic do
        /// nothing while it is set.
        /// </summary>
        private bool IsLoadFadeActive = false;

        public EMusicMood CurrentMusicMood { get; private set; }
        public JHSoundCue CurrentSong { get; private set; }
        public double AverageUnrest { get; private set; }

        #region OneShotSongs
        bool IsPlayingOneShotSong = false;
        #endregion

        /// <summary>
        /// True when there is no emitter or its audio source is gone. PCUpdate and PlayMusicCue
        /// check it before touching the source.
        /// </summary>
        private bool EmitterIsEmpty => CurrentMusicEmitter == null || CurrentMusicEmitter.Source == null;
        private bool IsMusicDuringTransition => FadeIn_ID >= 0 || (FadeOut_ID >= 0);

        private void ChangeSongSpeed(int speed)
        {
            // Pitch is never below 1, so a speed of 0 or less plays at normal pitch.
            CurrentMusicEmitter.Source.pitch = Mathf.Max(1,speed);
        }

        private void SkipSong()
        {
            // Once the source stops, PCUpdate sees it is not playing and starts the next ambient
            // cue, as long as a song is set and no fade is running.
            CurrentMusicEmitter.Source.Stop();
        }

        public int GetCurrentTechTreeAdvancementLevel()
        {
            var state = TechTreeManager.GetState();
            // Converts the state's level to the one-based number used as the key in the library's
            // level tables and in the "_l" one-shot name suffix, so state level 0 becomes 1.
            return state.CurrentAdvancementLvl + 1;
        }

        public string GetCurrentStoryChapterId()
        {
            var chapter = StoryManager.GetState().CurrentChapter;
            // Returns the literal text "null" when no chapter is active.
            return chapter != null ? chapter.ID : "null";
        }

        public void Initialize()
        {
            CurrentSong = null;

            RebindEvents();

            // Music still playing from before a load fades out over one second before any new cue
            // is chosen.
            if (GameManager.IsGameLoadingFromSave() && CurrentMusicEmitter != null && CurrentMusicEmitter.IsPlaying)
            {
                IsLoadFadeActive = true;
                FadeOutMusic(1, FinalizeInitialization);
            }
            else
            {
                FinalizeInitialization();
            }

            // Removing the handler before adding it keeps a single subscription when Initialize
            // runs more than once.
            StoryManager.GetState().EventNonSerializedStoryChapterChanged -= OnStoryChapterActivated;
            StoryManager.GetState().EventNonSerializedStoryChapterChanged += OnStoryChapterActivated;
        }

        private void FinalizeInitialization()
        {
            IsLoadFadeActive = false;
            // Reset releases the emitter and unregisters from updates before playback starts
            // again; RegisterUpdatable at the end registers it back.
            Reset();
            MusicLibrary.Initialize(this);
            CurrentMusicMood = GetCurrentSoundMood();

            // A one-shot that was playing when the game was saved resumes by its stored id instead
            // of ambient music starting.
            if (GameManager.IsGameLoadingFromSave() && !EventsManager.GetState().CurrentlyPlayingOneShotId.IsNullOrEmpty())
            {
                PlayOneShotMusic(EventsManager.GetState().CurrentlyPlayingOneShotId);
            }
            else
            {
                PlayNextAmbientSong();
            }

            RegisterUpdatable();
        }

        /// <summary>
        /// Each handler is removed before being added, so repeated calls leave one subscription per
        /// event.
        /// </summary>
        private void RebindEvents()
        {
            EventsManager.GetState().EventGameEventActivated -= OnGameEventActivated;
            EventsManager.GetState().EventGameEventActivated += OnGameEventActivated;

            CitizenManager.GetState().EventTribeUnrestChanged -= CheckMusicMood;
            CitizenManager.GetState().EventTribeUnrestChanged += CheckMusicMood;

            FlagsController.EventFlagChanged -= OnFlagChanged;
            FlagsController.EventFlagChanged += OnFlagChanged;

            TechTreeManager.GetState().EventTechTreeAdvancementLvlChanged -= OnTechTreeAdvancementLvlChanged;
            TechTreeManager.GetState().EventTechTreeAdvancementLvlChanged += OnTechTreeAdvancementLvlChanged;

            CoreEventQuestSucceeded.Event -= OnEventAppeared;
            CoreEventQuestSucceeded.Event += OnEventAppeared;

            CoreEventQuestFailed.Event -= OnEventAppeared;
            CoreEventQuestFailed.Event += OnEventAppeared;

            CoreEventSmallNewGameEventOrQuestStarted.Event -= OnEventAppeared;
            CoreEventSmallNewGameEventOrQuestStarted.Event += OnEventAppeared;

            CoreEventNewGameEventOrQuestStarted.Event -= OnEventAppeared;
            CoreEventNewGameEventOrQuestStarted.Event += OnEventAppeared;

            CoreEventStoryComplete.Event -= OnStoryComplete;
            CoreEventStoryComplete.Event += OnStoryComplete;
        }

        public void PCUpdate()
        {
            if (CurrentSong == null || IsMusicDuringTransition || EmitterIsEmpty)
            {
                return;
            }

            // The next cue starts TransitionFadeOut seconds before the clip ends. For a 180 s clip
            // with the default 3 s, switching begins at 177 s, so the fade-out finishes near the
            // clip's end.
            if (!CurrentMusicEmitter.Source.isPlaying || (CurrentMusicEmitter.Source.clip.length - TransitionFadeOut <= CurrentMusicEmitter.Source.time))
            {
                PlayNextAmbientSong();
            }
        }

        /// <summary>
        /// Set after a mood or tech-level change has cut the playing ambient cue. It blocks further
        /// cuts of that kind until PlayMusicCue clears it for the next cue.
        /// </summary>
        private bool AmbientWasInterrupted = false;

        private void PlayNextAmbientSong()
        {
            // With no active story chapter, or while the load fade runs, nothing is chosen.
            if (IsLoadFadeActive || StoryManager.GetState().CurrentChapter == null)
            {
                return;
            }

            if (IsPlayingOneShotSong)
            {
                IsPlayingOneShotSong = false;
                // Clearing the stored id keeps a later load from resuming a one-shot that has
                // ended.
                EventsManager.GetState().CurrentlyPlayingOneShotId = "";
            }

            CurrentSong = MusicLibrary.GetAmbientMusicCue();

            // With no cue, CurrentSong stays null, and PCUpdate stops advancing until another call
            // sets a song.
            if (CurrentSong == null)
            {
                return;
            }
            PlayMusicCue(CurrentSong);
        }

        private void PlayCurrentAmbientSong()
        {
            PlayMusicCue(CurrentSong);
        }

        private void PlayOneShotMusic(string id, bool playImmediately = false)
        {
            if (IsLoadFadeActive)
            {
                return;
            }

            // An empty id starts ambient music only when no song is set; any current cue keeps
            // playing.
            if (id.IsNullOrEmpty())
            {
                if (CurrentSong == null)
                {
                    PlayNextAmbientSong();
                }

                return;
            }

            // Do not interrupt the already playing song 
            if (MusicLibrary.IsGivenSoundCueASong(CurrentSong))
            {
                return;
            }

            // An unknown id falls back to the next ambient cue.
            CurrentSong = MusicLibrary.GetOneShotMusicCue(id);
            if (CurrentSong == null)
            {
                PlayNextAmbientSong();
                return;
            }

            IsPlayingOneShotSong = true;

            // Stored in the events state so that FinalizeInitialization can resume it after a
            // load.
            EventsManager.GetState().CurrentlyPlayingOneShotId = id;

            // A chapter start passes playImmediately, which cuts the old cue at once and starts
            // the new one with no silence or fade-in. Otherwise the old cue fades out over one
            // second.
            PlayMusicCue(CurrentSong, playImmediately ? 0 : 1, playImmediately);
        }


        private void PlayMusicCue(JHSoundCue newMusicCue, float overrideFadeOutDuration = -1f, bool playImmediately = false)
        {
            // Cleared on every call, so any new cue allows mood and tech-level switching again.
            AmbientWasInterrupted = false;

            if (newMusicCue == null)
            {
                return;
            }

            // Forcefully disable looping. It hangs forever and the next is never played after it.
            if (newMusicCue.Loop)
                newMusicCue.Loop = false;

            // A fresh emitter is taken from the sound manager when there is none or its source is
            // gone.
            if (EmitterIsEmpty)
            {
                ReleaseEmitter();
                CurrentMusicEmitter = JHSoundManager.AllocateEmitter();
                CurrentMusicEmitter.IsPoolable = false;
            }

            // An emitter without a source, or a repeat of the cue already on it, starts at once
            // without a crossfade.
            if (EmitterIsEmpty || CurrentMusicEmitter.Cue == newMusicCue)
            {
                CancelAllFades();
                JHSoundManager.Play(CurrentMusicEmitter, newMusicCue);
                return;
            }

            // With the defaults, the old cue fades out over 3 s, then 3 s of silence pass before
            // the new cue fades in over 3 s.
            FadeOutMusic(overrideFadeOutDuration >= 0 ? overrideFadeOutDuration : TransitionFadeOut, () =>
            {
                FadeInMusic(newMusicCue, playImmediately ? 0 : TransitionFadeIn, playImmediately ? 0 : TransitionSilenceTime);
            });
        }

        #region Music mood handling
        private void OnGameEventActivated(PCGameEventInstance eventInstance)
        {
            PlayOneShotMusic(eventInstance.HubAsset.Data.MusicTrackOneShot);
        }

        private void OnStoryChapterActivated(PCStoryChapterInstance chapter)
        {
            PlayOneShotMusic(chapter.StoryChapter.Asset.Data.MusicTrackOneShot, true );
        }

        private void OnTechTreeAdvancementLvlChanged(int lvl)
        {
            // A level change does not cut a one-shot, nor an ambient cue that has already been cut
            // once.
            if (IsPlayingOneShotSong || AmbientWasInterrupted)
                return;

            var playingBeforeChange = CurrentMusicEmitter != null && CurrentMusicEmitter.IsPlaying;

            PlayNextAmbientSong();
            // An interruption is only recorded when something was audible before the switch.
            AmbientWasInterrupted = playingBeforeChange;
        }

        private void CheckMusicMood(PCCitizenTribe tribe, int _)
        {
            UpdateSoundMoodAmbient();
        }

        private void OnFlagChanged(object target, string flag)
        {
            // Only flags raised with a null target re-evaluate the mood.
            if (target != null)
            {
                return;
            }

            UpdateSoundMoodAmbient();
        }

        private void UpdateSoundMoodAmbient()
        {
            var oldMood = CurrentMusicMood;
            CurrentMusicMood = GetCurrentSoundMood();

            // Change ambient track mood only if no oneshot is playing now,
            if (oldMood != CurrentMusicMood && !IsPlayingOneShotSong && !AmbientWasInterrupted)
            {
                var playingBeforeChange = CurrentMusicEmitter != null && CurrentMusicEmitter.IsPlaying;

                PlayNextAmbientSong();
                AmbientWasInterrupted = playingBeforeChange;
            }
        }

        private EMusicMood GetCurrentSoundMood()
        {
            // Hope is returned when there are no active tribes; in that case AverageUnrest keeps
            // its previous value.
            var currentMood = EMusicMood.Hope;

            if (CitizenManager.GetActiveTribes().IsNullOrEmpty())
            {
                return currentMood;
            }

            // An active crisis raises the average by CrisisMoodBonus, so an average of 35 with a
            // bonus of 10 counts as 45.
            AverageUnrest = CitizenManager.GetActiveTribes().Average(t => t.TribeUnrest.UnrestValue);

            if (EventsManager.GetState().AnyCrisisActive())
            {
                AverageUnrest += Defaults.Data.CrisisMoodBonus;
            }

            // Thresholds are read in list order, and the last one not above the unrest wins. The
            // scan stops at the first higher threshold, so the list must be in ascending order.
            // With thresholds 0, 40 and 70 and unrest 45, the mood named by the 40 entry is
            // chosen.
            foreach (PCDataDefaultsTuple.MusicMoodsThresholdTuple pair in Defaults.Data.MusicMoodsThreshold)
            {
                if (pair.Item1 > AverageUnrest)
                {
                    break;
                }

                if (!Enum.TryParse(pair.Item2, out EMusicMood moodID))
                {
                    Debug.LogWarningFormat("Unknown music mood name: {0}!", pair.Item2);
                    // An unknown name stops the scan and keeps the mood of the previous entry.
                    break;
                }

                currentMood = moodID;
            }

            return currentMood;
        }

        private void OnEventAppeared()
        {
            // A new event restarts the volume dip instead of stacking a second volume tween.
            if (LoweredVolumeFadeIn_ID >= 0)
            {
                LeanTween.cancel(LoweredVolumeFadeIn_ID);
                LoweredVolumeFadeIn_ID = -1;
            }

            if (IsMusicDuringTransition || CurrentSong == null)
            {
                return;
            }

            if (CurrentMusicEmitter.Source != null)
            {
                // The music drops to VolumeDownFactor times the cue's volume, for example 0.8 ×
                // 0.25 = 0.2, then rises back over VolumeDownFadeInTime seconds.
                CurrentMusicEmitter.Source.volume = CurrentSong.Volume * VolumeDownFactor;

                LoweredVolumeFadeIn_ID = LeanTween.value(CurrentMusicEmitter.Source.volume, CurrentSong.Volume, VolumeDownFadeInTime)
                    .setOnUpdate((float vol) =>
                    {
                        CurrentMusicEmitter.Source.volume = vol;
                    })
                    .setOnComplete(() =>
                    {
                        LoweredVolumeFadeIn_ID = -1;
                    })
                    .setIgnoreTimeScale(true)
                    .id;

                // The dialogue category is ramped from 0 to full over the same time. Its tween id
                // is not kept, so CancelAllFades does not stop it.
                _ = LeanTween.value(0, 1, VolumeDownFadeInTime)
                    .setOnUpdate((float vol) =>
                    {
                        AudioManager.SetVolumeForCategoryInNormalisedValue(vol, JHSoundCue.SoundCategory.Dialogue);
                    })
                    .setIgnoreTimeScale(true)
                    .id
                    ;
            }
        }

        private void OnStoryComplete()
        {
            // The library plays the story-complete cues ahead of ambient ones on the following
            // picks.
            MusicLibrary.OnStoryComplete();
        }
        #endregion

        #region Update & Reset
        private void RegisterUpdatable()
        {
            // Guards against registering twice when FinalizeInitialization runs again.
            if (UpdateController.ContainsRuntimeUpdatable(this))
            {
                return;
            }

            UpdateController.RegisterRuntimeUpdatable(this);
        }

        private void ReleaseEmitter()
        {
            if (CurrentMusicEmitter != null)
            {
                JHSoundManager.ReleaseEmitter(CurrentMusicEmitter);
                CurrentMusicEmitter = null;
            }
        }

        private void Reset()
        {
            ReleaseEmitter();

            // The Unity object test skips unregistration when the controller is missing or
            // destroyed.
            if (UpdateController)
            {
                UpdateController.UnregisterRuntimeUpdatable(this);
            }

            CancelAllFades();
        }
        #endregion

        public void FadeOutMusic(float time, System.Action onComplete = null)
        {
            // Without an emitter, no tween starts and onComplete is never called.
            if (CurrentMusicEmitter == null)
            {
                return;
            }

            // Cancelling first, including the volume dip, leaves this tween as the only one
            // setting the source volume.
            CancelAllFades();

            // Time scale is ignored, so fades keep their real-time length while the game is paused
            // or sped up.
            FadeOut_ID = LeanTween.value(CurrentMusicEmitter.Source.volume, 0f, time)
                .setOnUpdate((float vol) =>
                {
                    CurrentMusicEmitter.Source.volume = vol;
                })
                .setOnComplete(() =>
                {
                    // The ID is cleared before onComplete, so the transition state ends with the
                    // fade; a callback that starts a fade-in sets it again.
                    FadeOut_ID = -1;
                    onComplete?.Invoke();
                })
                .setIgnoreTimeScale(true)
                .id
                ;
        }

        private void FadeInMusic(JHSoundCue cue, float time, float delayTime, System.Action onComplete = null)
        {
            if (CurrentMusicEmitter == null)
            {
                return;
            }

            if (FadeIn_ID >= 0)
            {
                LeanTween.cancel(FadeIn_ID);
                FadeIn_ID = -1;
            }

            // The cue starts at zero volume when the delay ends, so delayTime is the silence
            // between cues. Volume then rises to the cue's own volume over time seconds.
            FadeIn_ID = LeanTween.value(0, cue.Volume, time)
                .setDelay(delayTime)
                .setOnStart(() =>
                {
                    JHSoundManager.Play(CurrentMusicEmitter, cue, Vector3.zero, 0);
                })
                .setOnUpdate((float vol) =>
                {
                    CurrentMusicEmitter.Source.volume = vol;
                })
                .setOnComplete(() =>
                {
                    FadeIn_ID = -1;
                    onComplete?.Invoke();
                })
                .setIgnoreTimeScale(true)
                .id
                ;
        }

        private void CancelAllFades()
        {
            // Resetting each ID to -1 ends the transition state that PCUpdate and OnEventAppeared
            // check.
            if (FadeIn_ID >= 0)
            {
                LeanTween.cancel(FadeIn_ID);
                FadeIn_ID = -1;
            }

            if (FadeOut_ID >= 0)
            {
                LeanTween.cancel(FadeOut_ID);
                FadeOut_ID = -1;
            }

            if (LoweredVolumeFadeIn_ID >= 0)
            {
                LeanTween.cancel(LoweredVolumeFadeIn_ID);
                LoweredVolumeFadeIn_ID = -1;
            }
        }
    }
}
