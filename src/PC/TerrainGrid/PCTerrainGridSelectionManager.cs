using System;
using PC.UI;
using PC.Extensions;
using PC.Utils;
using UnityEngine;
using IXRANEX;

namespace PC.TerrainGrid
{
    [CreateAssetMenu(fileName = "PCTerrainGridSelectionManager", menuName = "PC/TerrainGridSelectionManager")]
    public class PCTerrainGridSelectionManager : PCManagerWithState<PCTerrainGridSelectionManagerState>
    {
        #region --Events--

        /// <summary>
        /// Event for when new selection is made
        /// </summary>
        public event Action OnNewSelection;

        #endregion

        #region --Unity methods--

        /// <summary>
        /// All selection data lives in RuntimeState, so every accessor goes through here.
        /// </summary>
        private PCTerrainGridSelectionManagerState GetState()
        {
            return RuntimeState;
        }

        /// <summary>
        /// Initializes the class.
        /// </summary>
        public void Initialize()
        {
            // Must run before NotifyCoordinatesSelected, which calls Equals and Setup on the
            // stored coordinates.
            var state = GetState();
            state.Initialize();
        }

        #endregion

        #region --Event Dispatcher Methods--

        /// <summary>
        /// Notifies when object has been selected, it is a part of the cluster
        /// </summary>
        /// <param name="tile">Target Tile</param>
        public void NotifyClusterSelected(PCTerrainGridTile tile)
        {
            var state = GetState();
            var lastTile = state.LastSelectedTile;
            var bothTilesAreNull = tile == null && lastTile == null;
            
            // Don't update target if both tiles are null
            if (bothTilesAreNull)
            {
                return;
            }
            
            // New values
            if (lastTile != tile)
            {
                state.LastSelectedTile = tile;
                OnNewSelection?.Invoke();
            }
        }

        /// <summary>
        /// Notifies when object has been selected.
        /// </summary>
        /// <param name="coordinates">Target Coordinates</param>
        public void NotifyCoordinatesSelected(PCWorldObjectGridCoords coordinates)
        {
            var state = GetState();
            var lastSelectedGridCoords = state.LastSelectedGridCoords;
            var bothCoordinatesAreNull = coordinates == null && lastSelectedGridCoords == null;
            
            // Don't update target if both coordinates are null
            if (bothCoordinatesAreNull)
            {
                return;
            }
            
            // Selection cleared
            if (coordinates == null)
            {
                state.LastSelectedGridCoords = null;
                OnNewSelection?.Invoke();
                return;
            }

            // Nothing stored after a clear: the state makes its own instance again and copies
            // the caller's coordinates into it, never keeping the caller's instance.
            if (lastSelectedGridCoords == null)
            {
                state.Initialize();
                state.LastSelectedGridCoords.Setup(coordinates);
                OnNewSelection?.Invoke();
                return;
            }
            
            // Coordinate has been updated
            if (!coordinates.Equals(lastSelectedGridCoords))
            {
                // The stored instance is reused and refilled via Setup instead of being replaced,
                // so references returned earlier by LastSelectedGridCoords see the new values.
                lastSelectedGridCoords.Setup(coordinates);
                OnNewSelection?.Invoke();
            }
        }

        #endregion

        #region -- Getter/Setter methods --

        /// <summary>
        /// Returns the last selected tile
        /// </summary>
        public PCTerrainGridTile LastSelectedTile()
        {
            var state = GetState();
            return state.LastSelectedTile;
        }

        /// <summary>
        /// Returns the last selected grid coordinates
        /// </summary>
        public PCWorldObjectGridCoords LastSelectedGridCoords()
        {
            var state = GetState();
            return state.LastSelectedGridCoords;
        }
        
        #endregion

        #region --Static methods--

        /// <summary>
        /// Creates a RigidBody for the given game object
        /// </summary>
        /// <param name="targetObject">The target object to create collider for</param>
        public static Rigidbody TryCreateRigidBodyForObject(GameObject targetObject)
        {
            // Kinematic without gravity, so the body is moved only by code and never by physics.
            var rigidBody = targetObject.GetOrAddComponent<Rigidbody>();
            targetObject.transform.tag = "target";
            rigidBody.useGravity = false;
            rigidBody.isKinematic = true;
            return rigidBody;
        }
        
