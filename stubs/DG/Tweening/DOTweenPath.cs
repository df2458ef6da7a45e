// Stand-in for DOTween's DOTweenPath component (DG.Tweening): moves its own transform along its waypoints (offsets from where it starts, in its parent's space) over duration seconds.
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public class DOTweenPath : MonoBehaviour
    {
        public float duration = 1f;

        public List<Vector3> wps = new List<Vector3>();

        private PathTweener PathTween;
        private Vector3 StartLocalPosition;

        public void DOPlay()
        {
            if (PathTween != null)
            {
                PathTween.IsPlaying = true;
            }
        }

        public void DOPause()
        {
            if (PathTween != null)
            {
                PathTween.IsPlaying = false;
            }
        }

        /// <summary>Puts the transform back where the path first started and plays it from there.</summary>
        public void DORestart()
        {
            if (PathTween == null)
            {
                StartLocalPosition = transform.localPosition;
            }
            else
            {
                PathTween.Kill();
                transform.localPosition = StartLocalPosition;
            }
            PathTween = new PathTweener(this, transform, () => transform.localPosition, position => transform.localPosition = position, wps.ToArray(), duration, true);
        }
    }
}
