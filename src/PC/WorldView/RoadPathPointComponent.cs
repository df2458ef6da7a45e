/*
 * Component that runs in both edit and play mode and marks a road path point; it holds the owning
 * path and a snapped position, and Initialize sets the owner.
 */
using UnityEngine;

namespace PC.WorldView
{
    [ExecuteInEditMode]
    public class RoadPathPointComponent : MonoBehaviour
    {
        [SerializeField]
        public RoadPathComponent ParentRoadPathComponent;

        [HideInInspector]
        [SerializeField]
        public Vector3 SnappedPosition;

        public void Initialize(RoadPathComponent parent)
        {
            ParentRoadPathComponent = parent;
        }

        void OnDestroy()
        {
        }
    }
}
