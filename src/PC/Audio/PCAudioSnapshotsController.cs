/*
 * Switches the audio mixer between a default and a pause snapshot in response to a string event
 * carrying the snapshot id. Initialize subscribes once and resets to default. A request for the id
 * already current is ignored.
 */
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Audio;

namespace PC.Audio
{
    [CreateAssetMenu(fileName = "AudioSnapshotsController", menuName = "PC/Audio/AudioSnapshotsController")]
    public class PCAudioSnapshotsController : SerializedScriptableObject
    {
        [SerializeField]
        private AudioMixerSnapshot DefaultSnapshot;
    
        [SerializeField]
        private AudioMixerSnapshot PauseSnapshot;
    
        [SerializeField]
        private PCCoreEventStringParameter CoreEventAudioSnapshotChanged;
    
        public const string DefaultSnapshotId = "Default";
        
        public const string PauseSnapshotId = "Pause";
    
        private string CurrentSnapshotId;

        public void Initialize()
        {
            CoreEventAudioSnapshotChanged.Event -= OnAudioSnapshotChanged;
            CoreEventAudioSnapshotChanged.Event += OnAudioSnapshotChanged;

            ResetSnapshotToDefault();
        }

        private void OnAudioSnapshotChanged(string snapshotName)
        {
            if (snapshotName == CurrentSnapshotId)
                return;
        
            // Scaling by timeScale makes the transition instant at timeScale 0; at 1 it takes 0.01
            // seconds.
            var transitionTime = 0.01f * Time.timeScale;
        
            AudioMixerSnapshot snapshot = DefaultSnapshot;
        
            // Unknown ids fall back to the default snapshot but are still stored as the current
            // id.
            switch (snapshotName)
            {
                case DefaultSnapshotId:
                    snapshot = DefaultSnapshot;
                    break;

                case PauseSnapshotId:
                    snapshot = PauseSnapshot;
                    break;
            }

            CurrentSnapshotId = snapshotName;
        
            snapshot.TransitionTo(transitionTime);
        }
    
        /// <summary>
        /// Setting the id before transitioning makes a following Default event be skipped.
        /// </summary>
        public void ResetSnapshotToDefault()
        {
            CurrentSnapshotId = DefaultSnapshotId;
            var transitionTime = 0.01f  * Time.timeScale;
            DefaultSnapshot.TransitionTo(transitionTime);
        }
    }
}
