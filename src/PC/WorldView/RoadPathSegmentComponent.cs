/*
 * MonoBehaviour for one placed segment of a road path. It keeps the segment data and asset it was
 * built from, and Rebuild spawns or reuses a single child object that represents that asset at a
 * snapped position and rotation. Depending on the asset type, that child is a road block, a
 * resource block, a building block, or an instance of a plain prefab. Changes in position,
 * rotation, source or decoration visibility set a dirty flag, which TryUpdateDeposits consumes.
 * Initilize or Setup must supply the parent, data and asset before Rebuild does anything, and
 * FixObjectsRotation then adjusts the spawned children against their neighbors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Logistics;
using PC.TerrainGrid;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using IXRANEX;
using Object = UnityEngine.Object;
using UnityExtensions = Sirenix.Utilities.UnityExtensions;

namespace PC.WorldView
{
    public class RoadPathSegmentComponent : SerializedMonoBehaviour
    {
        [SerializeField]
        private RoadPathComponent ParentRoadPathComponent;

        [SerializeField]
        public List<GameObject> SpawnedObjects = new List<GameObject>();

        [SerializeField]
        public List<GameObject> SpawnedDecorations = new List<GameObject>();

        [SerializeField]
        private RoadPathSegmentData SourceSegmentData;

        [SerializeField]
        private Object SourceSegmentAsset;

        [SerializeField]
        public int PreferredRotationIndex;

        [field: SerializeField]
        public bool IsExpand { get; private set; }

        /// <summary>
        /// Dirty flag set by MarkToRefreshDeposits and cleared by UpdateDeposits. It is not
        /// serialized, so it starts false after load.
        /// </summary>
        [NonSerialized]
        private bool DoUpdateDeposits;

        [NonSerialized]
        public Vector3[] Vertices;

        [NonSerialized]
        public Rect AreaRect;

        public RoadPathComponent GetParentRoadPathComponent()
        {
            return this.ParentRoadPathComponent;
        }

        public RoadPathSegmentData GetSourceSegmentData()
        {
            return this.SourceSegmentData;
        }

        /// <summary>
        /// Without source data, the segment reports no joining. The getters below then fall back to
        /// a width and length of 1 tile and an edge distance of 0.
        /// </summary>
        public bool ShouldJoinWithOtherSegments()
        {
            if (this.SourceSegmentData == null)
            {
                return false;
            }

            return this.SourceSegmentData.JoinWithOtherSegments;
        }

        public int GetDistanceToRoadEdge()
        {
            if (this.SourceSegmentData == null)
            {
                return 0;
            }

            return this.SourceSegmentData.DistanceToRoadEdge;
        }

        public int GetWidth()
        {
            if (this.SourceSegmentData == null)
            {
                return 1;
            }

            return this.SourceSegmentData.GetWidth();
        }

        public int GetLength()
        {
            if (this.SourceSegmentData == null)
            {
                return 1;
            }

            return this.SourceSegmentData.GetLength();
        }

        public Object GetSourceSegmentAsset()
        {
            return this.SourceSegmentAsset;
        }

        public void MarkToRefreshDeposits()
        {
            this.DoUpdateDeposits = true;
        }

        /// <summary>
        /// sourceSegmentData must be non-null, because its SegmentAsset is read here. The asset is
        /// captured at this moment; if the data later points at another asset, Rebuild returns
        /// false until this method is called again.
        /// </summary>
        public void Initilize(
            RoadPathComponent parentRoadPathComponent,
            RoadPathSegmentData sourceSegmentData,
            bool isExpand)
        {
            ParentRoadPathComponent = parentRoadPathComponent;
            SourceSegmentData = sourceSegmentData;
            SourceSegmentAsset = sourceSegmentData.SegmentAsset;
            IsExpand = isExpand;
        }

        /// <summary>
        /// Copies the identity of another segment instance onto this one, and ignores a null or
        /// destroyed source. The deposits flag is raised only when the data or the asset differs.
        /// SpawnedObjects and PreferredRotationIndex keep their values. SpawnedDecorations is
        /// assigned by reference, so both components then share one list.
        /// </summary>
        public void Setup(RoadPathSegmentComponent sourceSegment)
        {
            if (!sourceSegment)
            {
                return;
            }

            if (SourceSegmentData != sourceSegment.SourceSegmentData
                || SourceSegmentAsset != sourceSegment.SourceSegmentAsset)
            {
                MarkToRefreshDeposits();
            }
            
            this.ParentRoadPathComponent = sourceSegment.ParentRoadPathComponent;
            this.SourceSegmentData = sourceSegment.SourceSegmentData;
            this.SourceSegmentAsset = sourceSegment.SourceSegmentAsset;
            this.SpawnedDecorations = sourceSegment.SpawnedDecorations;
            this.IsExpand = sourceSegment.IsExpand;
        }

        /// <summary>
        /// Returns false without touching anything when the parent, asset or data is missing, or
        /// when the data's asset no longer matches the stored one. Otherwise it moves the segment,
        /// rebuilds its single spawned child and returns true. Existing children are reused rather
        /// than recreated: the last live entry of SpawnedObjects is kept, and every other entry is
        /// destroyed at the end.
        /// </summary>
        public bool Rebuild(Vector3 newPosition, int preferredRotationIndex)
        {
            if (this.ParentRoadPathComponent == null)
            {
                return false;
            }

            if (this.SourceSegmentAsset == null)
            {
                return false;
            }
            
            if (SourceSegmentData == null)
            {
                return false;
            }
            
            if (SourceSegmentData.SegmentAsset != SourceSegmentAsset)
            {
                return false;
            }

            // Only an actual move or rotation change raises the deposits flag, so calling again
            // with the same arguments leaves the flag as it was.
            if (!transform.position.IsAlmostEqual(newPosition))
            {
                transform.position = newPosition;
                MarkToRefreshDeposits();
            }

            if (PreferredRotationIndex != preferredRotationIndex)
            {
                PreferredRotationIndex = preferredRotationIndex;
                MarkToRefreshDeposits();
            }
            
            // destroying pre-spawn objects to get rid of possible pre-place block objects in prefab
            List<GameObject> spawnedObjectsPool = this.SpawnedObjects.ToList();
            // This runs at the very end, after the reused object has been taken out of the pool,
            // so it destroys only the leftovers.
            void DestroyAllPooledObjects()
            {
                foreach (GameObject pooledObject in spawnedObjectsPool)
                {
                    if (pooledObject != null)
                    {
                        DestroyImmediate(pooledObject);
                    }
                }

                spawnedObjectsPool.Clear();
            }
            // SpawnedObjects is rebuilt from scratch, and at most one object is added back below.
            this.SpawnedObjects.Clear();

            Vector3 snappedPosition = newPosition;
            GameObject spawnedObject = null;
            // Scans from the end and takes the first non-null entry, removing it from the pool.
            // For example, the pool [A, null] yields A. If every entry is null, spawnedObject ends
            // null and the branch for the asset type creates a new instance.
            void GetSpawnedObjectFromPool()
            {
                for (int SpawnedObjectIndex = spawnedObjectsPool.Count - 1; SpawnedObjectIndex >= 0; SpawnedObjectIndex--)
                {
                    spawnedObject = spawnedObjectsPool[SpawnedObjectIndex];

                    if (spawnedObject != null)
                    {
                        spawnedObjectsPool.RemoveAt(SpawnedObjectIndex);
                        return;
                    }
                }
            }
            GetSpawnedObjectFromPool();

            // Segment sizes are in tiles; UnitsPerTile converts them to world units for the prefab
            // collider below.
            var TerrainGridManager = ParentRoadPathComponent.TerrainGridController.TerrainGridManager;
            float UnitsPerTile = TerrainGridManager.UnitsPerTile;
            int SourceSegmentWidth = this.SourceSegmentData.GetWidth();
            int SourceSegmentLength = this.SourceSegmentData.GetLength();
            GameObject objectPrefabToInstantiate = null;
            
            // The three block branches follow one pattern. Each creates the manager's block prefab
            // if nothing was reused and points the block back at this segment. It hands the block
            // the asset, rotation index and snapped position, then parents and places it. Finally
            // it refreshes the block and re-enables its collider.
            if (this.SourceSegmentAsset is PCLogisticRoadAsset LogisticRoadAsset)
            {
                bool bShouldRefresh = true;

                if (spawnedObject == null)
                {
                    objectPrefabToInstantiate = TerrainGridManager.RoadBlockComponentPrefab.gameObject;
                    spawnedObject = InstantiatePrefab(objectPrefabToInstantiate);
                    bShouldRefresh = true;
                }

                var RoadBlockComponent = spawnedObject.GetComponent<RoadBlockComponent>();
                RoadBlockComponent.RoadPathSegmentAsProvider = this;
                var blockTransform = RoadBlockComponent.transform;
                blockTransform.parent = this.transform;

                RoadBlockComponent.SetLogisticRoadAsset(LogisticRoadAsset);
                RoadBlockComponent.RotationIndex = this.PreferredRotationIndex;
                RoadBlockComponent.SnappedPosition = snappedPosition;

                blockTransform.position = snappedPosition;
                blockTransform.hasChanged = true;

                if (bShouldRefresh)
                {
                    RoadBlockComponent.Refresh();
                }

                RoadBlockComponent.ReenableCollider();

                spawnedObject = RoadBlockComponent.gameObject;
            }
            else if (this.SourceSegmentAsset is PCResourceDepositAsset ResDepAsset)
            {
                bool bShouldRefresh = true;

                if (spawnedObject == null)
                {
                    objectPrefabToInstantiate = TerrainGridManager.ResourcesBlockComponentPrefab.gameObject;
                    spawnedObject = InstantiatePrefab(objectPrefabToInstantiate);
                    // A newly created resource or building block raises the deposits flag; a newly
                    // created road block does not.
                    MarkToRefreshDeposits();
                    bShouldRefresh = true;
                }

                var ResObjectsComp = spawnedObject.GetComponent<ResourcesBlockComponent>();
                ResObjectsComp.RoadPathSegmentAsProvider = this;

                Transform blockTransform = ResObjectsComp.transform;
                blockTransform.parent = this.transform;

                ResObjectsComp.SetResourceAsset(ResDepAsset);
                ResObjectsComp.RotationIndex = this.PreferredRotationIndex;
                ResObjectsComp.SnappedPosition = snappedPosition;

                blockTransform.position = snappedPosition;
                blockTransform.hasChanged = true;

                if (bShouldRefresh)
                {
                    ResObjectsComp.Refresh();
                }

                ResObjectsComp.ReenableCollider();

                spawnedObject = ResObjectsComp.gameObject;
            }
            else if (this.SourceSegmentAsset is PCBuildingAsset BuildingAsset)
            {
                bool bShouldRefresh = true;

                if (spawnedObject == null)
                {
                    objectPrefabToInstantiate = TerrainGridManager.BuildingBlockComponentPrefab.gameObject;
                    spawnedObject = InstantiatePrefab(objectPrefabToInstantiate);
                    MarkToRefreshDeposits();
                    bShouldRefresh = true;
                }

                var BuildingObjectsComp = spawnedObject.GetComponent<BuildingBlockComponent>();
                BuildingObjectsComp.RoadPathSegmentAsProvider = this;

                Transform blockTransform = BuildingObjectsComp.transform;
                blockTransform.parent = this.transform;

                BuildingObjectsComp.SetBuildingAsset(BuildingAsset);
                BuildingObjectsComp.RotationIndex = this.PreferredRotationIndex;
                BuildingObjectsComp.SnappedPosition = snappedPosition;

                blockTransform.position = snappedPosition;
                blockTransform.hasChanged = true;

                if (bShouldRefresh)
                {
                    BuildingObjectsComp.Refresh();
                }

                BuildingObjectsComp.ReenableCollider();

                spawnedObject = BuildingObjectsComp.gameObject;
            }
            else if (this.SourceSegmentAsset is GameObject ObjectsPrefab)
            {
                BoxCollider boxCollider = null;

                if (spawnedObject == null)
                {
                    objectPrefabToInstantiate = ObjectsPrefab;
                    spawnedObject = InstantiatePrefab(objectPrefabToInstantiate);

                    boxCollider = spawnedObject.GetOrAddComponent<BoxCollider>();
                    boxCollider.size = new Vector3(
                            SourceSegmentWidth,
                            0.5f,
                            SourceSegmentLength)
                      * UnitsPerTile;
                }

                Transform spawnedInstanceTransform = spawnedObject.transform;
                spawnedInstanceTransform.parent = this.transform;
                spawnedInstanceTransform.position = snappedPosition;
                // The rotation index counts quarter turns around Y, so index 3 gives 270 degrees.
                // This uses the argument, which by now equals PreferredRotationIndex.
                float preferredRotationsAngle = preferredRotationIndex * 90;
                spawnedInstanceTransform.localRotation = Quaternion.Euler(0, preferredRotationsAngle, 0);
                spawnedInstanceTransform.hasChanged = true;

                if (boxCollider == null)
                {
                    boxCollider = spawnedObject.GetComponent<BoxCollider>();
                }

                if (boxCollider)
                {
                    // Flipping enabled twice leaves it at its starting value, while passing once
                    // through the opposite state.
                    boxCollider.enabled = !boxCollider.enabled;
                    boxCollider.enabled = !boxCollider.enabled;
                }
            }

            if (spawnedObject)
            {
                // In edit mode, every object in the child's hierarchy, including the child itself
                // and inactive objects, is marked as not saved and not editable, which keeps
                // rebuilt children out of the saved scene. In play mode these flags are cleared.
                foreach (Transform child in spawnedObject.GetComponentsInChildren<Transform>(true))
                {
                    child.gameObject.hideFlags = Application.isPlaying
                                                     ? HideFlags.None
                                                     : HideFlags.DontSaveInEditor | HideFlags.NotEditable;
                }

                // Collects decoration objects from every decorations controller under the child;
                // the HashSet drops any object listed by more than one controller.
                var PossibleDecorations = new HashSet<GameObject>();

                var Decorations = spawnedObject.GetComponentsInChildren<PCVisibleObjectDecorationsController>();
                foreach (var Decoration in Decorations)
                {
                    var CurrentDecorationObjects = Decoration.GetDecorationObjects();
                    if (CurrentDecorationObjects.IsNullOrEmpty() == false)
                    {
                        PossibleDecorations.AddRange(CurrentDecorationObjects);
                    }
                }

                // Decoration visibility depends on the parent's total segment count, not on this
                // segment's own index.
                int SegmentsCount = ParentRoadPathComponent.GetTotalSegmentsCount();

                foreach (var PossibleDecoration in PossibleDecorations)
                {
                    // Skips entries that are null or destroyed Unity objects.
                    if (!UnityExtensions.SafeIsUnityNull(PossibleDecoration) == false)
                    {
                        continue;
                    }

                    int PossibleDecorationFrequency = 0;
                    bool bRespectsNoFrequencyDecoration = false;
                    // Frequency matching happens only in play mode. In edit mode no decoration is
                    // matched, so active states are left as they are.
                    if (Application.isPlaying)
                    {
                        foreach (var DecorationToFrequency in ParentRoadPathComponent.DecorationToFrequency)
                        {
                            var ExpectedDecoration = DecorationToFrequency.Key;
                            // A table entry matches by name, local position and parent name rather
                            // than by reference, because the decoration sits under a separately
                            // spawned instance. The loop does not stop at the first match, so with
                            // several matches the last one's Step is used.
                            if (ExpectedDecoration
                                && ExpectedDecoration.name.Equals(PossibleDecoration.name)
                                && ExpectedDecoration.transform.localPosition.IsAlmostEqual(
                                    PossibleDecoration.transform.localPosition)
                                && ExpectedDecoration.transform.parent.name
                                                     .Equals(PossibleDecoration.transform.parent.name))
                            {
                                PossibleDecorationFrequency = DecorationToFrequency.Value.Step;
                                bRespectsNoFrequencyDecoration = true;
                            }
                        }
                    }

                    if (bRespectsNoFrequencyDecoration)
                    {
                        int Step = PossibleDecorationFrequency;
                        // A decoration is active only for a positive Step that divides the segment
                        // count. With Step 3, 6 segments show the decoration and 7 hide it; Step 0
                        // always hides it.
                        bool bIsActiveByFrequency = Step > 0 && SegmentsCount % Step == 0;

                        bool bWasActive = PossibleDecoration.activeSelf;
                        if (bWasActive != bIsActiveByFrequency)
                        {
                            // Only an actual change of active state raises the deposits flag.
                            PossibleDecoration.TrySetActive(bIsActiveByFrequency);
                            MarkToRefreshDeposits();
                        }
                    }
                }
                
                // Only this single spawned child is registered in SpawnedObjects.
                this.SpawnedObjects.Add(spawnedObject);
            }

            DestroyAllPooledObjects();

            return true;
        }

        private GameObject InstantiatePrefab(GameObject prefabGameObject)
        {
            // Edit mode rebuilds instantiate the prefab as play mode does, so they get an object too.
            return GameObject.Instantiate(prefabGameObject);
        }

        /// <summary>
        /// SourceSegmentData must be set before this is called. For each spawned child with a
        /// structure block, the block tries to fix its rotation index from which neighbors exist,
        /// ignoring centre and diagonal cells, and updates its rotation only if that succeeds.
        /// Otherwise, a prefab modificator runs the same check at the child's current position.
        /// Children with neither component are skipped.
        /// </summary>
        public void FixObjectsRotation()
        {
            int SegmentLength = this.SourceSegmentData.GetLength();

            foreach (GameObject spawnedObject in this.SpawnedObjects)
            {
                var StructureBlockComponent = spawnedObject.GetComponent<StructureBlockComponent>();
                if (StructureBlockComponent)
                {
                    if (StructureBlockComponent.TryFixRotationIndexByNeighborsExistences(
                            ignoreCenter: true,
                            ignoreDiagonal: true,
                            SegmentLength))
                    {
                        StructureBlockComponent.UpdateRotation();
                    }

                    continue;
                }

                var PrefabModificatorComponent = spawnedObject.GetComponent<PrefabModificatorComponent>();
                if (PrefabModificatorComponent)
                {
                    PrefabModificatorComponent.TryFixRotationByNeighborsExistences(
                        snappedPosition: spawnedObject.transform.position,
                        ignoreCenter: true,
                        ignoreDiagonal: true,
                        SegmentLength);
                    continue;
                }
            }
        }

        /// <summary>
        /// Consumes the dirty flag: returns true and clears the flag when it was set, and returns
        /// false otherwise.
        /// </summary>
        public bool TryUpdateDeposits()
        {
            if (this.DoUpdateDeposits)
            {
                UpdateDeposits();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clearing the flag makes TryUpdateDeposits return false until the next
        /// MarkToRefreshDeposits.
        /// </summary>
        public void UpdateDeposits()
        {
            this.DoUpdateDeposits = false;
        }
    }
}
