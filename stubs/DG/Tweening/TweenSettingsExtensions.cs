// Stand-in for DOTween's TweenSettingsExtensions (DG.Tweening): the chained settings that src puts on its tweens.
namespace DG.Tweening
{
    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T tween, Ease ease) where T : Tween
        {
            tween.EaseType = ease;
            return tween;
        }

        /// <summary>The duration given to the tween is read as units per second.</summary>
        public static T SetSpeedBased<T>(this T tween) where T : Tween
        {
            tween.IsSpeedBased = true;
            return tween;
        }

        public static T OnUpdate<T>(this T tween, TweenCallback action) where T : Tween
        {
            tween.UpdateCallback = action;
            return tween;
        }

        public static T OnComplete<T>(this T tween, TweenCallback action) where T : Tween
        {
            tween.CompleteCallback = action;
            return tween;
        }

        /// <summary>
        /// Turns the target to face the point lookAhead (a fraction of the path) further on; the
        /// facing keeps world up, so it never rolls around Z.
        /// </summary>
        public static PathTweener SetLookAt(this PathTweener tween, float lookAhead, bool stableZRotation)
        {
            tween.LookAhead = lookAhead;
            return tween;
        }
    }
}
