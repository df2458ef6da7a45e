/*
 * Lets other code deform a renderer's mesh through a per-renderer copy while the source mesh stays
 * untouched. GetSourceVertices, GetSourceNormals and GetSourceTangents read the source.
 * GetModifiedVertices and ApplyModifiedVertices reach the editable copy through GetMeshToModify,
 * which picks it by renderer type: a clone placed on the MeshFilter when OverrideMeshFilter is
 * set, otherwise the MeshRenderer's additionalVertexStreams mesh, or a clone set as a
 * SkinnedMeshRenderer's shared mesh. Because the fields are serialized, the binding and the cached
 * mesh persist with the component. Reset restores the source meshes, and OnDestroy also frees any
 * cloned cache.
 */
using System;
using PC.TerrainGrid;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Serialization;
using UnityEngine.VFX;
using IXRANEX;

namespace PC.WorldView
{
    [System.Serializable]
    public class PCMeshModificatorController : SerializedMonoBehaviour
    {
        [SerializeField] private bool DrawGizmos;
        
        [SerializeField] public Mesh SourceMesh;
        [SerializeField] public Renderer Renderer;
        [SerializeField] public MeshFilter MeshFilter;
        [SerializeField] private MeshRenderer MeshRenderer;
        [SerializeField] private SkinnedMeshRenderer SkinnedMeshRenderer;
        [SerializeField] private Mesh CachedMesh;
        [SerializeField] private bool Initialized = false;
        
        /// <summary>
        /// Latches to false once the renderer or source mesh is missing; after that, Reset and
        /// IsAlive treat the component as inert.
        /// </summary>
        [SerializeField] private bool Alive = true;

        /// <summary>
        /// When set, a MeshRenderer gets a full mesh clone on its MeshFilter instead of an
        /// additional vertex stream.
        /// </summary>
        [SerializeField] private bool OverrideMeshFilter = false;
        
        public bool WasInitialized => Initialized;

        public bool IsAlive()
        {
            if (!Alive) return false;
            
            if (Renderer == null || SourceMesh == null)
            {
                Alive = false;
            }

            return Alive;
        }

        private void FreeCachedMesh()
        {
            // Instantiate appends (Clone) to names, so only meshes created here are destroyed. A
            // mesh under any other name is neither destroyed nor cleared from CachedMesh.
            if (CachedMesh && CachedMesh.name.Contains("(Clone)"))
            {
                DestroyImmediate(CachedMesh);
                CachedMesh = null;
            }
        }

        public void Initialize(Renderer renderer, Mesh sourceMesh, MeshFilter meshFilter)
        {
            if (!Initialized)
            {
                Renderer = renderer;
                MeshFilter = meshFilter;

                if (Renderer is MeshRenderer meshRenderer)
                {
                    MeshRenderer = meshRenderer;
                }
                else if (Renderer is SkinnedMeshRenderer skinnedMeshRenderer)
                {
                    SkinnedMeshRenderer = skinnedMeshRenderer;
                }
                
                SourceMesh = sourceMesh;
                Initialized = true;
                // Alive is computed here only on the first call, since every later call is
                // ignored.
                Alive = Renderer != null && SourceMesh != null;
            }
        }

        private bool IsAnInstance()
        {
            return true;
        }

        private void OnDestroy()
        {
            // When this check passes, the renderer is pointed back at its source by Reset before
            // the cloned mesh is destroyed.
            if (!PCGameController.CanExecuteOnDestroyMethod(this))
                return;
            
            Reset();
            FreeCachedMesh();
        }

        public void Reset()
        {
            if (!IsAlive()) return;
            
            if (MeshRenderer)
            {
                if (MeshRenderer.additionalVertexStreams != null)
                {
                    FreeCachedMesh();
                    CachedMesh = MeshRenderer.additionalVertexStreams;
                    // Detaching the stream makes the MeshRenderer draw its MeshFilter mesh
                    // unmodified again.
                    MeshRenderer.additionalVertexStreams = null;
                }

                if (MeshFilter && SourceMesh)
                {
                    MeshFilter.sharedMesh = SourceMesh;
                }
            }
            else if (SkinnedMeshRenderer && SkinnedMeshRenderer.sharedMesh != null)
            {
                SkinnedMeshRenderer.sharedMesh = SourceMesh;
            }
        }

        public Vector3[] GetModifiedVertices()
        {
            var meshToChange = GetMeshToModify();
            // Returns null when no editable mesh exists, for example when OverrideMeshFilter is
            // set but there is no MeshFilter.
            if (!meshToChange) return null;
            
            TryToInitializeIfNeeded(meshToChange);
            
            if (meshToChange.vertexCount > 0)
            {
                // Pairs with ApplyModifiedVertices, which accepts only an array of this same
                // length.
                return meshToChange.vertices;
            }

            return null;
        }
        
