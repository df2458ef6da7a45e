// Stand-in for the Unity engine's AudioSource, AudioClip, AudioListener and their enums (UnityEngine).
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        /// <summary>
        /// Unity's enum also has Linear (1) between these two, which this stub leaves out.
        /// </summary>
        Logarithmic = 0,
        Custom = 2
    }

    public enum AudioSourceCurveType
    {
        CustomRolloff = 0
    }

    /// <summary>
    /// A sound asset; only its length (seconds) is known.
    /// </summary>
    public class AudioClip : Object
    {
        [SerializeField] private float Length;

        public float length
        {
            get { return Length; }
        }
    }

    /// <summary>
    /// Hears the scene's sound.
    /// </summary>
    public class AudioListener : Behaviour
    {
    }

    /// <summary>
    /// Plays a clip. No sound is made; playback only advances with the game time, pitch times
    /// as fast, and ends at the clip's end unless it loops.
    /// </summary>
    public class AudioSource : Behaviour
    {
        [SerializeField] private AudioClip Clip;

        [SerializeField] private float Volume = 1f;

        [SerializeField] private float Pitch = 1f;

        [SerializeField] private bool Loop;

        [SerializeField] private bool PlayOnAwake = true;

        [SerializeField] private float MaxDistance = 500f;

        [SerializeField] private AudioRolloffMode RolloffMode;

        [SerializeField] private AudioMixerGroup OutputGroup;

        private AnimationCurve CustomRolloffCurve;

        private bool Playing;

        private float StartTime;

        private float StartPosition;

        public AudioClip clip
        {
            get { return Clip; }
            set { Clip = value; }
        }

        public float volume
        {
            get { return Volume; }
            set { Volume = Mathf.Clamp01(value); }
        }

        public float pitch
        {
            get { return Pitch; }
            set
            {
                StartPosition = time;
                StartTime = Time.time;
                Pitch = value;
            }
        }

        public bool loop
        {
            get { return Loop; }
            set { Loop = value; }
        }

        public bool playOnAwake
        {
            get { return PlayOnAwake; }
            set { PlayOnAwake = value; }
        }

        public float maxDistance
        {
            get { return MaxDistance; }
            set { MaxDistance = value; }
        }

        public AudioRolloffMode rolloffMode
        {
            get { return RolloffMode; }
            set { RolloffMode = value; }
        }

        public AudioMixerGroup outputAudioMixerGroup
        {
            get { return OutputGroup; }
            set { OutputGroup = value; }
        }

        private float Elapsed
        {
            get { return StartPosition + (Time.time - StartTime) * Pitch; }
        }

        public bool isPlaying
        {
            get { return Playing && Clip != null && (Loop || Elapsed < Clip.length); }
        }

        /// <summary>
        /// The playback position in seconds.
        /// </summary>
        public float time
        {
            get
            {
                if (!Playing || Clip == null || Clip.length <= 0f)
                {
                    return StartPosition;
                }
                float elapsed = Elapsed;
                return Loop ? elapsed % Clip.length : Mathf.Min(elapsed, Clip.length);
            }
            set
            {
                StartPosition = value;
                StartTime = Time.time;
            }
        }

        /// <summary>
        /// Unity's AudioSource also has Pause, UnPause and PlayOneShot, none of which this stub
        /// offers.
        /// </summary>
        public void Play()
        {
            Playing = true;
            StartPosition = 0f;
            StartTime = Time.time;
        }

        public void Stop()
        {
            Playing = false;
            StartPosition = 0f;
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            if (type == AudioSourceCurveType.CustomRolloff)
            {
                CustomRolloffCurve = curve;
            }
        }
    }
}
