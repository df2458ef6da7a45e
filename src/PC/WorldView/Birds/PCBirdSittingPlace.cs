/*
 * Marks a spot a bird can land on and plays a bird sound there. Occupy stores the bird, subscribes
 * to its action changes and allocates a dedicated audio emitter. Free undoes both. Each time the
 * occupant switches to Standing, the cue plays at this position.
 */
using UnityEngine;

namespace PC.WorldView.Birds
{
    public class PCBirdSittingPlace : MonoBehaviour
    {
        [SerializeField] private PCBird OccupatingBird;
        private Junkhive.Audio.JHSoundManager.AudioEmitter AudioEmitter = null;

        private PC.Audio.PCAudioManager AudioManager => PC.Audio.PCAudioManager.Instance;

        private void OnDisable()
        {
            // Unsubscribes when disabled while occupied, but keeps the bird reference, so the
            // place still counts as occupied.
            if (IsOccupied())
            {
                OccupatingBird.EventBirdActionChanged -= OnBirdActionChanged;
            }

            ReleaseAudioEmitter();
        }

        public bool IsOccupied()
        {
            return OccupatingBird != null;
        }

        public void Free()
        {
            // Expects an occupant; PCBird calls it at the start of an ascent from this place.
            OccupatingBird.EventBirdActionChanged -= OnBirdActionChanged;
            OccupatingBird = null;

            ReleaseAudioEmitter();
        }

        public void Occupy(PCBird bird)
        {
            OccupatingBird = bird;
            OccupatingBird.EventBirdActionChanged += OnBirdActionChanged;
            
            SetAudioEmitter();
        }

        private void OnBirdActionChanged(BirdAction action)
        {
            // Only landing, which is the switch to Standing, makes a sound.
            if (action != BirdAction.Standing)
                return;
            
            if (AudioManager.AudioModuleOneShotSounds.BirdCue != null)
            {
                AudioManager.JHSoundManager.Play(AudioEmitter, AudioManager.AudioModuleOneShotSounds.BirdCue, transform.position, 1f);
            }
        }

        private void SetAudioEmitter()
        {
            // One emitter per place, allocated at most once while occupied. It is marked
            // non-poolable and uses a 60-unit custom 3D rolloff.
            if (AudioEmitter != null)
                return;
            
            AudioEmitter = AudioManager.JHSoundManager.AllocateEmitter();
            AudioEmitter.IsPoolable = false;
            AudioEmitter.Source.maxDistance = 60f;
            AudioEmitter.Source.rolloffMode = AudioRolloffMode.Custom;
            AudioEmitter.Source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, AudioManager.GetAudioDefaults().Default3DVolumeRollfoffCurve);
        }
        
        private void ReleaseAudioEmitter()
        {
            if (AudioEmitter == null)
                return;
            
            AudioManager.JHSoundManager.ReleaseEmitter(AudioEmitter);
            AudioEmitter = null;
        }
    }
}
