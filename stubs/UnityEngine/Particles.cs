// Stand-in for the Unity engine's ParticleSystem and its emission module (UnityEngine).
namespace UnityEngine
{
    /// <summary>
    /// A particle system that keeps its play state and emission settings; no particles are
    /// simulated. Play and Pause with withChildren also reach the systems below it.
    /// </summary>
    public class ParticleSystem : Component
    {
        [SerializeField] private float EmissionRateOverTimeMultiplier = 1f;

        [SerializeField] private bool PlayOnAwake = true;

        private bool Playing;

        private bool Paused;

        private bool Started;

        public bool isPlaying
        {
            get { return Started ? Playing : PlayOnAwake && gameObject.activeInHierarchy; }
        }

        public bool isPaused
        {
            get { return Paused; }
        }

        public EmissionModule emission
        {
            get { return new EmissionModule(this); }
        }

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system.Started = true;
                system.Playing = true;
                system.Paused = false;
            }
        }

        public void Pause(bool withChildren)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                bool wasPlaying = system.isPlaying;
                system.Started = true;
                system.Playing = false;
                system.Paused = wasPlaying || system.Paused;
            }
        }

        private ParticleSystem[] Systems(bool withChildren)
        {
            return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        }

        /// <summary>
        /// A view onto the system's emission settings; writes go to the system.
        /// </summary>
        public struct EmissionModule
        {
            private readonly ParticleSystem System;

            internal EmissionModule(ParticleSystem system)
            {
                System = system;
            }

            public float rateOverTimeMultiplier
            {
                get { return System.EmissionRateOverTimeMultiplier; }
                set { System.EmissionRateOverTimeMultiplier = value; }
            }
        }
    }
}
