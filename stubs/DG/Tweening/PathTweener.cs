// Stand-in for DOTween's path tween (DG.Tweening): moves a position along a Catmull-Rom curve from where it starts through the waypoints, by arc length.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public sealed class PathTweener : Tweener
    {
        private const int StepsPerSegment = 10;

        private readonly Transform Transform;
        private readonly Func<Vector3> GetPosition;
        private readonly Action<Vector3> SetPosition;
        private readonly Vector3[] Waypoints;
        private readonly float DurationOrSpeed;
        private readonly bool RelativeToStart;
        private readonly List<Vector3> Samples = new List<Vector3>();
        private readonly List<float> SampleLengths = new List<float>();

        /// <summary>
        /// With relativeToStart the waypoints are offsets from the start position, otherwise
        /// positions in the same space as getPosition.
        /// </summary>
        internal PathTweener(UnityEngine.Object target, Transform transform, Func<Vector3> getPosition, Action<Vector3> setPosition, Vector3[] waypoints, float durationOrSpeed, bool relativeToStart) : base(target)
        {
            Transform = transform;
            GetPosition = getPosition;
            SetPosition = setPosition;
            Waypoints = waypoints;
            DurationOrSpeed = durationOrSpeed;
            RelativeToStart = relativeToStart;
        }

        /// <summary>Fraction of the path to look ahead for the facing; below zero: no facing.</summary>
        internal float LookAhead = -1f;

        protected override void Startup()
        {
            Vector3 start = GetPosition();
            List<Vector3> points = new List<Vector3> { start };
            foreach (Vector3 waypoint in Waypoints)
            {
                points.Add(RelativeToStart ? start + waypoint : waypoint);
            }

            Samples.Clear();
            SampleLengths.Clear();
            Samples.Add(start);
            SampleLengths.Add(0f);
            for (int segment = 0; segment < points.Count - 1; segment++)
            {
                Vector3 before = points[Math.Max(segment - 1, 0)];
                Vector3 from = points[segment];
                Vector3 to = points[segment + 1];
                Vector3 after = points[Math.Min(segment + 2, points.Count - 1)];
                for (int step = 1; step <= StepsPerSegment; step++)
                {
                    Vector3 sample = CatmullRom(before, from, to, after, step / (float)StepsPerSegment);
                    SampleLengths.Add(SampleLengths[SampleLengths.Count - 1] + Vector3.Distance(Samples[Samples.Count - 1], sample));
                    Samples.Add(sample);
                }
            }

            float length = SampleLengths[SampleLengths.Count - 1];
            if (IsSpeedBased)
            {
                Duration = DurationOrSpeed > 0f ? length / DurationOrSpeed : 0f;
            }
            else
            {
                Duration = DurationOrSpeed;
            }
        }

        protected override void Apply(float easedPosition)
        {
            Vector3 point = PointAt(easedPosition);
            SetPosition(point);

            if (LookAhead >= 0f && easedPosition < 1f)
            {
                Vector3 direction = PointAt(Mathf.Min(1f, easedPosition + Mathf.Max(LookAhead, 0.0001f))) - point;
                if (direction.sqrMagnitude > 1e-10f)
                {
                    Transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
                }
            }
        }

        private Vector3 PointAt(float fraction)
        {
            float length = SampleLengths[SampleLengths.Count - 1];
            if (Samples.Count == 1 || length <= 0f)
            {
                return Samples[Samples.Count - 1];
            }

            float wanted = Mathf.Clamp01(fraction) * length;
            int index = SampleLengths.BinarySearch(wanted);
            if (index >= 0)
            {
                return Samples[index];
            }
            index = ~index;
            if (index >= Samples.Count)
            {
                return Samples[Samples.Count - 1];
            }
            float segmentStart = SampleLengths[index - 1];
            float segmentLength = SampleLengths[index] - segmentStart;
            return Vector3.Lerp(Samples[index - 1], Samples[index], segmentLength > 0f ? (wanted - segmentStart) / segmentLength : 1f);
        }

        private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t;
            float t3 = t2 * t;
            return 0.5f * (2f * p1
                + (p2 - p0) * t
                + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                + (3f * p1 - p0 - 3f * p2 + p3) * t3);
        }
    }
}
