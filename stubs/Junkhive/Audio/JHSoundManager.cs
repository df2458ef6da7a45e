// Stand-in for Junkhive's JHSoundManager (Junkhive.Audio): hands out pooled emitters (an AudioSource each) and starts cues on them; the engine stand-in's AudioSource makes no sound.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Junkhive.Audio
{
    public class JHSoundManager : ScriptableObject
    {
        private readonly List<AudioEmitter> Emitters = new List<AudioEmitter>();
        private GameObject EmittersParent;
        private AudioMixer Mixer;

        /// <summary>True before Initialize and after the emitters' host object was destroyed.</summary>
        public bool ShouldBeReinitialized
        {
            get { return Mixer == null || !EmittersParent; }
        }

        public void Initialize(AudioMixer mixer)
        {
            Mixer = mixer;
            Emitters.Clear();
            EmittersParent = new GameObject("JHSoundManager Emitters");
            DontDestroyOnLoad(EmittersParent);
        }

        /// <summary>An emitter kept for the caller until ReleaseEmitter.</summary>
        public AudioEmitter AllocateEmitter()
        {
            AudioEmitter emitter = FindFreeEmitter();
            emitter.IsAllocated = true;
            return emitter;
        }

        public void ReleaseEmitter(AudioEmitter emitter)
        {
            if (emitter == null)
            {
                return;
            }
            if (emitter.Source)
            {
                emitter.Source.Stop();
            }
            emitter.Cue = null;
            emitter.IsAllocated = false;
            emitter.IsPoolable = true;
        }

        /// <summary>Plays the cue on a free pooled emitter, which returns to the pool when the cue ends.</summary>
        public AudioEmitter Play(JHSoundCue cue)
        {
            AudioEmitter emitter = FindFreeEmitter();
            Play(emitter, cue);
            return emitter;
        }

        public void Play(AudioEmitter emitter, JHSoundCue cue)
        {
            emitter.Cue = cue;
            StartSource(emitter.Source, cue);
        }

        /// <summary>Plays the cue from a place in the world; spatialBlend mixes 2D (0) and 3D (1) sound, which the stand-in does not make.</summary>
        public void Play(AudioEmitter emitter, JHSoundCue cue, Vector3 position, float spatialBlend)
        {
            emitter.Source.transform.position = position;
            Play(emitter, cue);
        }

        /// <summary>Sets the source up from the cue (a random clip, its volume and looping) and starts it.</summary>
        public static void StartSource(AudioSource source, JHSoundCue cue)
        {
            if (!source || cue == null)
            {
                return;
            }
            source.clip = cue.PickClip();
            source.volume = cue.Volume;
            source.loop = cue.Loop;
            source.Play();
        }

        private AudioEmitter FindFreeEmitter()
        {
            Emitters.RemoveAll(e => !e.Source);
            foreach (AudioEmitter emitter in Emitters)
            {
                // A looping cue never ends, so its emitter stays with its owner until released.
                if (emitter.IsPoolable && !emitter.IsAllocated && !emitter.IsPlaying && !(emitter.Cue != null && emitter.Cue.Loop))
                {
                    emitter.Cue = null;
                    return emitter;
                }
            }
            if (!EmittersParent)
            {
                EmittersParent = new GameObject("JHSoundManager Emitters");
                DontDestroyOnLoad(EmittersParent);
            }
            GameObject emitterObject = new GameObject("JHSoundEmitter");
            emitterObject.transform.parent = EmittersParent.transform;
            AudioSource source = emitterObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            AudioEmitter created = new AudioEmitter(source);
            Emitters.Add(created);
            return created;
        }

        public class AudioEmitter
        {
            internal AudioEmitter(AudioSource source)
            {
                Source = source;
            }

            public AudioSource Source { get; }

            public JHSoundCue Cue { get; internal set; }

            public bool IsPlaying
            {
                get { return Source && Source.isPlaying; }
            }

            /// <summary>Stops the sound at once; the emitter stays with its owner.</summary>
            public void ForceStop()
            {
                if (Source)
                {
                    Source.Stop();
                }
            }

            /// <summary>False keeps the emitter out of the pool even when it is not playing.</summary>
            public bool IsPoolable { get; set; } = true;

            internal bool IsAllocated { get; set; }
        }
    }
}
