/*
 * Plays sounds on game events. Each configured event gets a handler that plays its cue and reports
 * it to the audio manager, and time-speed input plays the event mapped to the current time scale.
 * Initialize must be called before the events fire, since the handlers use the managers it stores.
 * It clears earlier bindings first, so handlers are never doubled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Sirenix.OdinInspector;
using Zenject;

using IXRANEX;
using Junkhive.Audio;

using PC.PCInput;

namespace PC.Audio
{
    [CreateAssetMenu(fileName = "AudioModuleOneShotSounds", menuName = "PC/Audio/AudioModuleOneShotSounds")]

    public class PCAudioModuleOneShotSounds : SerializedScriptableObject
    {

        [Inject] IInputManager InputManager;

        [SerializeField]
        private Dictionary<VMEventVoid, JHSoundCue> _Bindings;

        private PCAudioManager AudioManager;
        private JHSoundManager JHSoundManager;




        /// <summary>
        /// Holds the exact delegate added to each event, because removing a handler needs the same
        /// instance.
        /// </summary>
        private Dictionary<VMEventVoid, Action> BindedActions = new Dictionary<VMEventVoid, Action>();

        #region Speeds 
        [SerializeField]
        public Dictionary<int, VMEventVoid> OneShotEventByTimeScale = new Dictionary<int, VMEventVoid>();

        public void InvokeTimeScaleOneShot()
        {
            // The time scale is truncated to int, so 0.5 looks up key 0 and 2.0 looks up key 2.
            // Scales with no entry play nothing.
            if (OneShotEventByTimeScale.TryGetValue((int)Time.timeScale, out VMEventVoid OneShotEvent))
            {
                OneShotEvent.Invoke();
            }
        }
        #endregion

       
        [SerializeField]
        [HeaderAttribute("Non Binding Cues")]
        public JHSoundCue BirdCue;

        public void Initialize(PCAudioManager audioManager, JHSoundManager JHSoundManager)
        {
            AudioManager = audioManager;
            this.JHSoundManager = JHSoundManager;
            RefreshBindings();

        }

        private void BindSoundPlayingOnEvents()
        {
            foreach (KeyValuePair<VMEventVoid, JHSoundCue> binding in _Bindings)
            {
                // Each closure captures its own loop pair, so every event plays its own cue.
                Action playOnUIEvent = () =>
                {
                    JHSoundManager.Play(binding.Value);
                    AudioManager.AddCurrentlyPlayedUISound(binding.Key.name, binding.Value);
                };

                binding.Key.Event += playOnUIEvent;
                // Add throws on a key that is already present, so this must follow ClearBindings.
                BindedActions.Add(binding.Key, playOnUIEvent);
            }

            // The input handlers are attached only when an input manager has been injected.
            if (InputManager != null)
            {
                InputManager.EventTimeSpeed1ButtonDown += InvokeTimeScaleOneShot;
                InputManager.EventTimeSpeed2ButtonDown += InvokeTimeScaleOneShot;
                InputManager.EventTimeSpeed3ButtonDown += InvokeTimeScaleOneShot;
                InputManager.TogglePauseUnpauseTime += InvokeTimeScaleOneShot;
                InputManager.FastForwardTimeButtonDown += InvokeTimeScaleOneShot;
                InputManager.SlowDownTimeButtonDown += InvokeTimeScaleOneShot;
            }


       }

        private void RefreshBindings()
        {
            ClearBindings();


            // BIND SOUNDS
           
            BindSoundPlayingOnEvents();
        }

        public void ClearBindings()
        {
            foreach (KeyValuePair<VMEventVoid, Action> binding in BindedActions)
            {
                // Removing the stored delegate detaches exactly the handler that
                // BindSoundPlayingOnEvents added.
                binding.Key.Event -= binding.Value;
            }

            BindedActions.Clear();


            // INPUT Cues 
            if (InputManager != null)
            {
                InputManager.EventTimeSpeed1ButtonDown -= InvokeTimeScaleOneShot;
                InputManager.EventTimeSpeed2ButtonDown -= InvokeTimeScaleOneShot;
                InputManager.EventTimeSpeed3ButtonDown -= InvokeTimeScaleOneShot;
                InputManager.TogglePauseUnpauseTime -= InvokeTimeScaleOneShot;
                InputManager.FastForwardTimeButtonDown -= InvokeTimeScaleOneShot;
                InputManager.SlowDownTimeButtonDown -= InvokeTimeScaleOneShot;
            }
        }
    }
}
