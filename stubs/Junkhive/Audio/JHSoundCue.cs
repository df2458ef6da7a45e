// Stand-in for Junkhive's JHSoundCue (Junkhive.Audio): a sound asset - its clips, volume and looping - played through JHSoundManager.
using UnityEngine;

namespace Junkhive.Audio
{
    public class JHSoundCue : ScriptableObject
    {
        public enum SoundCategory
        {
            Master,
            Music,
            SFX,
            AmbientAudio,
            Environment,
            Dialogue,
            MusicBus,
            UIBus
        }

        public AudioClip[] Clips = new AudioClip[0];

        public float Volume = 1f;

        public bool Loop;

        /// <summary>One of the clips, picked at random; null when the cue has none.</summary>
        internal AudioClip PickClip()
        {
            if (Clips == null || Clips.Length == 0)
            {
                return null;
            }
            return Clips[Random.Range(0, Clips.Length)];
        }
    }
}
