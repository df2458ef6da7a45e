using System;
using System.Collections.Generic;
using Junkhive.Audio;
using Sirenix.OdinInspector;
using UnityEngine;
using IXRANEX;

namespace PC.Audio
{
    [CreateAssetMenu(fileName = "AudioModuleLoopedSounds", menuName = "PC/Audio/AudioModuleLoopedSounds")]
    public class PCAudioModuleLoopedSounds : SerializedScriptableObject
    {
        [Serializable]
        private class TwoEventsSoundCueBinding
        {
            [SerializeField] private VMEventAbstractBase _StartingEvent;
            [SerializeField] private VMEventAbstractBase _StoppingEvent;
            [SerializeField] private JHSoundCue _SoundCue;

            public VMEventAbstractBase StartingEvent => _StartingEvent;
            public VMEventAbstractBase StoppingEvent => _StoppingEvent;
            public JHSoundCue SoundCue => _SoundCue;
        }

        [SerializeField] private List<TwoEventsSoundCueBinding> _Bindings;
        private JHSoundManager JHSoundManager;
        /// <summary>
        /// Keyed by binding. A new start releases the previous emitter first, so each binding has
        /// at most one loop.
        /// </summary>
        private Dictionary<TwoEventsSoundCueBinding, JHSoundManager.AudioEmitter> CurrentLoopedEmitters = new ();
        /// <summary>
        /// Keyed by event. A second binding that uses the same event throws on Add, and so does one
        /// binding that uses the same event for both start and stop.
        /// </summary>
        private Dictionary<VMEventVoid, Action> BindedActions = new ();
        
        public void Initialize(JHSoundManager JHSoundManager)
        {
            this.JHSoundManager = JHSoundManager;
            RefreshBindings();
        }

        /// <summary>
        /// Only parameterless VMEventVoid events are bound. Other event types are ignored.
        /// </summary>
        private void BindSoundPlayingOnEvents()
        {
            foreach (var binding in _Bindings)
            {
                if (binding.StartingEvent is VMEventVoid startingEvent)
                {
                    Action addedAction = () => {
                        TryStopEmitterOfBinding(binding);
                        CurrentLoopedEmitters[binding] = JHSoundManager.Play(binding.SoundCue);
                    };
                    startingEvent.Event += addedAction;
                    BindedActions.Add(startingEvent, addedAction);
                }

                if (binding.StoppingEvent is VMEventVoid stoppingEvent)
                {
                    Action addedAction = () =>
                    {
                        TryStopEmitterOfBinding(binding);
                    };
                    stoppingEvent.Event += addedAction;
                    BindedActions.Add(stoppingEvent, addedAction);
                }
            }
        }

        /// <summary>
        /// The released emitter stays in the dictionary. A later stop call passes it to
        /// ReleaseEmitter again.
        /// </summary>
        private void TryStopEmitterOfBinding(TwoEventsSoundCueBinding binding)
        {
            if (CurrentLoopedEmitters.TryGetValue(binding, out JHSoundManager.AudioEmitter emitter))
            {
                if (emitter != null)
                {
                    JHSoundManager.ReleaseEmitter(emitter);
                }
            }
        }

        /// <summary>
        /// Removes every earlier subscription before binding again, so repeated initialization does
        /// not stack handlers.
        /// </summary>
        private void RefreshBindings()
        {
            foreach (var bindedAction in BindedActions)
            {
                bindedAction.Key.Event -= bindedAction.Value; 
            }
            BindedActions.Clear();
            
            BindSoundPlayingOnEvents();
        }
    }
}
