/*
 * Tints a renderer's mesh with one vertex color by writing per-vertex colors into a per-renderer
 * mesh. For a MeshRenderer the colors go into additionalVertexStreams: an existing stream mesh is
 * reused, or else an empty cached mesh is used and gets its vertices copied from the source. For a
 * SkinnedMeshRenderer, a clone of the source becomes the shared mesh. Initialize must run first to
 * bind the renderer and source. SetColor then reaches the mesh through GetMeshToColor,
 * TryToInitializeIfNeeded and ApplyNewColorToMesh, while Reset paints white and restores the
 * original setup. A static color buffer is shared by every instance.
 */
using System;
using Sirenix.Utilities;
using UnityEngine;
using IXRANEX;
using Object = UnityEngine.Object;

namespace PC.WorldView
{
    [Serializable, JsonIgnoreSerialization]
    public class PCChangeMeshColor
    {
        public Color Color = Color.white;
        
        public Mesh SourceMesh;
        public Renderer Renderer;
        
        private MeshRenderer MeshRenderer;
        private SkinnedMeshRenderer SkinnedMeshRenderer;
        
        private Mesh CachedMesh;
        
        private bool Initialized;

        /// <summary>
        /// IsAlive latches this to false once the renderer or source mesh is gone, and nothing sets
        /// it back to true.
        /// </summary>
        private bool Alive = true;
        
        public bool Active = false;

        /// <summary>
        /// Records whether the MeshRenderer already had a stream mesh at Initialize, so Reset only
        /// detaches streams that this class attached.
        /// </summary>
        private bool HasVertexStreamsBefore;

        /// <summary>
        /// Shared scratch buffer that grows to the largest vertex count seen and never shrinks. It
        /// is cleared on subsystem registration so it does not carry over between play sessions.
        /// </summary>
        private static Color[] ColorsToOverrideListTEMP = null;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticFieldsOnGameStart()
        {
            ColorsToOverrideListTEMP = null;
        }
        
        public bool WasInitialized => Initialized;

        public bool IsAlive()
        {
            if (!Alive)
            {
                return false;
            }
            
            if (!Renderer || !SourceMesh)
            {
                Alive = false;
            }

            return Alive;
        }

        public void Initialize(Renderer renderer, Mesh sourceMesh)
        {
            if (!Initialized)
            {
                // Starting from white means a later SetColor(Color.white) changes nothing until
                // some other color has been applied.
                Color = Color.white;
                Renderer = renderer;
                
                if (Renderer is MeshRenderer meshRenderer)
                {
                    MeshRenderer = meshRenderer;
                    HasVertexStreamsBefore = MeshRenderer.additionalVertexStreams != null;
                }
                else if (Renderer is SkinnedMeshRenderer skinnedMeshRenderer)
                {
                    SkinnedMeshRenderer = skinnedMeshRenderer;
                }
                
                SourceMesh = sourceMesh;
                Initialized = true;
            }
        }

        public void Reset()
        {
            if (IsAlive())
            {
                if (!MeshRenderer.SafeIsUnityNull() && !MeshRenderer.additionalVertexStreams.SafeIsUnityNull())
                {
                    // Adopts the current stream mesh as the cache, so it can be reused if coloring
                    // resumes after the streams are detached below.
                    CachedMesh = MeshRenderer.additionalVertexStreams;
                    SetColor(Color.white);
                    
                    if (!HasVertexStreamsBefore)
                    {
                        MeshRenderer.additionalVertexStreams = null;
                    }
                }
                else if (!SkinnedMeshRenderer.SafeIsUnityNull() && !SkinnedMeshRenderer.sharedMesh.SafeIsUnityNull())
                {
                    SetColor(Color.white);
                    // Puts the untouched source back; the tinted clone stays in CachedMesh for the
                    // next SetColor.
                    SkinnedMeshRenderer.sharedMesh = SourceMesh;
                }
            }
        }

        public void SetColor(Color newColor)
        {
            // Equal colors skip all mesh work; for example, calling SetColor(red) twice writes the
            // colors only once.
            if (IsAlive() && !Color.Equals(newColor))
            {
                Color = newColor;
                Change();
            }
        }
        
        private void Change()
        {
            var meshToChange = GetMeshToColor();
            TryToInitializeIfNeeded(meshToChange);
            ApplyNewColorToMesh(meshToChange);
        }

        private Mesh GetMeshToColor()
        {
            Mesh meshToChange = null;
            
            if (!MeshRenderer.SafeIsUnityNull())
            {
                meshToChange = MeshRenderer.additionalVertexStreams;
                
                if (meshToChange.SafeIsUnityNull())
                {
                    if (CachedMesh.SafeIsUnityNull())
                    {
                        CreateCacheMesh();
                    }

                    MeshRenderer.additionalVertexStreams = meshToChange = CachedMesh; 
                }
            }
            else if (!SkinnedMeshRenderer.SafeIsUnityNull())
            {
                if (CachedMesh.SafeIsUnityNull())
                {
                    CreateCacheMesh();
                }
                
                SkinnedMeshRenderer.sharedMesh = meshToChange = CachedMesh;
            }

            return meshToChange;
        }

        private void CreateCacheMesh()
        {
            // A MeshRenderer's stream mesh only needs vertex data, so it starts empty and
            // TryToInitializeIfNeeded copies in the source vertices. A skinned renderer needs a
            // full clone to render.
            if (!MeshRenderer.SafeIsUnityNull() || SourceMesh.SafeIsUnityNull())
            {
                CachedMesh = new Mesh();
            }
            else
            {
                if (!SourceMesh.isReadable)
                {
                    Debug.LogError($"{Renderer.transform.parent} - {SourceMesh} from {Renderer} isn't Readable!");
                }
                
                CachedMesh = Object.Instantiate(SourceMesh);
            }
        }

        private void TryToInitializeIfNeeded(Mesh additionalVertexStreamsRef)
        {
            // An empty stream mesh gets the source vertex positions, so its vertex count matches
            // the source and the colors have somewhere to go.
            if (!MeshRenderer.SafeIsUnityNull() && additionalVertexStreamsRef.vertexCount <= 0)
            {
                if (!SourceMesh.isReadable)
                {
                    Debug.LogError($"{Renderer.transform.parent} - {SourceMesh} from {Renderer} isn't Readable!");
                    return;
                }
                
                additionalVertexStreamsRef.SetVertices(SourceMesh.vertices);
            }
        }

        private void ApplyNewColorToMesh(Mesh additionalVertexStreamsRef)
        {
            var vertexCount = additionalVertexStreamsRef.vertexCount;
            // A mesh still at zero vertices, for example one whose source was unreadable, is left
            // uncolored.
            if (vertexCount > 0)
            {
                FillColorsTempArray(vertexCount);
                // Passing vertexCount limits the write to this mesh even when the shared buffer is
                // longer; for example, 200 entries may be left from a larger mesh while this one
                // has 120.
                additionalVertexStreamsRef.SetColors(ColorsToOverrideListTEMP, 0, vertexCount);
            }
        }
        
        private void FillColorsTempArray(int length)
        {
            TryResizeColorsTempArrayIfNeeded(length);
            ColorsToOverrideListTEMP.FillWithLength(length, Color);
        }

        private void TryResizeColorsTempArrayIfNeeded(int length)
        {
            if (ColorsToOverrideListTEMP == null || ColorsToOverrideListTEMP.Length < length)
            {
                ColorsToOverrideListTEMP = new Color[length];
            }
        }
    }
}
