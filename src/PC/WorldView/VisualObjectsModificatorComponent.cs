/*
 * Sets the local rotation, position and scale and the active state of chosen target transforms
 * from per-entry ranges. Each value comes either from a seeded random draw or from one shared 0–1
 * delta used for previewing. Four lists of nested data classes (rotation, position, scale,
 * visibility) each hold their target transforms and range settings. Static ...InData methods turn
 * a delta into a value and write it to every non-null target. ForceRefresh, run from Start and
 * optionally from OnEnable, seeds UnityEngine.Random per entry from the object's position; the
 * RandomSeed variants seed from play time, and the RangeDelta variants use the inspector slider
 * instead of a draw. The data classes keep Previous... snapshots so their change handlers can tell
 * a real settings edit from a repeat and decide which end of a range to show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.TerrainGrid;
using UnityEngine;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using IXRANEX;

namespace PC.WorldView
{
    /// <summary>
    /// MonoBehaviour holding the four modifier lists; every transform write in this class goes
    /// through the static Update...InData and TryUpdate... methods further down.
    /// </summary>
    [Serializable]
    [JsonIgnoreSerialization]
    public class VisualObjectsModificatorComponent: SerializedMonoBehaviour
    {
        /// <summary>
        /// When off, the delta-based updates store -1 in each entry's CurrentDelta instead of the
        /// preview delta, and OnShowGizmosToggled skips the mesh filter refresh.
        /// </summary>
        [SerializeField] private bool ShowGhostGizmos = true;
        [SerializeField] private bool ShowGizmosOnlyInEditStage = true;
        [SerializeField] private bool ShowGrid = true;
        [SerializeField] private Vector2Int SizeOnGrid = Vector2Int.one;
        [SerializeField] private bool ShowBounds = true;

        private PCTerrainGridManager _TerrainGridManager;

        public static readonly Color MinRangeGhostColor = new Color(0.2f, 0.8f, 0f, 0.03f);
        public static readonly Color MaxRangeGhostColor = new Color(0f, 0.7f, 1f, 0.03f);


        /// <summary>
        /// One rotation rule. In single-axis mode Range gives the yaw span; in full mode each Euler
        /// axis runs from StartRotation to EndRotation, and MaxAngleStep snaps results to whole
        /// steps counted from the start angle.
        /// </summary>
        [Serializable]
        [JsonIgnoreSerialization]
        public class RotationData
        {
            /// <summary>
            /// Target count at the last snapshot; a changed count alone triggers a re-apply at
            /// delta 0.5 even when no setting changed.
            /// </summary>
            private int PreviousTargetTransformsCount = 0;

            private bool PreviousFullRotationEnabled = false;
            public bool FullRotationEnabled;

            private Vector2 PreviousRange = Vector2.zero;
            public Vector2 Range;

            private Vector3 PreviousStartRotation = Vector3.zero;
            public Vector3 StartRotation;

            private Vector3 PreviousEndRotation = Vector3.zero;
            public Vector3 EndRotation;

            /// <summary>
            /// Last preview delta in [0, 1], or -1 when ghost gizmos were off at the last slider
            /// update; a negative value makes the change handler choose its own delta.
            /// </summary>
            [HideInInspector]
            public float CurrentDelta = 0.5f;

            public List<Transform> TargetTransforms = new List<Transform>();

            [NonSerialized, HideInInspector]
            public Dictionary<Transform, List<MeshFilter>> TransformToMeshFilters = new Dictionary<Transform, List<MeshFilter>>();

            /// <summary>
            /// Per-axis snap step in degrees; zero or a negative value on an axis means that axis
            /// is not snapped.
            /// </summary>
            public Vector3 MaxAngleStep = Vector3.zero;

            public bool HaveSomeNulls
            {
                get
                {
                    // Unity's overloaded bool conversion treats destroyed objects as false, so
                    // destroyed targets count here as well as real null entries.
                    return TargetTransforms.Any(t => !t);
                }
            }

            public Vector2 RangeValue
            {
                get
                {
                    return Range;
                }
                set
                {
                    // Clamps each end to [-360, 360] on its own, e.g. (-400, 90) becomes (-360,
                    // 90); assigning Range directly does not go through this clamp.
                    Range = new Vector2(Mathf.Clamp(value.x, -360f, 360f), Mathf.Clamp(value.y, -360f, 360f));
                }
            }

            /// <summary>
            /// Re-applies the rotation after an edit. With changed settings and a held delta
            /// (CurrentDelta &gt;= 0), that delta is reused. Equal settings with a changed target
            /// count use 0.5. If nothing changed, the method returns before taking a snapshot.
            /// </summary>
            public void OnRangeOrTransformsChanged()
            {
                float newDelta = CurrentDelta;

                if (SettingsAreEqual() == false)
                {
                    // No preview delta is held, so the handler picks one: 0.5, or in single-axis
                    // mode 0 when Range.x moved and 1 when only Range.y moved, so the edited end
                    // is the one shown.
                    if (newDelta < 0)
                    {
                        newDelta = 0.5f;

                        if (FullRotationEnabled == false)
                        {
                            // Range.x is checked first, so when both ends moved the minimum end
                            // (delta 0) is shown.
                            if (PreviousRange.x.IsAlmostEqual(Range.x) == false)
                            {
                                newDelta = 0f;
                            }
                            else if (PreviousRange.y.IsAlmostEqual(Range.y) == false)
                            {
                                newDelta = 1f;
                            }
                        }
                    }
                }
                else if (TargetTransforms.Count != PreviousTargetTransformsCount)
                {
                    newDelta = 0.5f;
                }
                else
                {
                    return;
                }

                // The snapshot is taken before applying, so a second call with the same settings
                // and target count takes the final else branch and returns.
                PreviousFullRotationEnabled = FullRotationEnabled;
                PreviousRange = Range;
                PreviousStartRotation = StartRotation;
                PreviousEndRotation = EndRotation;
                PreviousTargetTransformsCount = TargetTransforms.Count;

                UpdateRotationInDataByDelta(this, newDelta);

                // The cache is cleared on every applied change but not when the method returns
                // early.
                RefreshMeshFilters();
            }

            private bool SettingsAreEqual()
            {
                // Range counts as equal when it matches exactly or when both components pass
                // IsAlmostEqual; the mode flag must match, and the start and end rotations use
                // exact Vector3 equality.
                return ((PreviousRange.Equals(Range) ||
                        PreviousRange.x.IsAlmostEqual(Range.x) == true &&
                        PreviousRange.y.IsAlmostEqual(Range.y) == true)) &&
                        PreviousFullRotationEnabled == FullRotationEnabled &&
                        PreviousStartRotation.Equals(StartRotation) &&
                        PreviousEndRotation.Equals(EndRotation);
            }

            public void RefreshMeshFilters()
            {
                TransformToMeshFilters.Clear();
            }
        }

        /// <summary>
        /// One position rule: a target is placed at StartPosition (or at a point on the line to
        /// EndPosition when LinearRangeEnabled), plus its default offset, plus a point on a
        /// horizontal circle whose radius comes from DistanceRange.
        /// </summary>
        [Serializable]
        [JsonIgnoreSerialization]
        public class PositionData
        {
            /// <summary>
            /// Back-reference to the owning component, set by OnPositionsListChanged.
            /// </summary>
            [HideInInspector]
            public VisualObjectsModificatorComponent ParentVisualObjectsModificatorComponent;

            private int PreviousTargetTransformsCount = 0;

            private Vector2 PreviousDistanceRange = Vector2.zero;
            public Vector2 DistanceRange = Vector2.zero;

            private bool PreviousLinearRangeEnabled = false;
            public bool LinearRangeEnabled;

            private Vector3 PreviousStartPosition = Vector3.zero;
            public Vector3 StartPosition;

            private Vector3 PreviousEndPosition = Vector3.zero;
            public Vector3 EndPosition;

            [HideInInspector]
            public float CurrentDelta = 0.5f;

            public List<Transform> TargetTransforms = new List<Transform>();

            /// <summary>
            /// Per-target offset added to the computed local position; a target with no entry gets
            /// Vector3.zero.
            /// </summary>
            [SerializeField]
            public SerializableDictionary<Transform, Vector3> TransformToDefaultOffset = new SerializableDictionary<Transform, Vector3>();

            public bool HaveSomeNulls
            {
                get
                {
                    return TargetTransforms.Any(t => !t);
                }
            }

            /// <summary>
            /// Picks its delta the same way as the rotation handler, using DistanceRange.x for 0
            /// and DistanceRange.y for 1. The chosen delta is passed as the angle, distance and
            /// line delta alike, so 0.5 also puts the target half way round the circle (180°).
            /// </summary>
            public void OnSettingsOrTransformsChanged()
            {
                float newDelta = CurrentDelta;

                if (SettingsAreEqual() == false)
                {
                    if (newDelta < 0)
                    {
                        newDelta = 0.5f;

                        if (PreviousDistanceRange.x.IsAlmostEqual(DistanceRange.x) == false)
                        {
                            newDelta = 0f;
                        }
                        else if (PreviousDistanceRange.y.IsAlmostEqual(DistanceRange.y) == false)
                        {
                            newDelta = 1f;
                        }
                    }
                }
                else if (TargetTransforms.Count != PreviousTargetTransformsCount)
                {
                    newDelta = 0.5f;
                }
                else
                {
                    return;
                }

                PreviousDistanceRange = DistanceRange;
                PreviousLinearRangeEnabled = LinearRangeEnabled;
                PreviousStartPosition = StartPosition;
                PreviousEndPosition = EndPosition;
                PreviousTargetTransformsCount = TargetTransforms.Count;

                // Default offsets are refreshed before applying, so the new position is built from
                // them.
                RefreshTransformToDefaultPosition();

                UpdatePositionInDataByDelta(this, newDelta, newDelta, newDelta);
            }

            private bool SettingsAreEqual()
            {
                // Every field, DistanceRange included, is compared with exact equality.
                return PreviousDistanceRange.Equals(DistanceRange) &&
                    PreviousLinearRangeEnabled == LinearRangeEnabled &&
                    PreviousStartPosition.Equals(StartPosition) &&
                    PreviousEndPosition.Equals(EndPosition);
            }

            public void RefreshTransformToDefaultPosition()
            {

            }
        }

        /// <summary>
        /// One scale rule: each target's local scale is its default scale plus a lerp between
        /// StartScale and EndScale.
        /// </summary>
        [Serializable]
        [JsonIgnoreSerialization]
        public class ScaleData
        {
            [HideInInspector]
            public VisualObjectsModificatorComponent ParentVisualObjectsModificatorComponent;

            private int PreviousTargetTransformsCount = 0;

            private Vector3 PreviousStartScale = Vector3.zero;
            public Vector3 StartScale;

            private Vector3 PreviousEndScale = Vector3.zero;
            public Vector3 EndScale;

            [HideInInspector]
            public float CurrentDelta = 0.5f;

            public List<Transform> TargetTransforms = new List<Transform>();

            /// <summary>
            /// Added to the lerped scale, not multiplied: a default of (1,1,1) with StartScale
            /// (0,0,0) and EndScale (0.5,0.5,0.5) at delta 0.5 gives (1.25,1.25,1.25); a target
            /// with no entry gets the lerped value alone.
            /// </summary>
            [SerializeField]
            public SerializableDictionary<Transform, Vector3> TransformToDefaultScale = new SerializableDictionary<Transform, Vector3>();

            public bool HaveSomeNulls
            {
                get
                {
                    return TargetTransforms.Any(t => !t);
                }
            }

            /// <summary>
            /// No end-specific choice here: a settings change without a held preview delta always
            /// shows the midpoint 0.5, and a held delta is reused.
            /// </summary>
            public void OnSettingsOrTransformsChanged()
            {
                float newDelta = CurrentDelta;

                if (SettingsAreEqual() == false)
                {
                    if (newDelta < 0)
                    {
                        newDelta = 0.5f;
                    }
                }
                else if (TargetTransforms.Count != PreviousTargetTransformsCount)
                {
                    newDelta = 0.5f;
                }
                else
                {
                    return;
                }

                PreviousStartScale = StartScale;
                PreviousEndScale = EndScale;
                PreviousTargetTransformsCount = TargetTransforms.Count;

                RefreshTransformToDefaultScale();

                UpdateScaleInDataByDelta(this, newDelta);
            }

            private bool SettingsAreEqual()
            {
                return PreviousStartScale.Equals(StartScale) &&
                    PreviousEndScale.Equals(EndScale);
            }

            public void RefreshTransformToDefaultScale()
            {

            }
        }

        /// <summary>
        /// One visibility rule: a target is active only when its default visibility is true and its
        /// world height is at least the shallow water level minus HideBelowWaterLevel.
        /// </summary>
        [Serializable]
        [JsonIgnoreSerialization]
        public class VisibilityData
        {
            [HideInInspector]
            public VisualObjectsModificatorComponent ParentVisualObjectsModificatorComponent;

            private int PreviousTargetTransformsCount = 0;

            private float PreviousHideBelowWaterLevel = 0f;
            /// <summary>
            /// Depth below the water level at which targets are hidden, in the same units as world
            /// Y, limited to 0–100 in the inspector.
            /// </summary>
            [Range(0f, 100f)]
            public float HideBelowWaterLevel = 0f;

            public List<Transform> TargetTransforms = new List<Transform>();

            [SerializeField]
            public SerializableDictionary<Transform, bool> TransformToDefaultVisibility = new SerializableDictionary<Transform, bool>();

            public bool HaveSomeNulls
            {
                get
                {
                    return TargetTransforms.Any(t => !t);
                }
            }

            /// <summary>
            /// Unlike the other handlers it does not compare against the snapshot; it records the
            /// current values and re-applies on every call.
            /// </summary>
            public void OnSettingsOrTransformsChanged()
            {
                PreviousHideBelowWaterLevel = HideBelowWaterLevel;
                PreviousTargetTransformsCount = TargetTransforms.Count;

                RefreshTransformToDefaultVisibility();

                UpdateVisibilityInData(this);
            }

            private bool SettingsAreEqual()
            {
                return PreviousHideBelowWaterLevel.Equals(HideBelowWaterLevel);
            }

            public void RefreshTransformToDefaultVisibility()
            {

            }
        }


        /// <summary>
        /// Entries are applied one by one in list order, so a transform listed in several entries
        /// of one kind keeps the later entry's write for the values that entry sets.
        /// </summary>
        [SerializeField]
        public List<RotationData> Rotations = new List<RotationData>();
        [SerializeField]
        public List<PositionData> Positions = new List<PositionData>();

        public bool RotationsHaveSomeNulls => Rotations.Any(p => p.HaveSomeNulls);
        public bool PositionsHaveSomeNulls => Positions.Any(p => p.HaveSomeNulls);

        [SerializeField]
        public List<ScaleData> Scales = new List<ScaleData>();
        [SerializeField]
        public List<VisibilityData> Visibilities = new List<VisibilityData>();

        public bool ScalesHaveSomeNulls => Scales.Any(p => p.HaveSomeNulls);
        public bool VisibilitiesHaveSomeNulls => Visibilities.Any(p => p.HaveSomeNulls);

        [SerializeField]
        private bool FlatGhostGizmos;

        private const string GizmosToolsLabel = "GizmosTools";

        private const string HaveNullsMessage = "Have Nulls!";

        [SerializeField]
        private bool UseLegacyWorldSize;

        /// <summary>
        /// Shared 0–1 preview slider read by OnRangeDeltaChanged and the ...ByRangeDelta methods in
        /// place of random draws.
        /// </summary>
        [SerializeField, Range(0f, 1f)]
        private float RangeDelta;

        [NonSerialized] private bool DoRefreshMeshFilters = true;

        private void Start()
        {
            // Applies the position-seeded values once when the component starts.
            ForceRefresh();
        }

        [SerializeField]
        private bool RefreshAlwaysOnEnable = false;

        /// <summary>
        /// Unity calls OnEnable before Start, so with RefreshAlwaysOnEnable set the first
        /// activation refreshes twice; later re-enables refresh once.
        /// </summary>
        private void OnEnable()
        {
            if (RefreshAlwaysOnEnable)
            {
                ForceRefresh();
            }
        }

        public static void ForceRefreshAllOnScenes()
        {
            // FindObjectsOfType(true) also returns components on inactive objects, and the hash
            // set drops duplicates before each one is refreshed.
            HashSet<VisualObjectsModificatorComponent> visualObjectsModificatorsOnScene = LinqExtensions.ToHashSet(FindObjectsOfType<VisualObjectsModificatorComponent>(true));
        
            foreach(VisualObjectsModificatorComponent visualObjectsModificatorComponent in visualObjectsModificatorsOnScene)
            {
                visualObjectsModificatorComponent.ForceRefresh();
            }
        }

        /// <summary>
        /// Visibility runs last because it compares the targets' world height, which depends on the
        /// local positions written just before it.
        /// </summary>
        public void ForceRefresh()
        {
            UpdateRotations();
            UpdatePositions();
            UpdateScales();
            UpdateVisibilities();
        }

        private PCBuildingAsset AssetWithSameID;

        /// <summary>
        /// Only logs an error per list; nothing is removed here, which is what
        /// RemoveAllWithTargetTransform does.
        /// </summary>
        public void CheckHaveSomeNulls()
        {
            if (PositionsHaveSomeNulls == true)
            {
                Debug.LogError($"{name} ({nameof(VisualObjectsModificatorComponent)}) have some Nulls in Positions");
            }

            if (RotationsHaveSomeNulls == true)
            {
                Debug.LogError($"{name} ({nameof(VisualObjectsModificatorComponent)}) have some Nulls in Rotations");
            }

            if (ScalesHaveSomeNulls == true)
            {
                Debug.LogError($"{name} ({nameof(VisualObjectsModificatorComponent)}) have some Nulls in Scales");
            }

            if (VisibilitiesHaveSomeNulls == true)
            {
                Debug.LogError($"{name} ({nameof(VisualObjectsModificatorComponent)}) have some Nulls in Visibilities");
            }
        }

        /// <summary>
        /// For each list it first strips destroyed or null targets and the given transform from
        /// every entry, and only then removes entries left with no targets, so an entry that held
        /// just that transform disappears. Passing null removes only dead targets.
        /// </summary>
        public void RemoveAllWithTargetTransform(Transform targetTransform)
        {
            Positions.ForEach((p) =>
            {
                p.TargetTransforms.RemoveAll((t) =>
                {
                    return (t == false || t == targetTransform);
                });
            });
            Positions.RemoveAll((p) =>
            {
                return p.TargetTransforms.IsNullOrEmpty() == true;
            });

            Rotations.ForEach((p) =>
            {
                p.TargetTransforms.RemoveAll((t) =>
                {
                    return (t == false || t == targetTransform);
                });
            });
            Rotations.RemoveAll((p) =>
            {
                return p.TargetTransforms.IsNullOrEmpty() == true;
            });

            Scales.ForEach((p) =>
            {
                p.TargetTransforms.RemoveAll((t) =>
                {
                    return (t == false || t == targetTransform);
                });
            });
            Scales.RemoveAll((p) =>
            {
                return p.TargetTransforms.IsNullOrEmpty() == true;
            });

            Visibilities.ForEach((p) =>
            {
                p.TargetTransforms.RemoveAll((t) =>
                {
                    return (t == false || t == targetTransform);
                });
            });
            Visibilities.RemoveAll((p) =>
            {
                return p.TargetTransforms.IsNullOrEmpty() == true;
            });
        }

        public void DestroyIfIsEmpty()
        {
            // Destroys only this component, not its GameObject, and only when all four lists are
            // null or empty; Unity carries out the destruction later in the frame, not at this
            // call.
            if (Positions.IsNullOrEmpty() == true && 
                Rotations.IsNullOrEmpty() == true &&
                Scales.IsNullOrEmpty() == true &&
                Visibilities.IsNullOrEmpty() == true)
            {
                Destroy(this);
            }
        }

        private void OnShowGizmosToggled()
        {
            if (ShowGhostGizmos == true)
            {
                RefreshMeshFilters();
            }
        }

        private void RefreshMeshFilters()
        {
            // Only entries whose cache is null or empty are refreshed; entries with a filled cache
            // are left as they are.
            foreach (RotationData rotationData in Rotations)
            {
                if (rotationData.TransformToMeshFilters.IsNullOrEmpty() == true)
                {
                    rotationData.RefreshMeshFilters();
                }
            }
        }

        private void FixGridSize()
        {
        }

        private void SetDirty()
        {
        }

        /// <summary>
        /// Drives rotations, positions and scales from the single RangeDelta slider; visibilities
        /// have no delta, so they are recomputed for the moved targets.
        /// </summary>
        public void OnRangeDeltaChanged()
        {
            UpdateRotationsByRangeDelta();
            UpdatePositionByRangeDelta();
            UpdateScaleByRangeDelta();
            UpdateVisibilities();
        }

        private void OnRotationsListChanged()
        {
            UpdateRotationsByRangeDelta();
        }

        private void OnPositionsListChanged()
        {
            if (Positions == null)
            {
                return;
            }

            foreach (PositionData positionData in Positions)
            {
                // Sets each entry's back-reference before positions are re-applied at RangeDelta.
                positionData.ParentVisualObjectsModificatorComponent = this;
            }

            SetDirty();

            UpdatePositionByRangeDelta();
        }

        private void OnScalesListChanged()
        {
            if (Scales == null)
            {
                return;
            }

            foreach (ScaleData scaleData in Scales)
            {
                scaleData.ParentVisualObjectsModificatorComponent = this;
            }

            SetDirty();

            UpdateScaleByRangeDelta();
        }

        private void OnVisibilitiesListChanged()
        {
            if (Visibilities == null)
            {
                return;
            }

            foreach (VisibilityData visibilityData in Visibilities)
            {
                // UpdateVisibilityInData leaves entries with no parent untouched, so setting the
                // reference here is what lets new visibility entries take effect.
                visibilityData.ParentVisualObjectsModificatorComponent = this;
            }

            SetDirty();

            UpdateVisibilities();
        }

        private void UpdateRotationsByRandomSeed()
        {
            // Seeds from play time instead of the object's position, so calls in different whole
            // seconds give different draws.
            UpdateRotations(true);
        }

        private void UpdatePositionsByRandomSeed()
        {
            UpdatePositions(true);
        }

        private void UpdateScalesByRandomSeed()
        {
            UpdateScales(true);
        }

        /// <summary>
        /// Each entry gets one UnityEngine.Random.value draw after seeding with a 1-based entry
        /// index, so entries get their own values. Seeding changes Unity's global random state, and
        /// later users of UnityEngine.Random start from it.
        /// </summary>
        private void UpdateRotations(bool randomSeed = false)
        {
            int iteratorValue = 1;
            float timeValue = GetCurrentTime();

            foreach (RotationData rotationData in Rotations)
            {
                if (randomSeed == true)
                {
                    // Time.time is rounded to a whole number: 12.4 s for the second entry gives
                    // seed 12 + 2 = 14, and two calls in the same rounded second repeat the same
                    // values.
                    UnityEngine.Random.InitState(Mathf.RoundToInt(timeValue) + iteratorValue);
                }
                else
                {
                    // Passes this object's world position and the entry index to the terrain grid
                    // manager's seeding method before the draw.
                    PCTerrainGridManager.SetRandomSeedForStructureRotation(transform.position, iteratorValue);
                }

                UpdateRotationInDataByDelta(rotationData, UnityEngine.Random.value);

                iteratorValue++;
            }
        }

        private void UpdateRotationsByRangeDelta()
        {
            UpdateRotationsByDelta(RangeDelta);
        }

        private void UpdateRotationsByDelta(float delta)
        {
            foreach (RotationData rotationData in Rotations)
            {
                // -1 tells the data class's change handler that no preview delta is held, so its
                // next edit picks its own delta.
                rotationData.CurrentDelta = ShowGhostGizmos == true ? delta : -1f;

                UpdateRotationInDataByDelta(rotationData, delta);

                if (ShowGhostGizmos == true && rotationData.TransformToMeshFilters.IsNullOrEmpty() == true)
                {
                    rotationData.RefreshMeshFilters();
                }
            }
        }

        private static void UpdateRotationInDataByDelta(RotationData rotationData, float delta)
        {
            // Single-axis mode lerps the yaw between Range.x and Range.y and changes only local Y;
            // full mode lerps each Euler axis from StartRotation to EndRotation. Mathf.Lerp clamps
            // delta to [0, 1].
            if (rotationData.FullRotationEnabled == false)
            { 
                float newAngle = Mathf.Lerp(rotationData.Range.x, rotationData.Range.y, delta);

                if (rotationData.MaxAngleStep.y > 0f)
                {
                    // Snaps to whole steps counted from StartRotation.y and clamps to
                    // [StartRotation.y, EndRotation.y] rather than to Range: with start 0, end 90
                    // and step 30, an angle of 40 gives round(40/30) = 1 step, so 30.
                    newAngle = Mathf.Clamp(rotationData.StartRotation.y + Mathf.RoundToInt((newAngle - rotationData.StartRotation.y) / (rotationData.MaxAngleStep.y))
                        * rotationData.MaxAngleStep.y, rotationData.StartRotation.y, rotationData.EndRotation.y);
                }

                foreach (Transform targetTransform in rotationData.TargetTransforms)
                {
                    TryUpdateRotationForTransform(targetTransform, newAngle);
                }
            }
            else
            {
                float newX = Mathf.Lerp(rotationData.StartRotation.x, rotationData.EndRotation.x, delta);
                float newY = Mathf.Lerp(rotationData.StartRotation.y, rotationData.EndRotation.y, delta);
                float newZ = Mathf.Lerp(rotationData.StartRotation.z, rotationData.EndRotation.z, delta);

                // Each axis is snapped the same way, and only when its own step is above zero.
                if (rotationData.MaxAngleStep.x > 0f)
                {
                    newX = Mathf.Clamp(rotationData.StartRotation.x + Mathf.RoundToInt((newX - rotationData.StartRotation.x) / (rotationData.MaxAngleStep.x))
                        * rotationData.MaxAngleStep.x, rotationData.StartRotation.x, rotationData.EndRotation.x);
                }

                if (rotationData.MaxAngleStep.y > 0f)
                {
                    newY = Mathf.Clamp(rotationData.StartRotation.y + Mathf.RoundToInt((newY - rotationData.StartRotation.y) / (rotationData.MaxAngleStep.y))
                        * rotationData.MaxAngleStep.y, rotationData.StartRotation.y, rotationData.EndRotation.y);
                }

                if (rotationData.MaxAngleStep.z > 0f)
                {
                    newZ = Mathf.Clamp(rotationData.StartRotation.z + Mathf.RoundToInt((newZ - rotationData.StartRotation.z) / (rotationData.MaxAngleStep.z))
                        * rotationData.MaxAngleStep.z, rotationData.StartRotation.z, rotationData.EndRotation.z);
                }

                Vector3 newRotation = new Vector3(newX, newY, newZ);

                foreach (Transform targetTransform in rotationData.TargetTransforms)
                {
                    TryUpdateFullRotationForTransform(targetTransform, newRotation);
                }
            }
        }

        private static void TryUpdateRotationForTransform(Transform targetTransform, float angle)
        {
            if (UnityExtensions.SafeIsUnityNull(targetTransform) == true)
            {
                return;
            }

            Quaternion rotation = targetTransform.localRotation;
            // Keeps the current local X and Z Euler angles and replaces only Y.
            targetTransform.localRotation = Quaternion.Euler(rotation.eulerAngles.x, angle, rotation.eulerAngles.z);
        }

        private static void TryUpdateFullRotationForTransform(Transform targetTransform, Vector3 newRotation)
        {
            if (UnityExtensions.SafeIsUnityNull(targetTransform) == true)
            {
                return;
            }

            // Replaces the whole local rotation, so no earlier angle is kept.
            targetTransform.localRotation = Quaternion.Euler(newRotation.x, newRotation.y, newRotation.z);
        }

        /// <summary>
        /// Three separately seeded draws per entry, with offsets 321 and 654 from the base seed,
        /// give separate distance, angle and line deltas; at time 5 the first entry uses seeds 6,
        /// 327 and 660.
        /// </summary>
        private void UpdatePositions(bool randomSeed = false)
        {
            if (Positions == null)
            {
                return;
            }

            int iteratorValue = 1;
            float timeValue = GetCurrentTime();

            foreach (PositionData positionData in Positions)
            {
                float distanceDelta = 0f;
                float angleDelta = 0f;
                float lineDelta = 0f;

                if (randomSeed == true)
                {
                    UnityEngine.Random.InitState(Mathf.RoundToInt(timeValue) + iteratorValue);
                    distanceDelta = UnityEngine.Random.value;

                    UnityEngine.Random.InitState(Mathf.RoundToInt(timeValue) + iteratorValue + 321);
                    angleDelta = UnityEngine.Random.value;

                    UnityEngine.Random.InitState(Mathf.RoundToInt(timeValue) + iteratorValue + 654);
                    lineDelta = UnityEngine.Random.value;
                }
                else
                {
                    PCTerrainGridManager.SetRandomSeedForStructureRotation(transform.position, iteratorValue);
                    distanceDelta = UnityEngine.Random.value;

                    PCTerrainGridManager.SetRandomSeedForStructureRotation(transform.position, iteratorValue + 321);
                    angleDelta = UnityEngine.Random.value;

                    PCTerrainGridManager.SetRandomSeedForStructureRotation(transform.position, iteratorValue + 654);
                    lineDelta = UnityEngine.Random.value;
                }

                UpdatePositionInDataByDelta(positionData, angleDelta, distanceDelta, lineDelta);

                iteratorValue++;
            }
        }

        private void UpdatePositionByRangeDelta()
        {
            UpdatePositionsByDelta(RangeDelta);
        }

        private void UpdatePositionsByDelta(float delta)
        {
            if (Positions == null)
            {
                return;
            }

            foreach (PositionData positionData in Positions)
            {
                positionData.CurrentDelta = ShowGhostGizmos == true ? delta : -1f;

                // The angle delta is ten times the slider value and is not clamped, so the slider
                // sweeps ten full turns: 0.05 gives 0.5, a half turn. The distance and line deltas
                // use the slider value directly.
                UpdatePositionInDataByDelta(positionData, delta * 10f, delta, delta);
            }
        }

        private static void UpdatePositionInDataByDelta(PositionData positionData, float angleDelta, float distanceDelta, float lineDelta)
        {
            // One circle offset is computed per entry and shared by every target: range (1, 3)
            // with distanceDelta 0.5 and angleDelta 0.25 gives radius 2 at 90° about Y, an offset
            // of (0, 0, -2).
            float distance = Mathf.Lerp(positionData.DistanceRange.x, positionData.DistanceRange.y, distanceDelta);
            Vector3 circleOffset = Quaternion.Euler(0f, angleDelta * 360f, 0f) * new Vector3(distance, 0f, 0f);

            foreach (Transform targetTransform in positionData.TargetTransforms)
            {
                if (UnityExtensions.SafeIsUnityNull(targetTransform) == true)
                {
                    continue;
                }

                Vector3 basePosition = positionData.StartPosition;

                if (positionData.LinearRangeEnabled == true)
                {
                    basePosition = Vector3.Lerp(positionData.StartPosition, positionData.EndPosition, lineDelta);
                }

                positionData.TransformToDefaultOffset.TryGetValue(targetTransform, out Vector3 defaultOffset);

                // Written as the absolute local position, so the target's earlier local position
                // is replaced rather than offset.
                TryUpdatePositionForTransform(targetTransform, basePosition + defaultOffset + circleOffset);
            }
        }

        private static void TryUpdatePositionForTransform(Transform targetTransform, Vector3 positionOffset)
        {
            if (UnityExtensions.SafeIsUnityNull(targetTransform) == true)
            {
                return;
            }

            targetTransform.localPosition = positionOffset;
        }

        private void UpdateScales(bool randomSeed = false)
        {
            if (Scales == null)
            {
                return;
            }

            int iteratorValue = 1;
            float timeValue = GetCurrentTime();

            foreach (ScaleData scaleData in Scales)
            {
                float scaleDelta = 0f;

                if (randomSeed == true)
                {
                    UnityEngine.Random.InitState(Mathf.RoundToInt(timeValue) + iteratorValue);
                    scaleDelta = UnityEngine.Random.value;
                }
                else
                {
                    PCTerrainGridManager.SetRandomSeedForStructureRotation(transform.position, iteratorValue);
                    scaleDelta = UnityEngine.Random.value;
                }

                UpdateScaleInDataByDelta(scaleData, scaleDelta);

                iteratorValue++;
            }
        }

        private void UpdateScaleByRangeDelta()
        {
            UpdateScalesByDelta(RangeDelta);
        }

        private void UpdateScalesByDelta(float delta)
        {
            if (Scales == null)
            {
                return;
            }

            foreach (ScaleData scaleData in Scales)
            {
                scaleData.CurrentDelta = ShowGhostGizmos == true ? delta : -1f;

                UpdateScaleInDataByDelta(scaleData, delta);
            }
        }

        private static void UpdateScaleInDataByDelta(ScaleData scaleData, float scaleDelta)
        {
            // Values outside [0, 1] map to the nearest end of the scale range.
            scaleDelta = Mathf.Clamp01(scaleDelta);

            Vector3 newScale = Vector3.Lerp(scaleData.StartScale, scaleData.EndScale, scaleDelta);

            foreach (Transform targetTransform in scaleData.TargetTransforms)
            {
                if (UnityExtensions.SafeIsUnityNull(targetTransform) == true)
                {
                    continue;
                }

                scaleData.TransformToDefaultScale.TryGetValue(targetTransform, out Vector3 defaultScale);

                TryUpdateScaleForTransform(targetTransform, defaultScale + newScale);
            }
        }

        private static void TryUpdateScaleForTransform(Transform targetTransform, Vector3 scale)
        {
            if (UnityExtensions.SafeIsUnityNull(targetTransform) == true)
            {
                return;
            }

            targetTransform.localScale = scale;
        }

        private void UpdateVisibilities()
        {
            if (Visibilities == null)
            {
                return;
            }

            foreach (VisibilityData visibilityData in Visibilities)
            {
                UpdateVisibilityInData(visibilityData);
            }
        }

        private static void UpdateVisibilityInData(VisibilityData visibilityData)
        {
            if (!visibilityData.ParentVisualObjectsModificatorComponent)
            {
                return;
            }

            // Without a terrain grid controller, or when the parent reports a prefab stage, the
            // level stays at float.MinValue, no target counts as below water, and targets follow
            // their default visibility alone.
            float waterLevel = float.MinValue;

            if (visibilityData.ParentVisualObjectsModificatorComponent.IsInPrefabStage() == false && PCTerrainGridController.RuntimeOrInEditorInstance)
            {
                waterLevel = PCTerrainGridController.RuntimeOrInEditorInstance.WaterManager.ShallowWaterLevel;
            }

            foreach (Transform targetTransform in visibilityData.TargetTransforms)
            {
                if (UnityExtensions.SafeIsUnityNull(targetTransform) == true)
                {
                    continue;
                }

                visibilityData.TransformToDefaultVisibility.TryGetValue(targetTransform, out bool defaultVisibility);

                // With water level 10 and HideBelowWaterLevel 2, a target with world Y below 8 is
                // hidden; world position is used, so parent transforms affect the result.
                bool isBelowWater = targetTransform.position.y < waterLevel - visibilityData.HideBelowWaterLevel;

                TryUpdateVisibilityForTransform(targetTransform, defaultVisibility && !isBelowWater);
            }
        }

        private static void TryUpdateVisibilityForTransform(Transform targetTransform, bool active)
        {
            if (UnityExtensions.SafeIsUnityNull(targetTransform) == true)
            {
                return;
            }

            // Works on the target's GameObject through TrySetActive rather than on a renderer.
            targetTransform.gameObject.TrySetActive(active);
        }

        private bool IsInPrefabStage()
        {
            return false;
        }

        public float GetCurrentTime()
        {
            // Play time in seconds, used to build the time-based seeds.
            return Time.time;
        }
    }
}
