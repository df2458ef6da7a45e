/*
 * Plays phase ambience, mapping each schedule phase name to a looping ambient cue and a one-shot
 * cue. Initialize takes the sound manager, plays the current phase at once and subscribes to the
 * new-phase event, so later phase changes go through the same handler. The ambient emitter is kept
 * between phases and replaced only when the cue changes. ClearBindings detaches the event, and
 * ForceStop halts the emitter without releasing it.
 */
using Junkhive.Audio;
using PC.Citizens;
using UnityEngine;
using Zenject;

namespace PC.Audio
{
    [CreateAssetMenu(fileName = "AudioModulePhaseAmbients", menuName = "PC/Audio/AudioModulePhaseAmbients")]
    public class PCAudioModulePhaseAmbients : ScriptableObject
    {
        [Inject]
        private PCCitizenManager CitizenManager;
    
        [SerializeField]
        private PCAudioDefaults AudioDefaults;
    
        [SerializeField, Tooltip("Day")]
        private JHSoundCue WorkPhaseAmbient;
        [SerializeField, Tooltip("Evening")]
        private JHSoundCue LeisurePhaseAmbient;
        [SerializeField, Tooltip("Night")]
        private JHSoundCue RestPhaseAmbient;
    
        [SerializeField]
        private JHSoundCue RestPhaseOneShot;
        [SerializeField]
        private JHSoundCue LeisurePhaseOneShot;
        [SerializeField]
        private JHSoundCue WorkPhaseOneShot;

        #region Module

        public JHSoundManager.AudioEmitter CurrentAmbientEmitter { get; private set; }
    
        private JHSoundManager JHSoundManager;

        /// <summary>
        /// Re-initializing first releases the emitter held from the previous sound manager.
        /// Unsubscribing before subscribing keeps the handler attached only once.
        /// </summary>
        public void Initialize(JHSoundManager JHSoundManager)
        {
            if (this.JHSoundManager)
                ReleaseEmitter();

            this.JHSoundManager = JHSoundManager;

            AudioDefaults.CoreEventNewPhase.Event -= PlayNewPhaseAmbient;
            PlayNewPhaseAmbient(CitizenManager.ScheduleManager.Phase);
            AudioDefaults.CoreEventNewPhase.Event += PlayNewPhaseAmbient;
        }
    
        /// <summary>
        /// Example: going from Work to Leisure plays the leisure one-shot, then releases the work
        /// ambient and starts the leisure one. A repeated Leisure replays the one-shot but keeps
        /// the running ambient.
        /// </summary>
        private void PlayNewPhaseAmbient(string phaseName)
        {
            // Get appropriate ambient for the phase
            GetPhaseSoundCues(phaseName, out var ambientCue, out var oneShotCue);
        
            // Play one-shot sound
            if (oneShotCue)
                JHSoundManager.Play(oneShotCue);
        
            // Ambient
            if (ambientCue == null)
                return;
        
            // A non-looping ambient would stop partway through the phase, so the cue asset itself
            // is switched to looping.
            if (!ambientCue.Loop)
            {
                Debug.LogWarning($"Ambient SoundCue: {ambientCue} is not looping! Loop set to true.");
                ambientCue.Loop = true;
            }
        
            // Skip if we're already playing the same ambient
            if (CurrentAmbientEmitter != null && CurrentAmbientEmitter.Source != null && CurrentAmbientEmitter.Cue == ambientCue)
                return;
        
            // Release current ambient if exists
            ReleaseEmitter();
        
            // Start new ambient
            CurrentAmbientEmitter = JHSoundManager.Play(ambientCue);
        }

        /// <summary>
        /// Matches exact phase names; any other name logs an error and falls back to the work cues.
        /// </summary>
        private void GetPhaseSoundCues(string phaseName, out JHSoundCue ambientCue, out JHSoundCue oneShotCue)
        {
            switch (phaseName)
            {
                case "Phase_Work":
                    ambientCue = WorkPhaseAmbient;
                    oneShotCue = WorkPhaseOneShot;
                    break;

                case "Phase_Leisure":
                    ambientCue = LeisurePhaseAmbient;
                    oneShotCue = LeisurePhaseOneShot;
                    break;

                case "Phase_Rest":
                    ambientCue = RestPhaseAmbient;
                    oneShotCue = RestPhaseOneShot;
                    break;

                default:
                    Debug.LogError($"Unknown phase name: {phaseName}");
                    ambientCue = WorkPhaseAmbient; // Fallback to work phase ambient
                    oneShotCue = WorkPhaseOneShot;
                    break;
            }
        }
    
        private void ReleaseEmitter()
        {
            if (CurrentAmbientEmitter == null) 
                return;
        
            JHSoundManager.ReleaseEmitter(CurrentAmbientEmitter);
            CurrentAmbientEmitter = null;
        }
    
        /// <summary>
        /// Stops playback but keeps the emitter reference until ReleaseEmitter runs.
        /// </summary>
        public void ForceStop()
        {
            CurrentAmbientEmitter?.ForceStop();
        }
    
        public void ClearBindings()
        {
            AudioDefaults.CoreEventNewPhase.Event -= PlayNewPhaseAmbient;
        }
    
        #endregion
    }
}
