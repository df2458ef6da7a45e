// Stand-in for DOTween's Tween (DG.Tweening): a running animation that the hidden runner advances each frame by UnityEngine.Time.deltaTime.
using UnityEngine;

namespace DG.Tweening
{
    public abstract class Tween
    {
        /// <summary>Multiplies the time this tween advances by each frame.</summary>
        public float timeScale = 1f;

        internal readonly Object Target;
        internal float Duration;
        internal bool IsSpeedBased;
        internal Ease EaseType = Ease.OutQuad;
        internal TweenCallback UpdateCallback;
        internal TweenCallback CompleteCallback;
        internal bool IsPlaying = true;

        private bool Started;
        private float Elapsed;

        protected Tween(Object target)
        {
            Target = target;
            DOTweenRunner.Add(this);
        }

        internal bool IsKilled { get; private set; }

        /// <summary>
        /// Elapsed time as a fraction 0..1 of the duration (the stand-in plays each tween once,
        /// so loops make no difference).
        /// </summary>
        public float ElapsedPercentage(bool includeLoops = true)
        {
            if (!Started)
            {
                return 0f;
            }
            return Duration <= 0f ? 1f : Mathf.Clamp01(Elapsed / Duration);
        }

        /// <summary>
        /// Stops the tween where it is, or with complete set, jumps it to its end and calls its
        /// OnComplete first.
        /// </summary>
        public void Kill(bool complete = false)
        {
            if (IsKilled)
            {
                return;
            }
            if (complete && Target != null)
            {
                StartIfNeeded();
                Elapsed = Duration;
                Apply(1f);
                IsKilled = true;
                CompleteCallback?.Invoke();
                return;
            }
            IsKilled = true;
        }

        /// <summary>Reads the start values; called on the tween's first frame.</summary>
        protected abstract void Startup();

        /// <summary>Sets the target to the eased position 0..1 along the tween.</summary>
        protected abstract void Apply(float easedPosition);

        internal void Advance(float deltaTime)
        {
            if (IsKilled || !IsPlaying)
            {
                return;
            }
            if (Target == null)
            {
                // The target was destroyed: the tween dies quietly, as in DOTween's safe mode.
                IsKilled = true;
                return;
            }

            StartIfNeeded();
            Elapsed += deltaTime * timeScale;
            float position = ElapsedPercentage();
            Apply(EaseValue(position));
            UpdateCallback?.Invoke();

            if (position >= 1f && !IsKilled)
            {
                IsKilled = true;
                CompleteCallback?.Invoke();
            }
        }

        private void StartIfNeeded()
        {
            if (!Started)
            {
                Started = true;
                Startup();
            }
        }

        private float EaseValue(float position)
        {
            switch (EaseType)
            {
                case Ease.OutQuad:
                    return 1f - (1f - position) * (1f - position);
                default:
                    return position;
            }
        }
    }
}
