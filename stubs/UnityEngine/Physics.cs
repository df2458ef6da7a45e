// Stand-in for the Unity engine's Physics, RaycastHit, colliders and Rigidbody (UnityEngine).
using System;

namespace UnityEngine
{
    /// <summary>
    /// The physics scene. Nothing is simulated and colliders take no part in queries, so every
    /// cast hits nothing.
    /// </summary>
    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default(RaycastHit);
            return false;
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask)
        {
            return 0;
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask)
        {
            return 0;
        }

        public static void SyncTransforms()
        {
        }
    }

    /// <summary>
    /// Where a cast hit a collider.
    /// </summary>
    public struct RaycastHit
    {
        public Vector3 point { get; set; }

        public Vector3 normal { get; set; }

        public Transform transform { get; set; }
    }

    /// <summary>
    /// Base of the colliders. Its bounds are the world box around its shape.
    /// </summary>
    public class Collider : Component
    {
        [SerializeField] private bool Enabled = true;

        [SerializeField] private bool IsTrigger;

        public bool enabled
        {
            get { return Enabled; }
            set { Enabled = value; }
        }

        public bool isTrigger
        {
            get { return IsTrigger; }
            set { IsTrigger = value; }
        }

        public Bounds bounds
        {
            get { return Renderer.TransformBounds(LocalShapeBounds, transform); }
        }

        internal virtual Bounds LocalShapeBounds
        {
            get { return new Bounds(Vector3.zero, Vector3.zero); }
        }
    }

    public class BoxCollider : Collider
    {
        [SerializeField] private Vector3 Center;

        [SerializeField] private Vector3 Size = Vector3.one;

        public Vector3 center
        {
            get { return Center; }
            set { Center = value; }
        }

        public Vector3 size
        {
            get { return Size; }
            set { Size = value; }
        }

        internal override Bounds LocalShapeBounds
        {
            get { return new Bounds(Center, Size); }
        }
    }

    public class SphereCollider : Collider
    {
        [SerializeField] private Vector3 Center;

        [SerializeField] private float Radius = 0.5f;

        public float radius
        {
            get { return Radius; }
            set { Radius = value; }
        }

        internal override Bounds LocalShapeBounds
        {
            get { return new Bounds(Center, Vector3.one * (2f * Radius)); }
        }
    }

    /// <summary>
    /// A collider shaped by a mesh (by default the MeshFilter's mesh beside it).
    /// </summary>
    public class MeshCollider : Collider
    {
        [SerializeField] private bool Convex;

        public bool convex
        {
            get { return Convex; }
            set { Convex = value; }
        }

        internal override Bounds LocalShapeBounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : base.LocalShapeBounds;
            }
        }
    }

    /// <summary>
    /// A physics body; it keeps its settings and never moves anything.
    /// </summary>
    public class Rigidbody : Component
    {
        [SerializeField] private bool UseGravity = true;

        [SerializeField] private bool IsKinematic;

        public bool useGravity
        {
            get { return UseGravity; }
            set { UseGravity = value; }
        }

        public bool isKinematic
        {
            get { return IsKinematic; }
            set { IsKinematic = value; }
        }
    }
}
