/*
 * Attached to a descending path pattern, it supplies a speed curve that sets the tween's time
 * scale by progress, and an optional animator trigger fired when descent starts.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace PC.WorldView.Birds
{
    public class PCAdditionalBirdPathInfo : MonoBehaviour
    {
        [SerializeField] [FormerlySerializedAs("_AnimationCurve")]
        private AnimationCurve _SpeedCurve;
        [SerializeField] private string _AdditionalAnimatorTriggerName;

        public AnimationCurve SpeedCurve => _SpeedCurve;
        public string AdditionalAnimatorTriggerName => _AdditionalAnimatorTriggerName;
    }
}
