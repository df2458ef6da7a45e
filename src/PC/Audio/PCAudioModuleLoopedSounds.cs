/*
 * Starts and stops looping sounds in response to paired events set in the inspector. Each binding
 * holds a start event, a stop event and a cue. On start, any emitter left from that binding is
 * released and a new one is played and remembered; on stop, that emitter is released. Initialize
 * rebuilds all subscriptions, first removing each handler recorded in BindedActions so that
 * repeated calls do not stack them.
 */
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
        /// <summary>
        /// One inspector entry; its fields are exposed read-only.
        /// </summary>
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
        /// Latest emitter per binding. Because a start first releases the previous one, a repeated
        /// start replaces that binding's loop instead of layering it.
        /// </summary>
        private Dictionary<TwoEventsSoundCueBinding, JHSoundManager.AudioEmitter> CurrentLoopedEmitters = new ();
        /// <summary>
        /// Keyed by event. Handlers of every binding that uses the same event, for start or stop,
        /// are combined into one entry.
        /// </summary>
        private Dictionary<VMEventVoid, Action> BindedActions = new ();
        
        public void Initialize(JHSoundManager JHSoundManager)
        {
            this.JHSoundManager = JHSoundManager;
            RefreshBindings();
        }

        /// <summary>
        /// Only events of type VMEventVoid are bound; other event types on a binding are ignored.
        /// The foreach variable is a new variable on each iteration, so each lambda captures its
        /// own binding.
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
                    // Handlers that several bindings attach to the same event are combined here,
                    // so RefreshBindings can later remove each of them.
                    BindedActions[startingEvent] = BindedActions.TryGetValue(startingEvent, out Action existingStart) ? existingStart + addedAction : addedAction;
                }

                if (binding.StoppingEvent is VMEventVoid stoppingEvent)
                {
                    Action addedAction = () =>
                    {
                        TryStopEmitterOfBinding(binding);
                    };
                    stoppingEvent.Event += addedAction;
                    BindedActions[stoppingEvent] = BindedActions.TryGetValue(stoppingEvent, out Action existingStop) ? existingStop + addedAction : addedAction;
                }
            }
        }

        /// <summary>
        /// Releases the binding's last emitter if one was recorded. The dictionary entry is kept
        /// and is replaced on the next start.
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
        /// GetInvocationList splits each combined delegate so every handler is removed from the
        /// event on its own. Removing the combined delegate in one step would only succeed if it
        /// sat in the event as the same contiguous sequence.
        /// </summary>
        private void RefreshBindings()
        {
            foreach (var bindedAction in BindedActions)
            {
                foreach (Action singleAction in bindedAction.Value.GetInvocationList())
                {
                    bindedAction.Key.Event -= singleAction;
                }
            }
            BindedActions.Clear();
            
            BindSoundPlayingOnEvents();
        }
    }
}
