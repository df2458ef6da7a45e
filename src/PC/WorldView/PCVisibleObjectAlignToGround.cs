/*
 * Conforms a placed object and the content under it to the terrain. UpdateCorners samples a square
 * grid of ground heights and normals across the object's footprint from the terrain grid
 * controller, but only when the object is dirty: moved, rotated, given new subdivisions or new
 * neighbours. Refresh runs UpdateContent only after such a resample. UpdateContent then activates
 * one seeded random child per listed object, bends the meshes of listed objects onto the samples
 * by distance-weighted interpolation, and moves listed objects vertically. The scratch lists and
 * weight buffer are static and shared by all instances; they are reset when play starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModsToolkit;
using PC.TerrainGrid;
using UnityEngine;
using Random = UnityEngine.Random;

namespace PC.WorldView
{
    public class PCVisibleObjectAlignToGround : MonoBehaviour
    {
        public bool DrawGizmos = true;
        /// <summary>
        /// Footprint in tiles, multiplied by the controller's UnitsPerTile to get the world width
        /// along X (x) and the depth along Z (y).
        /// </summary>
        [SerializeField] private Vector2Int _PreferredGridSize = Vector2Int.one;
        [SerializeField] public List<GameObject> ObjectsToFixPosition = new List<GameObject>();
        [SerializeField] public List<GameObject> ObjectsToActivateRandomChild = new List<GameObject>();
        [SerializeField] public List<GameObject> ObjectsToTransformMesh = new List<GameObject>();
        /// <summary>
        /// Each side gets Subdivides+1 samples, so 1 gives a 2×2 corner grid and 3 gives 4×4 = 16
        /// samples. SetNewSubdivides clamps to the same 1..8 range.
        /// </summary>
        [SerializeField, Range(1, 8)] private int Subdivides = 1;
        [SerializeField, Range(0f, 1f)] private float Smoothness = 1f;
        [SerializeField, Range(0f, 1f)] private float SmoothHeightAlignPan = .5f;
        /// <summary>
        /// Samples are stored row by row from the min-X, min-Z corner, with X varying fastest.
        /// GroundCornerNormals holds the matching normal at the same index.
        /// </summary>
        [SerializeField] private Vector3[] GroundCornerPositions = new Vector3[0];
        [SerializeField] private Vector3[] GroundCornerNormals = new Vector3[0];
        [SerializeField] private List<PCVisibleObjectAlignToGround> Neighbors = new List<PCVisibleObjectAlignToGround>();
        /// <summary>
        /// Pose seen by the last CheckIsDirty call; a difference from the current transform marks
        /// the object dirty.
        /// </summary>
        private Vector3 PreviousPosition = Vector3.zero;
        private Quaternion PreviousRotation = Quaternion.identity;
        
        private bool IsSelected = true;
    
        [NonSerialized]
        private bool IsDirty = true;

        [NonSerialized]
        private bool IsPrefabInstance;
        
        /// <summary>
        /// Per-cell height offsets and normals for TransformMeshes. It is cleared whenever the
        /// corners are resampled because every entry is derived from them.
        /// </summary>
        [NonSerialized]
        private Dictionary<Vector2Int,GroundData> GroundDataCache = new Dictionary<Vector2Int,GroundData>();        
        /// <summary>
        /// Scratch buffers shared by all instances, used only inside UpdateCorners and then copied
        /// into the serialized arrays.
        /// </summary>
        private static List<Vector3> GroundCornerPositionsList = new List<Vector3>();
        private static List<Vector3> GroundCornerNormalsList = new List<Vector3>();

        [NonSerialized]
        private static int AssetDirtyAtFrame = -1;
        private static Vector3 ZeroVector = Vector3.zero;
        
        /// <summary>
        /// Runs at subsystem registration when play starts, so static state left over from an
        /// earlier play session in the same domain is dropped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticFieldsOnGameStart()
        {
            AssetDirtyAtFrame = -1;
            GroundCornerPositionsList.Clear();
            GroundCornerNormalsList.Clear();
            GetInterpolatedHeightAndNormalChange_Weights=new float[0];
        }



        private PCTerrainGridController TerrainGridController
        {
            get => PCTerrainGridController.RuntimeOrInEditorInstance;
        }

        public Vector2Int PreferredGridSize
        {
            get => _PreferredGridSize;
        }

        /// <summary>
        /// A value equal to the current one does not mark the object dirty, so passing it does not
        /// force a resample.
        /// </summary>
        public void SetNewSubdivides(int value)
        {
            value = Mathf.Clamp(value, 1, 8);
            if (Subdivides != value)
            {
                Subdivides = value;
                SetIsDirty();
            }
        }

        private void SetIsDirty()
        {
            IsDirty = true;
        }

        /// <summary>
        /// Returns false, so the content steps never take their early return and UpdateCorners
        /// samples the terrain.
        /// </summary>
        private bool IsInPrefabStageOrIsPrefabAsset()
        {
            return false;
        }

        /// <summary>
        /// Marking dirty first makes UpdateCorners resample even when neither the pose nor the
        /// subdivisions changed, so the content is always rebuilt.
        /// </summary>
        public void ForceRefresh()
        {
            SetIsDirty();
            Refresh(-1);
        }

        public void Refresh()
        {
            Refresh(-1);
        }

        /// <summary>
        /// Values of 0 or less keep the current subdivisions. Content is rebuilt only when
        /// UpdateCorners actually resampled.
        /// </summary>
        public void Refresh(int newSubdivisions)
        {
            if (UpdateCorners(newSubdivisions))
            {
                UpdateContent();
            }
        }

        private bool UpdateCorners(int newSubdivisions)
        {
            if (newSubdivisions > 0)
            {
                SetNewSubdivides(newSubdivisions);
            }

            return UpdateCorners();
        }

        /// <summary>
        /// Replaces the neighbour set and marks the object dirty when the set changed. An empty
        /// input clears the list but marks dirty only if neighbours were stored before.
        /// </summary>
        public void UpdateNeighbors(List<PCVisibleObjectAlignToGround> neighbors)
        {
            bool cleared = neighbors.IsNullOrEmpty();
            // When the counts differ the list is emptied here, so the loop below finds the first
            // item missing and stores the whole new list.
            if (cleared || Neighbors.Count != neighbors.Count)
            {
                if (cleared && !Neighbors.IsNullOrEmpty())
                {
                    //list of neighbors could work on not final position, we need to register it anyway IsDirty so later it can be refreshed 
                    SetIsDirty();
                }

                Neighbors.Clear();
                if (cleared)
                {
                    return;
                }
            }

            // With equal counts the list is replaced only if some item is missing. For example,
            // old [A,B] with new [B,C] is replaced and marked dirty, while new [B,A] changes
            // nothing.
            foreach (var neighbor in neighbors)
            {
                if (!Neighbors.Contains(neighbor))
                {
                    Neighbors.Clear();
                    Neighbors.AddRange(neighbors);
                    //list of neighbors could work on not final position, we need to register it anyway IsDirty so later it can be refreshed 
                    SetIsDirty();
                    break;
                }
            }
        }

        /// <summary>
        /// Compares the transform with the pose from the last call, marks dirty on change and
        /// stores the new pose. The dirty flag itself is cleared only by UpdateCorners.
        /// </summary>
        public bool CheckIsDirty()
        {
            Vector3 newPosition = transform.position;
            if (!PreviousPosition.IsAlmostEqual(newPosition))
            {
                SetIsDirty();
                PreviousPosition = newPosition;
            }

            var newRotation = transform.rotation;
            if (PreviousRotation != newRotation)
            {
                SetIsDirty();
                PreviousRotation = newRotation;
            }

            return IsDirty;
        }


        /// <summary>
        /// Returns false without work when clean. Otherwise it clears the flag, rebuilds the sample
        /// grid and the cache, and returns true so that callers update the content.
        /// </summary>
        public bool UpdateCorners()
        {
            CheckIsDirty();
            if (!IsDirty)
            {
                return false;
            }

            IsDirty = false;
            // Terrain is sampled only when this is true, which is whenever
            // IsInPrefabStageOrIsPrefabAsset returns false.
            bool inPrefabStage = !IsInPrefabStageOrIsPrefabAsset();

            var terrainGridController = this.TerrainGridController;
            float unitsPerTile = terrainGridController.UnitsPerTile;
            int gridSizeX = PreferredGridSize.x;
            int gridSizeY = PreferredGridSize.y;
            float gridSizeWidth = unitsPerTile * gridSizeX;
            float gridSizeHeight = unitsPerTile * gridSizeY;

            Vector3 globalTargetPosition = transform.position;
            float gridRatio = (float)gridSizeX / (float)gridSizeY;
            int gridRotation = Mathf.RoundToInt(transform.rotation.eulerAngles.y / 90f);

            int cornersCounter = 0;
            Vector3 globalAveragePosition = Vector3.zero;
            {
                GroundCornerPositionsList.Clear();
                GroundCornerNormalsList.Clear();
                // Stepping by 2 from -Subdivides to +Subdivides yields Subdivides+1 values. For
                // example, Subdivides=2 gives -2, 0 and 2; with a width of 4 that is X offsets of
                // -2, 0 and 2, running edge to centre to edge.
                for (int zSub = -Subdivides; zSub <= Subdivides; zSub += 2)
                {
                    for (int xSub = -Subdivides; xSub <= Subdivides; xSub += 2)
                    {
                        // Offsets are along the world X and Z axes around the object's position;
                        // the object's rotation is not applied.
                        float xPos = gridSizeWidth * (xSub / (float)(2 * Subdivides));
                        float zPos = gridSizeHeight * (zSub / (float)(2 * Subdivides));
                        Vector3 cornerPosition = globalTargetPosition + new Vector3(xPos, 0, zPos);
                        Vector3 groundNormal = Vector3.up;

                        // When not sampling, a corner keeps the object's own height and an up
                        // normal.
                        if (inPrefabStage)
                        {
                            cornerPosition.y = terrainGridController.GetSmoothedTerrainHeightAndNormalAtPosition(cornerPosition, Vector2Int.one, Vector2Int.one, out groundNormal, Smoothness, SmoothHeightAlignPan, 1, false);
                        }

                        GroundCornerPositionsList.Add(cornerPosition);
                        GroundCornerNormalsList.Add(groundNormal);
                        globalAveragePosition += cornerPosition;
                        cornersCounter++;
                    }
                }

                GroundCornerPositions = GroundCornerPositionsList.ToArray();
                GroundCornerNormals = GroundCornerNormalsList.ToArray();
            }

            SmoothWithNeighbors();
            globalAveragePosition /= cornersCounter;
            
            // Cached entries were interpolated from the old corners, so they must go before
            // TransformMeshes runs again.
            GroundDataCache.Clear();
            return true;
        }

        public void SmoothWithNeighbors()
        {
        }


        /// <summary>
        /// Two objects are neighbours only if they line up on X or Z and one of the other object's
        /// exact corners falls inside this object's slightly enlarged footprint, so footprints that
        /// merely touch count.
        /// </summary>
        public bool IsNeighborWith(PCVisibleObjectAlignToGround instance)
        {
            if (instance == null)
            {
                return false;
            }

            Vector3 position1 = transform.position;
            Vector3 position2 = instance.transform.position;
            if (position1.x.IsAlmostEqual(position2.x) || position1.z.IsAlmostEqual(position2.z))
            {
                // The margin lets shared corner points of adjacent footprints, which would sit
                // exactly on the edge, test as inside.
                var corners = GetCorners(true);
                Vector3 position1Corner1 = corners[0];
                Vector3 position1Corner2 = corners[1];
                Vector3 position1Corner3 = corners[2];
                Vector3 position1Corner4 = corners[3];

                var otherObjectCorners = instance.GetCorners(false);
                foreach (var testPoint in otherObjectCorners)
                {
                    if (Math3d.IsPointInRectangle(testPoint, position1Corner1, position1Corner4, position1Corner3, position1Corner2))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the footprint corners flattened to y=0 in the order (-X,-Z), (+X,-Z), (-X,+Z),
        /// (+X,+Z), unrotated.
        /// </summary>
        Vector3[] GetCorners(bool withErrorMargin = false)
        {
            Vector3[] resultCorners = new Vector3[4];
            var terrainGridController = this.TerrainGridController;
            float unitsPerTile = terrainGridController.UnitsPerTile;
            int gridSizeX = PreferredGridSize.x;
            int gridSizeY = PreferredGridSize.y;
            float gridSizeWidth = unitsPerTile * gridSizeX;
            float gridSizeHeight = unitsPerTile * gridSizeY;

            float gridRatio = (float)gridSizeX / (float)gridSizeY;

            float gridSize = 0.5f;
            if (withErrorMargin)
            {
                // For example, gridSizeX=2 gives an error of 0.003, so the corners sit at ±0.503
                // of the width and depth instead of ±0.5.
                float error = 0.002f + 0.0005f * gridSizeX;
                gridSize += error;
            }

            Vector3 globalTargetPosition = transform.position;
            globalTargetPosition.y = 0;

            resultCorners[0] = globalTargetPosition + new Vector3(gridSizeWidth * -gridSize, 0f, gridSizeHeight * -gridSize);
            resultCorners[1] = globalTargetPosition + new Vector3(gridSizeWidth * gridSize, 0f, gridSizeHeight * -gridSize);
            resultCorners[2] = globalTargetPosition + new Vector3(gridSizeWidth * -gridSize, 0f, gridSizeHeight * gridSize);
            resultCorners[3] = globalTargetPosition + new Vector3(gridSizeWidth * gridSize, 0f, gridSizeHeight * gridSize);
            return resultCorners;
        }
        
        /// <summary>
        /// Children are picked before TransformMeshes because it skips inactive renderers, so only
        /// the newly chosen child gets bent.
        /// </summary>
        public void UpdateContent()
        {
            ActivateRandomChildren();
            TransformMeshes();
            FixObjectPositions();
        }


        private void ActivateRandomChildren()
        {
            if (IsInPrefabStageOrIsPrefabAsset())
            {
                return;
            }

            if (ObjectsToActivateRandomChild.Count <= 0)
            {
                return;
            }

            Vector3 globalPos = transform.position;

            // Derives a repeatable seed from the position, so the same spot always picks the same
            // children.
            int randTerrainSize = PCTerrainGridManager.TerrainSizeForRandInitState;
            // The position is shifted by size×100 so it stays positive and is rounded to
            // hundredths; dividing by 100 then keeps whole units. For example, with a size of 10
            // and x=3.456: 100345.6 rounds to 100346, /100 gives 1003 and %10 gives 3.
            int randTerrainPosX = Mathf.RoundToInt(Mathf.Abs((globalPos.x + randTerrainSize * 100) * 100)) / 100 % randTerrainSize;
            int randTerrainPosZ = Mathf.RoundToInt(Mathf.Abs((globalPos.z + randTerrainSize * 100) * 100)) / 100 % randTerrainSize % 123;

            // This reseeds Unity's global Random. Each listed object with more than one child
            // draws once, in list order, so reordering the list changes which children are picked.
            Random.InitState(randTerrainPosX + randTerrainPosZ);

            foreach (var objectToActivateRandomChild in ObjectsToActivateRandomChild)
            {
                ActivateRandomChildInObject(objectToActivateRandomChild);
            }
        }
        
        private void  ActivateRandomChildInObject(GameObject targetObject)
        {
            if (targetObject == null)
            {
                return;
            }

            // The result includes the target itself and all of its descendants, so it is filtered
            // to direct children next.
            Transform[] childs = targetObject.GetComponentsInChildren<Transform>(true);
            if (childs.IsNullOrEmpty())
            {
                return;
            }
            childs=childs.Where(obj => obj.transform.parent == targetObject.transform).ToArray();
            
            int length = childs.Length;
            if (length == 0)
            {
                return;
            }
            
            // A single child is simply activated without drawing, so it consumes no random value.
            int randomActiveChild = 0;
            if (length > 1)
            {
                randomActiveChild = Random.Range(0, length);
            }
            
            for (int i = 0; i < length; i++)
            {
                Transform child = childs[i];
                child.gameObject.TrySetActive(i == randomActiveChild);            }
        }
        
        /// <summary>
        /// Raises every vertex of the enabled renderers under each listed object by the
        /// interpolated ground offset at its world XZ, and tilts its normal toward the ground
        /// normal.
        /// </summary>
        private void TransformMeshes()
        {
            if (IsInPrefabStageOrIsPrefabAsset())
            {
                return;
            }

            if (ObjectsToTransformMesh.Count <= 0)
            {
                return;
            }

            Vector3 UpVector3 = Vector3.up;
            Quaternion IdentityQuaternion = Quaternion.identity;
            float unitsPerTile = TerrainGridController.UnitsPerTile;
            int gridSizeX = PreferredGridSize.x;
            int gridSizeY = PreferredGridSize.y;
            float gridSizeWidth = unitsPerTile * gridSizeX;
            
            Vector3 globalPos = transform.position;
            float currentHeight = globalPos.y;
            // Equals the spacing between adjacent samples, so each corner influences points within
            // one sample step of it.
            float interpolationMaxDistance = gridSizeWidth / Subdivides;
            Vector2Int posKey=  Vector2Int.zero;
            
            // Looks up interpolated ground data through the cache, keyed by half-unit cells, so
            // nearby vertices share one interpolation.
            GroundData TryGetGroundDataForPosition(float globalPositionX, float globalPositionZ)
            {
                // For example, x=3.2 and x=3.4 both give (int)7.4 and (int)7.8, that is 7, and
                // share one entry, while x=3.5 gives 8.
                posKey.Set((int)((globalPositionX+.5f)*2f),(int)((globalPositionZ+.5f)*2f));

                GroundData result;
                if(GroundDataCache.TryGetValue(posKey,out result)) 
                {
                    return result;
                }
                
                // The height is an offset relative to the object's own y, not an absolute terrain
                // height.
                result = new GroundData(GetInterpolatedHeightAndNormalChange(currentHeight, globalPositionX,globalPositionZ, interpolationMaxDistance, out Vector3 normal), normal);
                GroundDataCache.Add(posKey, result);

                return result;
            }
            
            //QuickVerticesModification
            foreach (var objectToTransformMesh in ObjectsToTransformMesh)
            {
                if (objectToTransformMesh == null)
                {
                    continue;
                }

                // Inactive renderers are collected too; the enabled and activeSelf check below
                // filters them.
                var meshRenderers = objectToTransformMesh.GetComponentsInChildren<MeshRenderer>(true);
                for (int k = 0; k < meshRenderers.Length; k++)
                {
                    var meshRenderer = meshRenderers[k];
                    void TransformSingleMesh()
                    {
                        var mrT = meshRenderer.transform;
                        var modificatorController = meshRenderer.gameObject.GetOrAddComponent<PCMeshModificatorController>();
                        void TransformVertices()
                        {
                            var vertices = modificatorController.GetSourceVertices();
                            if (vertices != null)
                            {
                                var normals = modificatorController.GetSourceNormals();
                                for (int i = vertices.Length - 1; i >= 0; i--)
                                {
                                    Vector3 localVertex = vertices[i];
                                    var globalVertex = mrT.TransformPoint(localVertex);
                                    var terrainProps = TryGetGroundDataForPosition(globalVertex.x, globalVertex.z);
                                    Vector3 groundNormal = terrainProps.Normal;
                                    // Adding the offset in world space before converting back
                                    // keeps the change correct under the renderer's scale and
                                    // rotation.
                                    globalVertex.y += terrainProps.Height;
                                    var newLocalVertex = mrT.InverseTransformPoint(globalVertex);

                                    vertices[i] = newLocalVertex;

                                    #region GetNormal

                                    var quaternion = Quaternion.FromToRotation(UpVector3, groundNormal);
                                    var normal = normals[i];

                                    Vector3 globalNormal = mrT.TransformVector(normal);
                                    float normalAngle = Math.Abs(Vector3.Dot(UpVector3, globalNormal));
                                    // The tilt is scaled by how vertical the normal already is. An
                                    // up-facing normal gets the full rotation toward the ground
                                    // normal, a normal at 60° from up (dot 0.5) gets half of it,
                                    // and a sideways wall normal stays unchanged.
                                    quaternion = Quaternion.Slerp(IdentityQuaternion, quaternion, normalAngle);

                                    #endregion GetNormal

                                    normals[i] = mrT.InverseTransformVector(quaternion * globalNormal);
                                }

                                modificatorController.ApplyModifiedVertices(vertices, normals, null);
                            }
                        }

                        // The modificator is initialized once with the shared mesh; later
                        // refreshes reuse it.
                        if (!modificatorController.WasInitialized)
                        {
                            var meshFilter = meshRenderer.GetComponent<MeshFilter>();
                            var mesh = meshFilter?.sharedMesh;

                            modificatorController.Initialize(meshRenderer, mesh, meshFilter);
                        }

                        TransformVertices();
                    }

                    // activeSelf checks only the renderer's own flag, not its parents'.
                    if (meshRenderers[k].enabled && meshRenderers[k].gameObject.activeSelf)
                    {
                        TransformSingleMesh();
                    }
                }
            }
        }

        /// <summary>
        /// Moves each listed object vertically. Inside the sampled footprint it uses the
        /// interpolated offset; outside it uses the raw terrain height.
        /// </summary>
        private void FixObjectPositions()
        {
            if (IsInPrefabStageOrIsPrefabAsset())
            {
                return;
            }
            if(ObjectsToFixPosition.Count<=0)
            {
                return;
            }
            var terrainGridController = TerrainGridController;
            float unitsPerTile = terrainGridController.UnitsPerTile;
            int gridSizeX = PreferredGridSize.x;
            int gridSizeY = PreferredGridSize.y;
            float gridSizeWidth = unitsPerTile * gridSizeX;
            Vector3 globalPos = transform.position;
            
            float interpolationMaxDistance = gridSizeWidth / Subdivides;
            foreach (var objectToFixPosition in ObjectsToFixPosition)
            {
                if (objectToFixPosition == null)
                {
                    continue;
                }

                bool isRuntime = Application.isPlaying;
                Vector3 pos = objectToFixPosition.transform.position;
                if (!IsPointInsideArea(pos))
                {
                    float tileHeight = terrainGridController.GetTerrainHeightAtPosition(pos, false);
                    // Shifts by the terrain height minus the owner's height. For example, terrain
                    // at 5 and an owner at 3 lift the object by 2.
                    pos.y += tileHeight - globalPos.y;
                 }
                else
                {
                    pos.y += GetInterpolatedHeightChange(globalPos.y, pos, interpolationMaxDistance);
                }

                objectToFixPosition.transform.position = pos;
            }
        }


        /// <summary>
        /// Tests XZ containment against the four outer samples. It returns false before any corners
        /// exist.
        /// </summary>
        private bool IsPointInsideArea(Vector3 globalPosition)
        {
            int cornersCount = GroundCornerPositions.Length;
            if (cornersCount > 0)
            {
                // Samples per row. For example, 9 samples give 3 per row and the outer corners at
                // indices 0, 2, 6 and 8.
                int linePointsCount= Mathf.RoundToInt(Mathf.Sqrt(cornersCount));
                Vector3 t1Position = GroundCornerPositions[0];
                Vector3 t2Position = GroundCornerPositions[linePointsCount - 1];
                Vector3 t3Position = GroundCornerPositions[cornersCount - linePointsCount];
                Vector3 t4Position = GroundCornerPositions[cornersCount-1];

                // All points are flattened so that only X and Z decide containment.
                globalPosition.y = t1Position.y = t2Position.y = t3Position.y = t4Position.y = 0;
                return Math3d.IsPointInRectangle(globalPosition, t1Position, t4Position, t3Position, t2Position);
            }

            return false;
        }

        private float GetInterpolatedHeightChange(float defaultPosHeight, Vector3 globalPosition, float maxDistance)
        {
            return GetInterpolatedHeightAndNormalChange(defaultPosHeight,globalPosition.x, globalPosition.z,maxDistance, out _);
        }

        static float[] GetInterpolatedHeightAndNormalChange_Weights=new float[0];
        /// <summary>
        /// Returns the weighted average of the sample heights minus defaultPosHeight, plus a
        /// matching weighted normal. Each sample's weight falls linearly from 1 at the point to 0
        /// at maxDistance.
        /// </summary>
        private float GetInterpolatedHeightAndNormalChange(float defaultPosHeight, float globalPositionX,float globalPositionZ, float maxDistance, out Vector3 normal)
        {
            float weightedGlobalHeight;
            Vector3 weightedGlobalNormal;

            int cornersCount = GroundCornerPositions.Length;
            float weightsSum=0;
            void CalculateWeightForCorners()
            {
                // The static buffer only grows and is shared by all instances, so it may be longer
                // than cornersCount.
                if (GetInterpolatedHeightAndNormalChange_Weights.Length < cornersCount)
                {
                    GetInterpolatedHeightAndNormalChange_Weights = new float[cornersCount];
                }
                
                float xDistance = 0f;
                float zDistance = 0f;
                float distance = 0f;
                float weight = 0f;
                for (int i = cornersCount-1; i >= 0; i--)
                {
                    Vector3 GroundCornerPosition = GroundCornerPositions[i];
                    xDistance = globalPositionX - GroundCornerPosition.x;
                    zDistance = globalPositionZ - GroundCornerPosition.z;
                    // For example, at the centre of a 4×4 footprint with Subdivides=1 (maxDistance
                    // 4), each corner is 2.83 away, giving a weight of 0.293. The four weights are
                    // equal, so the result is the plain mean of the corner offsets.
                    distance = (float)Math.Sqrt(xDistance * xDistance + zDistance * zDistance) / maxDistance;
                    if (distance > 1f)
                    {
                        distance = 1f;
                    }

                    weight = 1f - distance;
                    GetInterpolatedHeightAndNormalChange_Weights[i] = weight;
                    weightsSum+=weight;
                }
            }
            void UpdateHeightAndNormalVariable()
            {
                for (int i = cornersCount-1; i >= 0; i--)
                {
                    Vector3 GroundCornerPosition = GroundCornerPositions[i];
                    Vector3 GroundCornerNormal = GroundCornerNormals[i];
                    float weight = GetInterpolatedHeightAndNormalChange_Weights[i];
                    weight /= weightsSum;
                    weightedGlobalHeight += (GroundCornerPosition.y - defaultPosHeight) * weight;
                    weightedGlobalNormal.x += GroundCornerNormal.x * weight;
                    weightedGlobalNormal.y += GroundCornerNormal.y * weight;
                    weightedGlobalNormal.z += GroundCornerNormal.z * weight;
                }
            }
            CalculateWeightForCorners();
            // When no sample is within maxDistance all weights are 0; the sum is set to 1 to avoid
            // dividing by zero, so the result is a height of 0 and a zero normal.
            if (weightsSum == 0)
            {
                weightsSum = 1;
            }
            // Both accumulators must be definitely assigned before the local function that adds to
            // them is called.
            weightedGlobalHeight = 0;
            weightedGlobalNormal = ZeroVector;
            UpdateHeightAndNormalVariable();
            
            normal = weightedGlobalNormal;
            return weightedGlobalHeight;
        }


        /// <summary>
        /// Cached result of one interpolation: the height offset relative to the owner's y and the
        /// blended ground normal.
        /// </summary>
        private class GroundData
        {
            public float Height;
            public Vector3 Normal;

            public GroundData(float height, Vector3 normal)
            {
                Height = height;
                Normal = normal;
            }
        }
    }
}
