// Stand-in for the Unity engine's Transform (UnityEngine): position, rotation and scale in a parent/child hierarchy.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform ParentTransform;
        internal readonly List<Transform> Children = new List<Transform>();
        private Vector3 LocalPositionValue = Vector3.zero;
        private Quaternion LocalRotationValue = Quaternion.identity;
        private Vector3 LocalScaleValue = Vector3.one;

        internal Transform()
        {
        }

        public bool hasChanged { get; set; } = true;

        #region Local values

        public Vector3 localPosition
        {
            get { return LocalPositionValue; }
            set
            {
                LocalPositionValue = value;
                MarkChanged();
            }
        }

        public Quaternion localRotation
        {
            get { return LocalRotationValue; }
            set
            {
                LocalRotationValue = value.normalized;
                MarkChanged();
            }
        }

        public Vector3 localScale
        {
            get { return LocalScaleValue; }
            set
            {
                LocalScaleValue = value;
                MarkChanged();
            }
        }

        private void MarkChanged()
        {
            hasChanged = true;
            foreach (Transform child in Children)
            {
                child.MarkChanged();
            }
        }

        #endregion

        #region World values

        public Vector3 position
        {
            get { return ReferenceEquals(ParentTransform, null) ? LocalPositionValue : ParentTransform.TransformPoint(LocalPositionValue); }
            set { localPosition = ReferenceEquals(ParentTransform, null) ? value : ParentTransform.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return ReferenceEquals(ParentTransform, null) ? LocalRotationValue : ParentTransform.rotation * LocalRotationValue; }
            set { localRotation = ReferenceEquals(ParentTransform, null) ? value : Quaternion.Inverse(ParentTransform.rotation) * value; }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        public Vector3 lossyScale
        {
            get { return ReferenceEquals(ParentTransform, null) ? LocalScaleValue : Vector3.Scale(ParentTransform.lossyScale, LocalScaleValue); }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
            set { rotation = Quaternion.LookRotation(value, Vector3.up); }
        }

        public Vector3 up
        {
            get { return rotation * Vector3.up; }
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = LocalRotationValue * Vector3.Scale(LocalScaleValue, point) + LocalPositionValue;
            return ReferenceEquals(ParentTransform, null) ? local : ParentTransform.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = ReferenceEquals(ParentTransform, null) ? point : ParentTransform.InverseTransformPoint(point);
            Vector3 unrotated = Quaternion.Inverse(LocalRotationValue) * (inParent - LocalPositionValue);
            return DivideByScale(unrotated, LocalScaleValue);
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 local = LocalRotationValue * Vector3.Scale(LocalScaleValue, vector);
            return ReferenceEquals(ParentTransform, null) ? local : ParentTransform.TransformVector(local);
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 inParent = ReferenceEquals(ParentTransform, null) ? vector : ParentTransform.InverseTransformVector(vector);
            return DivideByScale(Quaternion.Inverse(LocalRotationValue) * inParent, LocalScaleValue);
        }

        public Vector3 InverseTransformDirection(Vector3 direction)
        {
            return Quaternion.Inverse(rotation) * direction;
        }

        public void Translate(Vector3 translation)
        {
            Translate(translation, Space.Self);
        }

        public void Translate(Vector3 translation, Space relativeTo)
        {
            position += relativeTo == Space.Self ? rotation * translation : translation;
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            Quaternion turn = Quaternion.AngleAxis(angle, axis);
            if (relativeTo == Space.Self)
            {
                localRotation = LocalRotationValue * turn;
            }
            else
            {
                rotation = turn * rotation;
            }
        }

        private static Vector3 DivideByScale(Vector3 value, Vector3 scale)
        {
            return new Vector3(
                scale.x == 0f ? 0f : value.x / scale.x,
                scale.y == 0f ? 0f : value.y / scale.y,
                scale.z == 0f ? 0f : value.z / scale.z);
        }

        #endregion

        #region Hierarchy

        public Transform parent
        {
            get { return ParentTransform; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get
            {
                Transform current = this;
                while (!ReferenceEquals(current.ParentTransform, null))
                {
                    current = current.ParentTransform;
                }
                return current;
            }
        }

        public void SetParent(Transform newParent)
        {
            SetParent(newParent, true);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (ReferenceEquals(newParent, ParentTransform))
            {
                return;
            }
            for (Transform check = newParent; !ReferenceEquals(check, null); check = check.ParentTransform)
            {
                if (ReferenceEquals(check, this))
                {
                    Debug.LogError("SetParent: cannot make a transform a child of itself or its descendants.");
                    return;
                }
            }
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            List<GameObject> before = Lifecycle.CaptureActiveStates(gameObject);
            if (!ReferenceEquals(ParentTransform, null))
            {
                ParentTransform.Children.Remove(this);
            }
            ParentTransform = newParent;
            if (!ReferenceEquals(newParent, null))
            {
                newParent.Children.Add(this);
            }
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = ReferenceEquals(newParent, null) ? Vector3.one : newParent.lossyScale;
                localScale = DivideByScale(worldScale, parentScale);
            }
            MarkChanged();
            Lifecycle.ApplyActiveChanges(before);
        }

        internal void DetachFromParent()
        {
            if (!ReferenceEquals(ParentTransform, null))
            {
                ParentTransform.Children.Remove(this);
                ParentTransform = null;
            }
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.Children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                current = next;
            }
            return current;
        }

        public int GetSiblingIndex()
        {
            // A transform with no parent always reports index 0 in this stub, whereas Unity gives
            // its place among the scene's root objects.
            return ReferenceEquals(ParentTransform, null) ? 0 : ParentTransform.Children.IndexOf(this);
        }

        public void SetSiblingIndex(int index)
        {
            // On a transform with no parent this stub does nothing, unlike Unity, which reorders
            // it among the scene's root objects.
            if (ReferenceEquals(ParentTransform, null))
            {
                return;
            }
            List<Transform> siblings = ParentTransform.Children;
            siblings.Remove(this);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
        }

        public void SetAsLastSibling()
        {
            SetSiblingIndex(int.MaxValue);
        }

        public IEnumerator GetEnumerator()
        {
            // Walks a copy of the child list taken at this call, so reparenting inside the loop
            // leaves it unchanged, unlike Unity's enumerator, which reads the live child list by
            // index.
            return new List<Transform>(Children).GetEnumerator();
        }

        #endregion
    }
}
