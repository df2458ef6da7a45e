/*
 * Destroys its GameObject once a countdown in unscaled time runs out. With killOnTimerOnly off, it
 * first checks whether the VisualEffect still has live particles; if it does, it restarts the
 * countdown and checks again later.
 */
using UnityEngine;
using UnityEngine.VFX;

namespace PC.Utils
{
    public class VFXKiller : MonoBehaviour
    {
        [SerializeField] private float killTimer = 5f;
        [SerializeField] private bool killOnTimerOnly = true;

        private VisualEffect _vfx;
        private float _currentTimer;

        private void Awake()
        {
            // A VisualEffect is needed on the same GameObject when killOnTimerOnly is false.
            _vfx = GetComponent<VisualEffect>();
            ResetTimer();
        }

        private void Update()
        {
            if (TimerHasEnded())
            {
                if (killOnTimerOnly)
                {
                    Destroy(gameObject);
                    return;
                }
                
                if (_vfx.aliveParticleCount == 0)
                {
                    Destroy(gameObject);
                    return;
                }

                ResetTimer();
            }
        }

        private void ResetTimer()
        {
            _currentTimer = killTimer;
        }

        private bool TimerHasEnded()
        {
            // Counts down only while the timer is positive. With killTimer 5, the method returns
            // true on the first frame after about 5 seconds of real time, whatever Time.timeScale
            // is.
            if (_currentTimer > 0)
            {
                _currentTimer -= Time.unscaledDeltaTime;
                return false;
            }

            return true;
        }
    }
}