        /// <summary>
        /// Creates a MeshCollider for the given MeshRenderer
        /// </summary>
        /// <param name="meshRenderer">The target object to create collider for</param>
        public static MeshCollider TryCreateMeshColliderForRenderer(MeshRenderer meshRenderer)
        {
            // Error!
            if (!meshRenderer)
            {
                return null;
            }

            // Can't create mesh collider -> Exit early
            if (!CanCreateMeshColliderForRenderer(meshRenderer, out var shouldBeConvex))
            {
                return null;
            }
            
            // An existing MeshCollider is returned as found, and its convex flag is not changed.
            var meshCollider = meshRenderer.gameObject.GetComponent<MeshCollider>();

            // Collider is null!
            if (!meshCollider)
            {
                meshCollider = meshRenderer.gameObject.AddComponent<MeshCollider>();

                // Convex is only set on colliders created here.
                if (shouldBeConvex)
                {
                    meshCollider.convex = true;
                }
            }
            
            // Make sure tag is target
            meshRenderer.transform.tag = "target";
            return meshCollider; 
        }
        
        /// <summary>
        /// Returns whether we can create a mesh collider for the given MeshRenderer
        /// </summary>
        /// <param name="meshRenderer">The mesh renderer</param>
        /// <returns>Whether we can create a MeshCollider</returns>
        public static bool CanCreateMeshColliderForRenderer(MeshRenderer meshRenderer, out bool shouldBeConvex)
        {
            // Defaults to convex; only the flat or 4-vertex cases below clear it.
            shouldBeConvex = true;
            
            // Error!
            if (!meshRenderer)
            {
                return false;
            }

            // Object name is "xxx_LODx"
            var objectName = meshRenderer.name;
            // Strips the last character before matching, so "Rock_LOD1" is skipped but
            // "Rock_LOD12" or "Rock_LOD" is not; a name shorter than one character would throw.
            var objectNameEndsWithLod = objectName.Substring(0, objectName.Length - 1).EndsWith("_LOD");

            // Don't create mesh collider for LoD objects
            if (objectNameEndsWithLod)
            {
                return false;
            }
            
            // Without a MeshFilter or shared mesh the vertex checks are skipped and shouldBeConvex
            // stays true.
            var meshFilter = meshRenderer.GetComponent<MeshFilter>();

            if (meshFilter && meshFilter.sharedMesh)
            {
                // We can't create mesh colliders for meshes with less than 4 vertices
                if (meshFilter.sharedMesh.vertexCount < 4)
                {
                    return false;
                }

                // We can still create a mesh collider if it has 4 vertices
                if (meshFilter.sharedMesh.vertexCount == 4)
                {
                    shouldBeConvex = false;
                }
                else
                {
                    var size = meshFilter.sharedMesh.bounds.size;
                
                    // We can still create a mesh collider if there is 0 volume or depth
                    if (size.x <= 0.0001f || size.y <= 0.0001f || size.z <= 0.0001f)
                    {
                        shouldBeConvex = false;
                    }
                }
            }
            
            // We can't create mesh collider for renderers using transparent materials
            var isTransparentMaterial = IsTransparentMeshRenderer(meshRenderer);

            return !isTransparentMaterial;
        }

        /// <summary>
        /// Returns whether the given renderer has a transparent material or not
        /// </summary>
        /// <param name="meshRenderer">The mesh renderer</param>
        public static bool IsTransparentMeshRenderer(MeshRenderer meshRenderer)
        {
            // Invalid renderer/mesh
            if (!meshRenderer)
            {
                return false;
            }

            var gameObject = meshRenderer.gameObject;

            // Uses TransparentFX layer for Transparent colliders
            if (gameObject.layer == 1)
            {
                return true;
            }

            // No materials
            if (meshRenderer.sharedMaterials.Length == 0)
            {
                return false;
            }

            // Only the first shared material is checked; later slots are ignored.
            var material = meshRenderer.sharedMaterials[0];

            if (material)
            {
                // Material is Transparent
                if (material.HasProperty(ShaderPropertyIDs.SurfaceType) && material.GetInt(ShaderPropertyIDs.SurfaceType)
                    == 1)
                {
                    return true;
                }

                // Material has alpha clipping
                if (material.IsKeywordEnabled(ShaderPropertyIDs.ALPHATEST_ON_KEYWORD))
                {
                    // If they have the use shadow threshold active, they can create mesh colliders
                    // Typically used for vegetation elements etc.
                    var useShadowThresholdActive = material.HasProperty(ShaderPropertyIDs.UseShadowThreshold)
                        && !material.GetFloat(ShaderPropertyIDs.UseShadowThreshold).IsAlmostEqual(0);
                    return !useShadowThresholdActive;
                }
            }
            
            return false;
        }
        
        #endregion
    }
}