        public Vector3[] GetSourceVertices()
        {
            if (SourceMesh == null)
                return null;
            
            if (SourceMesh.vertexCount > 0)
            {
                return SourceMesh.vertices;
            }

            return null;
        }
        
        public Vector3[] GetSourceNormals()
        {
            if (SourceMesh == null)
                return null;
            
            if (SourceMesh.vertexCount > 0)
            {
                return SourceMesh.normals;
            }

            return null;
        }
        
        public Vector4[] GetSourceTangents()
        {
            if (SourceMesh == null)
                return null;
            
            if (SourceMesh.vertexCount > 0)
            {
                return SourceMesh.tangents;
            }

            return null;
        }
        
        public void ApplyModifiedVertices(Vector3[] modifiedVertices, Vector3[] modifiedNormals = null, Vector4[] modifiedTangents = null)
        {
            var meshToChange = GetMeshToModify();
            if (!meshToChange) return;
            
            TryToInitializeIfNeeded(meshToChange);

            var vertexCount = meshToChange.vertexCount;
            // A length mismatch skips the write entirely; for example, 500 vertices passed for a
            // 480-vertex mesh change nothing.
            if (vertexCount > 0 && vertexCount == modifiedVertices.Length)
            {
                meshToChange.SetVertices(modifiedVertices);
                if (modifiedNormals != null)
                {
                    meshToChange.SetNormals(modifiedNormals);
                }
                if (modifiedTangents != null)
                {
                    meshToChange.SetTangents(modifiedTangents);
                }

                // Bounds are recomputed so culling follows the moved vertices.
                meshToChange.RecalculateBounds();
                meshToChange.MarkModified();
            }
        }

        private Mesh GetMeshToModify()
        {
            Mesh meshToModify = null;
            
            if (MeshRenderer)
            {
                if (OverrideMeshFilter)
                {
                    if (MeshFilter)
                    {
                        if (CachedMesh == null)
                        {
                            CreateCacheMesh();
                        }
                        
                        meshToModify = CachedMesh;

                        // Assigned only when different, so repeated calls don't reassign the same
                        // mesh.
                        if (CachedMesh != MeshFilter.sharedMesh)
                        {
                            MeshFilter.sharedMesh = CachedMesh;
                        }
                    }
                }
                else
                {
                    // An existing stream mesh on the renderer is edited in place rather than
                    // replaced.
                    meshToModify = MeshRenderer.additionalVertexStreams;
                    
                    if (meshToModify == null)
                    {
                        if (CachedMesh == null)
                        {
                            CreateCacheMesh();
                        }

                        meshToModify = CachedMesh;
                        MeshRenderer.additionalVertexStreams = CachedMesh;
                    }
                }
            }
            else if (SkinnedMeshRenderer)
            {
                if (CachedMesh == null)
                {
                    CreateCacheMesh();
                }

                SkinnedMeshRenderer.sharedMesh = meshToModify = CachedMesh; 
            }

            return meshToModify;
        }

        private void CreateCacheMesh()
        {
            FreeCachedMesh();
            
            // Without a renderer or source the result is an empty mesh named "Mesh(Clone)" so
            // FreeCachedMesh will destroy it; otherwise the source is cloned.
            if (Renderer == null || SourceMesh == null)
            {
                CachedMesh = new Mesh();
                CachedMesh.name = "Mesh(Clone)";

                if (SourceMesh == null)
                {
                    Debug.LogError($"{name} - Renderer == null || SourceMesh == null!");
                }
            }
            else
            {
                if (!SourceMesh.isReadable)
                {
                    Debug.LogError($"{name} - {Renderer.transform.parent} - {SourceMesh} from {Renderer} isn't Readable!");
                }

                // Clones the full source, so with OverrideMeshFilter the copy can fully stand in
                // for the MeshFilter mesh.
                CachedMesh = Instantiate(SourceMesh);
            }
        }

        private void TryToInitializeIfNeeded(Mesh additionalVertexStreamsRef)
        {
            // Only a MeshRenderer's empty mesh is filled, such as a stream mesh that exists but
            // has no vertices; cloned meshes already carry the source vertices.
            if (MeshRenderer && additionalVertexStreamsRef && additionalVertexStreamsRef.vertexCount <= 0)
            {
                if (!SourceMesh.isReadable)
                {
                    Debug.LogError($"{name} - {Renderer.transform.parent} - {SourceMesh} from {Renderer} isn't Readable!");
                    return;
                }

                additionalVertexStreamsRef.SetVertices(SourceMesh.vertices);
                additionalVertexStreamsRef.RecalculateBounds();
                additionalVertexStreamsRef.MarkModified();
            }
        }
    }
}
