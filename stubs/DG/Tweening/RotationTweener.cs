// Part of the DOTween stand-in (DG.Tweening): the tween behind Transform.DORotate, turning the shortest way to the end rotation.
using UnityEngine;

namespace DG.Tweening
{
    internal sealed class RotationTweener : Tweener
    {
        private readonly Transform Transform;
        private readonly Quaternion EndRotation;
        private Quaternion StartRotation;

        internal RotationTweener(Transform transform, Vector3 endEulerAngles, float duration) : base(transform)
        {
            Transform = transform;
            EndRotation = Quaternion.Euler(endEulerAngles);
            Duration = duration;
        }

        protected override void Startup()
        {
            StartRotation = Transform.rotation;
        }

        protected override void Apply(float easedPosition)
        {
            Transform.rotation = Quaternion.Slerp(StartRotation, EndRotation, easedPosition);
        }
    }
}
