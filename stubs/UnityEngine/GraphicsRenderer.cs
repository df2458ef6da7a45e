// Stand-in for the Unity engine's Renderer, MeshRenderer, SkinnedMeshRenderer, MeshFilter, LODGroup and LOD (UnityEngine).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Base of the renderers: it keeps its materials and settings and draws nothing. Its
    /// bounds are its mesh's bounds carried into world space.
    /// </summary>
    public class Renderer : Component
    {
        [SerializeField] private bool Enabled = true;

        [SerializeField] private Material[] Materials = new Material[0];

        [SerializeField] private ShadowCastingMode ShadowCasting = ShadowCastingMode.On;

        public bool enabled
        {
            get { return Enabled; }
            set { Enabled = value; }
        }

        public ShadowCastingMode shadowCastingMode
        {
            get { return ShadowCasting; }
            set { ShadowCasting = value; }
        }

        public Material sharedMaterial
        {
            get { return Materials.Length > 0 ? Materials[0] : null; }
            set
            {
                if (Materials.Length == 0)
                {
                    Materials = new Material[1];
                }
                Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])Materials.Clone(); }
            set { Materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        /// <summary>
        /// The world-space box around the renderer's mesh; a zero-size box at the renderer's
        /// position when it has no mesh.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = RenderedMesh;
                if (mesh == null)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                return TransformBounds(mesh.bounds, transform);
            }
        }

        internal virtual Mesh RenderedMesh
        {
            get { return null; }
        }

        internal static Bounds TransformBounds(Bounds local, Transform space)
        {
            Vector3 min = local.min;
            Vector3 max = local.max;
            Bounds result = new Bounds(space.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z);
                result.Encapsulate(new Bounds(space.TransformPoint(corner), Vector3.zero));
            }
            return result;
        }
    }

    /// <summary>
    /// Draws the mesh of the MeshFilter beside it; extra vertex streams (such as per-vertex
    /// colours) come from additionalVertexStreams.
    /// </summary>
    public class MeshRenderer : Renderer
    {
        [SerializeField] private Mesh AdditionalVertexStreams;

        public Mesh additionalVertexStreams
        {
            get { return AdditionalVertexStreams; }
            set { AdditionalVertexStreams = value; }
        }

        internal override Mesh RenderedMesh
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                return filter != null ? filter.sharedMesh : null;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Mesh SharedMesh;

        [SerializeField] private Transform[] Bones = new Transform[0];

        [SerializeField] private Transform RootBone;

        public Mesh sharedMesh
        {
            get { return SharedMesh; }
            set { SharedMesh = value; }
        }

        public Transform[] bones
        {
            get { return (Transform[])Bones.Clone(); }
            set { Bones = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        }

        public Transform rootBone
        {
            get { return RootBone; }
            set { RootBone = value; }
        }

        /// <summary>
        /// The base bounds place this shared mesh's box with the renderer's own transform; Unity
        /// instead derives a skinned renderer's bounds from its local bounds, placed by the root
        /// bone when one is set.
        /// </summary>
        internal override Mesh RenderedMesh
        {
            get { return SharedMesh; }
        }
    }

    public class MeshFilter : Component
    {
        [SerializeField] private Mesh SharedMesh;

        public Mesh sharedMesh
        {
            get { return SharedMesh; }
            set { SharedMesh = value; }
        }
    }

    public enum LODFadeMode
    {
        None = 0,
        CrossFade = 1
    }

    /// <summary>
    /// One level of detail: the renderers shown while the group's screen height stays above
    /// screenRelativeTransitionHeight.
    /// </summary>
    [Serializable]
    public struct LOD
    {
        public float screenRelativeTransitionHeight;

        public float fadeTransitionWidth;

        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
            fadeTransitionWidth = 0f;
        }
    }

    /// <summary>
    /// Switches between levels of detail by screen size; the stand-in only keeps the levels and
    /// the group's local size and reference point.
    /// </summary>
    public class LODGroup : Component
    {
        [SerializeField] private LOD[] Lods = new LOD[0];

        [SerializeField] private float Size = 1f;

        [SerializeField] private Vector3 LocalReferencePoint;

        [SerializeField] private LODFadeMode FadeMode;

        [SerializeField] private bool AnimateCrossFading;

        public int lodCount
        {
            get { return Lods.Length; }
        }

        public float size
        {
            get { return Size; }
            set { Size = value; }
        }

        public Vector3 localReferencePoint
        {
            get { return LocalReferencePoint; }
            set { LocalReferencePoint = value; }
        }

        public LODFadeMode fadeMode
        {
            get { return FadeMode; }
            set { FadeMode = value; }
        }

        public bool animateCrossFading
        {
            get { return AnimateCrossFading; }
            set { AnimateCrossFading = value; }
        }

        public LOD[] GetLODs()
        {
            LOD[] copy = new LOD[Lods.Length];
            for (int i = 0; i < Lods.Length; i++)
            {
                copy[i] = Lods[i];
                copy[i].renderers = Lods[i].renderers == null ? new Renderer[0] : (Renderer[])Lods[i].renderers.Clone();
            }
            return copy;
        }

        /// <summary>
        /// Levels are stored as given; Unity logs an error and rejects the levels when a level's
        /// transition height is not below that of the level before it.
        /// </summary>
        public void SetLODs(LOD[] lods)
        {
            Lods = new LOD[lods.Length];
            for (int i = 0; i < lods.Length; i++)
            {
                Lods[i] = lods[i];
                Lods[i].renderers = lods[i].renderers == null ? new Renderer[0] : (Renderer[])lods[i].renderers.Clone();
            }
        }

        /// <summary>
        /// Fits the size and reference point to the renderers of all levels: the size is the
        /// largest side of their box in the group's local space.
        /// </summary>
        public void RecalculateBounds()
        {
            bool any = false;
            Bounds local = new Bounds();
            foreach (LOD lod in Lods)
            {
                if (lod.renderers == null)
                {
                    continue;
                }
                foreach (Renderer renderer in lod.renderers)
                {
                    if (renderer == null)
                    {
                        continue;
                    }
                    Bounds world = renderer.bounds;
                    Vector3 min = world.min;
                    Vector3 max = world.max;
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 corner = new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z);
                        Bounds point = new Bounds(transform.InverseTransformPoint(corner), Vector3.zero);
                        if (!any)
                        {
                            local = point;
                            any = true;
                        }
                        else
                        {
                            local.Encapsulate(point);
                        }
                    }
                }
            }
            if (!any)
            {
                return;
            }
            LocalReferencePoint = local.center;
            Size = Math.Max(local.size.x, Math.Max(local.size.y, local.size.z));
        }
    }
}
