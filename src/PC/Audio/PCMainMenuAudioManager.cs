/*
 * Runs main menu audio: background music plus one-shot UI sounds triggered by events. Zenject
 * calls Initialize on injection, which either builds a hidden persistent object holding the music
 * source, the host and five UI emitters, or reactivates the existing UI emitters. Each bound event
 * plays its cue on the first idle UI emitter. When the game starts, the UI emitters are hidden,
 * all bindings are removed and the music fades out.
 */
using System;
using System.Collections.Generic;
using Junkhive.Audio;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using UnityEngine;
using UnityEngine.Audio;
using Zenject;
using Random = UnityEngine.Random;
using System.Linq;
using IXRANEX;

namespace PC.Audio
{
    [JsonIgnoreSerialization]
    [CreateAssetMenu(fileName = "PCMainMenuAudioManager", menuName = "PC/Audio/MainMenuAudioManager")]
    public class PCMainMenuAudioManager : VMSerializableScriptableObject
    {
        private const int MaxUIEmitterCount = 5;
        
        [Inject]
        private PCCoroutineManager CoroutineManager;
        
        [Inject]
        private IGameManager GameManager;

        [SerializeField]
        private Dictionary<VMEventVoid, JHSoundCue> OneShotsBindings;
        
        [SerializeField]
        private AudioMixer AudioMixer;

        [SerializeField]
        private JHSoundCue MusicCue;
        
        private AudioMixerGroup MusicGroup;
        
        private AudioMixerGroup UIGroup;

        private AudioSource MusicAudioSource;

        private AudioSource[] UIAudioSourcesEmitters;

        /// <summary>
        /// Handlers added to each event, kept so ClearBindings can detach exactly those delegates.
        /// </summary>
        private Dictionary<VMEventVoid, Action> BindedActions = new Dictionary<VMEventVoid, Action>();
    
        private PCMainMenuAudioHost AudioHost;

        #region Intialization / Dispose

        [Inject]
        private void Initialize()
        {
            // Objects are rebuilt when the host, its emitter holder or the emitter array is
            // missing, as after Dispose. Otherwise the holder hidden by the fade-out is
            // reactivated.
            if (!AudioHost || !AudioHost.UIEmittersParent || UIAudioSourcesEmitters.IsNullOrEmpty())
            {
                // Takes the first mixer group whose path matches each bus name.
                MusicGroup = AudioMixer.FindMatchingGroups(JHSoundCue.SoundCategory.MusicBus.ToString())[0];
                UIGroup = AudioMixer.FindMatchingGroups(JHSoundCue.SoundCategory.UIBus.ToString())[0];
                
                GameObject go = new GameObject("MainMenuSoundEmitter");
                // HideAndDontSave together with DontDestroyOnLoad keeps the object out of the
                // hierarchy and alive across scene loads.
                go.hideFlags = HideFlags.HideAndDontSave;
                MusicAudioSource = go.AddComponent<AudioSource>();
                MusicAudioSource.outputAudioMixerGroup = MusicGroup;
                AudioHost = go.AddComponent<PCMainMenuAudioHost>();
                AudioHost.Initialize(MusicAudioSource);
                UIAudioSourcesEmitters = new AudioSource[MaxUIEmitterCount];
                for (var i = 0; i < MaxUIEmitterCount; i++)
                {
                    UIAudioSourcesEmitters[i] = CreateUIEmitter();
                }
                DontDestroyOnLoad(go);
            }
            else
            {
                AudioHost.UIEmittersParent.gameObject.SetActive(true);
            }

            RefreshBindings();
            
            PlayMusic();
        }
        
        /// <summary>
        /// Each emitter is a hidden child of the holder, routed to the UI group and silent until
        /// started.
        /// </summary>
        private AudioSource CreateUIEmitter()
        {
            AudioSource source = new GameObject("UIEmitter")
            {
                hideFlags = HideFlags.HideAndDontSave,
                transform = {
                    parent = AudioHost.UIEmittersParent.transform
                },
            }.AddComponent<AudioSource>();
            
            source.playOnAwake = false;
            source.outputAudioMixerGroup = UIGroup;
            return source;
        }
        

        
        private void PlayMusic()
        {
            if (!AudioHost)
                return;

            JHSoundManager.StartSource(MusicAudioSource, MusicCue);
        }

        private void BindSoundPlayingOnEvents()
        {
            foreach (var binding in OneShotsBindings)
            {
                Action Action = (() =>
                {
                    // When all five emitters are busy, the sound is skipped rather than cutting
                    // one off.
                    var firstReadyAudioSource = UIAudioSourcesEmitters.FirstOrDefault(a => !a.isPlaying);
                    if (firstReadyAudioSource && binding.Value != null)
                        JHSoundManager.StartSource(firstReadyAudioSource, binding.Value);
                });
                
                binding.Key.Event += Action;
                // Add would throw on a repeated key. RefreshBindings avoids this by clearing
                // first, and the source dictionary keeps its keys unique.
                BindedActions.Add(binding.Key, Action);
            }
        }
        
        #endregion

        /// <summary>
        /// Clearing first keeps each handler, including the game-start fade, attached only once
        /// across repeated initialization.
        /// </summary>
        private void RefreshBindings()
        {
            ClearBindings();
            BindSoundPlayingOnEvents();
            
            if (GameManager != null)
                GameManager.EventGameStarting += FadeOutMainMenuMusic;
        }
        
        private void ClearBindings()
        {
            foreach (var binding in BindedActions)
            {
                // unsubscribe
                binding.Key.Event -= binding.Value;
            }
            
            BindedActions.Clear();

            if (GameManager != null)
                GameManager.EventGameStarting -= FadeOutMainMenuMusic;
        }
        
        /// <summary>
        /// Also unsubscribes itself from game start through ClearBindings, so the fade runs once
        /// per initialization.
        /// </summary>
        public void FadeOutMainMenuMusic()
        {
            AudioHost.UIEmittersParent.gameObject.SetActive(false);
            ClearBindings();
            AudioHost.FadeOutMusic();
        }
        
        /// <summary>
        /// Dropping the host and emitters makes the next Initialize build fresh objects; the old
        /// game object is not destroyed here.
        /// </summary>
        public void Dispose()
        {
            ClearBindings();
            AudioHost = null;
            UIAudioSourcesEmitters = null;
        }
    }
}
