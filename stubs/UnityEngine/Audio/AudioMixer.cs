// Stand-in for the Unity engine's AudioMixer, AudioMixerGroup and AudioMixerSnapshot (UnityEngine.Audio).
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    /// <summary>
    /// A mixer asset. It keeps the values of its exposed parameters and the snapshot last
    /// transitioned to; no sound is mixed. Its groups form paths from "Master" down.
    /// </summary>
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> ExposedParameters = new Dictionary<string, float>();

        private readonly List<AudioMixerGroup> Groups = new List<AudioMixerGroup>();

        internal AudioMixerSnapshot CurrentSnapshot;

        public AudioMixer()
        {
            Groups.Add(new AudioMixerGroup("Master"));
        }

        /// <summary>
        /// Sets an exposed parameter; returns false for an empty name.
        /// </summary>
        public bool SetFloat(string name, float value)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            ExposedParameters[name] = value;
            return true;
        }

        /// <summary>
        /// Reads an exposed parameter; false (and 0) when it has never been set.
        /// </summary>
        public bool GetFloat(string name, out float value)
        {
            if (name != null && ExposedParameters.TryGetValue(name, out value))
            {
                return true;
            }
            value = 0f;
            return false;
        }

        /// <summary>
        /// The groups whose path ("Master/Music/...") contains subPath.
        /// </summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            List<AudioMixerGroup> result = new List<AudioMixerGroup>();
            foreach (AudioMixerGroup group in Groups)
            {
                if (string.IsNullOrEmpty(subPath) || group.Path.Contains(subPath))
                {
                    result.Add(group);
                }
            }
            return result.ToArray();
        }
    }

    public class AudioMixerGroup : Object
    {
        internal readonly string Path;

        internal AudioMixerGroup(string path)
        {
            Path = path;
            name = path.Substring(path.LastIndexOf('/') + 1);
        }
    }

    /// <summary>
    /// A stored state of a mixer; TransitionTo makes it the mixer's current snapshot.
    /// </summary>
    public class AudioMixerSnapshot : Object
    {
        internal AudioMixer Mixer;

        public void TransitionTo(float timeToReach)
        {
            if (Mixer != null)
            {
                Mixer.CurrentSnapshot = this;
            }
        }
    }
}
