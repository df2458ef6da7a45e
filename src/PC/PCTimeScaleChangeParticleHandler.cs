/*
 * Pauses the particle system and its children when game time stops and resumes them when time
 * starts, acting only if they are playing or paused.
 */
using UnityEngine;

namespace PC
{
    public class PCTimeScaleChangeParticleHandler : PCTimeScaleChangeDetector
    {
        [SerializeField] ParticleSystem Particle;

        protected override void HandleTimeStarted()
        {
            if (Particle.isPaused)
                Particle.Play(true);
        }

        protected override void HandleTimeStoped()
        {
            if (Particle.isPlaying)
                Particle.Pause(true);
        }
    }
}
