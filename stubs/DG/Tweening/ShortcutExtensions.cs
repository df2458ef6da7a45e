// Stand-in for DOTween's ShortcutExtensions (DG.Tweening): the Transform tweens that src starts.
using UnityEngine;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        /// <summary>Turns the transform to the given euler angles (world) over duration seconds.</summary>
        public static Tweener DORotate(this Transform target, Vector3 endValue, float duration)
        {
            return new RotationTweener(target, endValue, duration);
        }

        /// <summary>
        /// Moves the transform (world position) from where it is through the waypoints over
        /// duration seconds, or at duration units per second after SetSpeedBased.
        /// </summary>
        public static PathTweener DOPath(this Transform target, Vector3[] path, float duration, PathType pathType)
        {
            return new PathTweener(target, target, () => target.position, position => target.position = position, path, duration, false);
        }
    }
}
