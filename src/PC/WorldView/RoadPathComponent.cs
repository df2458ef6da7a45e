/*
 * Builds a road from a start transform and a list of point children. SnapPositions drops the start
 * and the points onto the terrain and raises DoRefreshCollision when anything moved or the source
 * assets changed. A rebuild then runs in a fixed order: BeforeRebuildRoad moves spawned instances
 * into pools, RebuildSegments walks grid cells between points and fills them with weighted-random
 * segment assets, RebuildExpands places extra pieces in slots around those segments, and
 * AfterRebuildRoad adjusts rotations, ground alignment and deposits. The steps pass their results
 * through the TMP lists and dictionaries, so each step depends on the one before it. Random picks
 * reseed Unity's global Random from RandomSeed, so the same input gives the same layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.TerrainGrid;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using Zenject;

namespace PC.WorldView {
	/// <summary>
	/// Play-mode startup goes through PrepareForGame, which registers the component with the grid
	/// controller's scene initializator, and TryInitialize. Spawned segments and expands are
	/// RoadPathSegmentComponent instances parented under a shared container and reused through two
	/// pools.
	/// </summary>
	public class RoadPathComponent : MonoBehaviour, ISceneInitializable, IRoadPathSegmentDataClient, IRoadPathDecorationToFrequencyClient {
		/// <summary>
		/// Only logged when exceeded in CalculatePositionsForNewSegments; points beyond it are
		/// still walked.
		/// </summary>
		private const int MAX_POINTS_COUNT = 100;
		/// <summary>
		/// Cap on unique segment positions. Going past it stops the walk after the current point,
		/// and the extra position is still kept.
		/// </summary>
		private const int MAX_PATH_LENGTH = 100;

		/// <summary>
		/// Count is both the array size for per-type buckets and the "no previous type" starting
		/// value in PrepareSegmentsDataToSpawn.
		/// </summary>
		public enum ESegmentType {
			Road = 0,
			Bridge = 1,
			RoofTop = 2,
			Count = 3,
		}

		[Inject] public PCBuildingManager BuildingManager;

		/// <summary>
		/// Resolved from the static instance on every access, so callers cache it in a local inside
		/// loops.
		/// </summary>
		public PC.TerrainGrid.PCTerrainGridController TerrainGridController =>
				PC.TerrainGrid.PCTerrainGridController.RuntimeOrInEditorInstance;

		/// <summary>
		/// When set, SnapPositions raises this controller's DoRefreshCollision as well as its own
		/// whenever a point or the start is moved.
		/// </summary>
		public PC.TerrainGrid.PCTerrainGridControllerInEditMode EditorModeController { get; set; }

		protected virtual HideFlags HideFlag => HideFlags.None;

		/// <summary>
		/// Start of the path for CalculatePositionsForNewSegments: the transform position with
		/// terrain height, grid-snapped when SnapPointsToGrid is set.
		/// </summary>
		[HideInInspector] public Vector3 SnappedStartPosition;
		/// <summary>
		/// Snapped position of the last point, or the start when there are no points.
		/// </summary>
		[HideInInspector] public Vector3 SnappedEndPosition;

		/// <summary>
		/// When false, the stretch from the start to the first point gets no cells; the first point
		/// only sets where filling begins.
		/// </summary>
		public bool StartFromRoot = false;
		public bool SnapPointsToGrid = false;
		public bool DrawAllChildrenGizmos = false;
		public bool DebugMode = false;
		private bool DividedInThisFrame = false;
		/// <summary>
		/// Set when destroyed points are pruned; SnapPositions then renumbers the remaining points
		/// and requests a collision refresh.
		/// </summary>
		private bool WasSomePointDestroyed = false;

		/// <summary>
		/// Base for every UnityEngine.Random.InitState call in segment and expand selection, so the
		/// global random state is overwritten during rebuilds.
		/// </summary>
		public int RandomSeed = 0;

		/// <summary>
		/// Switches Segments, segment width/length and the decoration frequencies to the serialized
		/// custom values instead of SourceSegmentsSet.
		/// </summary>
		[SerializeField] private bool UseCustomSegmentsSet = false;
		[SerializeField] public RoadPathSegmentsSet SourceSegmentsSet = null;
		[SerializeField] private bool UseCustomExpandsSet = false;
		[SerializeField] public RoadPathExpandsSet SourceExpandsSet = null;
		[SerializeField] private bool UseCustomDecorationToFrequency = false;

		/// <summary>
		/// Reset to zero whenever spawned instances are pooled or destroyed, then counted up again
		/// while spawning.
		/// </summary>
		[field: NonSerialized] private int TotalSegmentsCount = 0;
		[field: NonSerialized] private int TotalExpandsCount = 0;
		[field: NonSerialized] private float TotalLength = 0f;

		private bool WasCollideWithOther = false;
		private bool DoRefreshExpands = false;
		/// <summary>
		/// Set by PrepareForGame (play mode only) and by Initialize.
		/// </summary>
		[NonSerialized] private bool IsDuringGame = false;

		/// <summary>
		/// Null when custom segments are off and no source set is assigned; callers guard with
		/// IsNullOrEmpty.
		/// </summary>
		public IReadOnlyList<RoadPathSegmentData> Segments => !UseCustomSegmentsSet
				? !SourceSegmentsSet ? null : SourceSegmentsSet.Segments
				: CustomSegments;

		public IReadOnlyList<RoadPathExpandsSet.RoadPathExpandData> Expands => !UseCustomExpandsSet
				? !SourceExpandsSet ? null : SourceExpandsSet.Expands
				: CustomExpands;

		/// <summary>
		/// Turning on custom segments also forces custom decoration frequencies, whatever
		/// UseCustomDecorationToFrequency says.
		/// </summary>
		private bool CustomDecorationToFrequencyEnabled => UseCustomSegmentsSet || UseCustomDecorationToFrequency;
		public RoadPathDecorationToFrequency DecorationToFrequencyFromSource =>
				!SourceSegmentsSet ? null : SourceSegmentsSet.DecorationToFrequency;

		[HideInInspector]
		public RoadPathDecorationToFrequency DecorationToFrequency => !CustomDecorationToFrequencyEnabled
				? DecorationToFrequencyFromSource
				: CustomDecorationToFrequency;

		public bool DrawGizmos = true;
		public bool DrawSegmentGizmos = true;
		public bool DrawExpandGizmos = true;
		public bool DrawSegmentLabels = true;
		public bool DrawGizmosOnlyIfSelected = true;

		public List<RoadPathPointComponent> Points = new List<RoadPathPointComponent>();

		public bool AutoFixAlignsToGround = true;
		public bool IgnorePlayableObjects = true;

		[field: SerializeField]
		protected Transform SpawnedSegmentsContainer { get; private set; }

		/// <summary>
		/// Lazily finds the container: first the cached one, then the parent of the first spawned
		/// segment if that parent is not this transform (renamed to the standard name), then a
		/// child with that name, and finally a new child at the identity local transform. A
		/// root-level first segment gives no parent, so the search falls through.
		/// </summary>
		public Transform GetSpawnedSegmentsContainer {
			get {
				if (SpawnedSegmentsContainer.SafeIsUnityNull()) {
					if (!SpawnedSegments.IsNullOrEmpty()) {
						RoadPathSegmentComponent firstSpawnedSegmentInstance = SpawnedSegments[0];
						if (!firstSpawnedSegmentInstance.SafeIsUnityNull() &&
						    firstSpawnedSegmentInstance.transform.parent != transform) {
							SpawnedSegmentsContainer = firstSpawnedSegmentInstance.transform.parent;
							if (!SpawnedSegmentsContainer.SafeIsUnityNull()) {
								SpawnedSegmentsContainer.name = "SpawnedSegmentsContainer";
							}
						}
					}

					if (SpawnedSegmentsContainer.SafeIsUnityNull()) {
						SpawnedSegmentsContainer = transform.Find("SpawnedSegmentsContainer");
					}

					if (SpawnedSegmentsContainer.SafeIsUnityNull()) {
						SpawnedSegmentsContainer = new GameObject("SpawnedSegmentsContainer").transform;
						SpawnedSegmentsContainer.parent = transform;
						SpawnedSegmentsContainer.localScale = Vector3.one;
						SpawnedSegmentsContainer.localPosition = Vector3.zero;
						SpawnedSegmentsContainer.localRotation = Quaternion.identity;
					}
				}

				return SpawnedSegmentsContainer;
			}
		}

		/// <summary>
		/// Filled in the order of NewSegmentsToSpawnDictionaryTMP; FindFreeSlotsForExpands reads
		/// consecutive entries as neighbours along the road.
		/// </summary>
		public List<RoadPathSegmentComponent> SpawnedSegments { get; private set; } = new List<RoadPathSegmentComponent>();

		/// <summary>
		/// A value of -1 means "never checked", so the first timestamp comparison always reports an
		/// update.
		/// </summary>
		[NonSerialized] private int LastUpdateTimeStampForSegments = -1;
		[NonSerialized] private int LastUpdateTimeStampForExpands = -1;
		[SerializeField] public RoadPathDecorationToFrequency CustomDecorationToFrequency = new RoadPathDecorationToFrequency();
		[NonSerialized] private int LastUpdateTimeStampForDecorationToFrequency = -1;

		/// <summary>
		/// Width in tiles, used only when UseCustomSegmentsSet is on; otherwise the source set's
		/// width is used, or 1 when there is none.
		/// </summary>
		[SerializeField, Range(1, 20)] private int CustomSegmentWidth = 1;
		[SerializeField, Range(1, 20)] private int CustomSegmentLength = 1;

		[SerializeField] public List<RoadPathSegmentData> CustomSegments = new List<RoadPathSegmentData>();
		[SerializeField] public List<RoadPathExpandsSet.RoadPathExpandData> CustomExpands = new List<RoadPathExpandsSet.RoadPathExpandData>();

		/// <summary>
		/// Keyed by world position; TryAddSegment refuses a second entry at the same position and
		/// logs it.
		/// </summary>
		[SerializeField, HideInInspector]
		private Dictionary<Vector3, RoadPathSegmentData> NewSegmentsToSpawnDictionaryTMP = new Dictionary<Vector3, RoadPathSegmentData>();

		[SerializeField, HideInInspector]
		private List<Vector3> NewSegmentPositionsListTMP = new List<Vector3>();

		/// <summary>
		/// Holds hidden instances between rebuilds, looked up by asset, position and rotation so
		/// matching pieces are reused rather than recreated.
		/// </summary>
		[SerializeField, HideInInspector]
		private RoadPathSpawnedSegmentsPool SpawnedSegmentsPool = new RoadPathSpawnedSegmentsPool();

		public List<RoadPathSegmentComponent> SpawnedExpands { get; private set; } = new List<RoadPathSegmentComponent>();

		/// <summary>
		/// Keyed by the ExpandArea value, so two areas count as the same key only when every field
		/// matches, with LocationData compared by reference.
		/// </summary>
		[SerializeField]
		[HideInInspector]
		private Dictionary<ExpandArea, RoadPathSegmentData> NewExpandsToSpawnDictionaryTMP =
				new Dictionary<ExpandArea, RoadPathSegmentData>();

		[SerializeField]
		[HideInInspector]
		private List<ExpandArea> NewExpandPositionsListTMP = new List<ExpandArea>();

		[SerializeField]
		[HideInInspector]
		private List<ExpandArea> NewExpandConnectionToCenterPositionsListTMP = new List<ExpandArea>();

		private List<Vector3[]> SpawnedExpandVertices = new List<Vector3[]>();
		/// <summary>
		/// Rects taken by this road's expands. Other roads read them in SpawnExpands to avoid
		/// placing overlapping expands.
		/// </summary>
		private List<Rect> SpawnedExpandRects = new List<Rect>();
		private List<Vector3> SpawnedExpandPositions = new List<Vector3>();

		[SerializeField, HideInInspector]
		private RoadPathSpawnedSegmentsPool SpawnedExpandsPool = new RoadPathSpawnedSegmentsPool();

		public int GetTotalSegmentsCount() => TotalSegmentsCount;
		public float GetTotalLength() => TotalLength;

		public bool WasSegmentChanged { get; set; } = false;

		/// <summary>
		/// Groups segment data by length. MinLength stays 0 until the first length is added, and 0
		/// also serves as "unset" while it is being built.
		/// </summary>
		public class LengthToSegmentsDict : Dictionary<int, List<RoadPathSegmentData>> {
			public int MinLength;
			public int MaxLength;
		}

		public bool IsSelected { get; set; } = false;

		public bool DoRefreshCollision { get; set; } = false;
		public bool IsCollideWithOther { get; set; } = false;

		/// <summary>
		/// Only has an effect in play mode: it sets the game flag and hands this component to the
		/// grid controller's scene initializator.
		/// </summary>
		public void PrepareForGame() {
			if (Application.isPlaying) {
				IsDuringGame = true;

				TerrainGridController.SceneInitializator.RegisterToInitialize(this);
			}
		}

		/// <summary>
		/// A thrown exception during initialization is logged and the whole road game object is
		/// destroyed, so one bad road does not stop the rest of the scene.
		/// </summary>
		public void TryInitialize() {
			if (Application.isPlaying) {
				try {
					IsCollideWithOther = false;
					Initialize();
				} catch (Exception e) {
					Debug.LogError(e);
					Destroy(gameObject);
				}
			}
		}

		/// <summary>
		/// Calls Initialize directly on every active road, in any mode and without TryInitialize's
		/// exception handling.
		/// </summary>
		public static void InitializeAllRoads() {
			var roadPathComponents = FindObjectsOfType<RoadPathComponent>();
			foreach (var r in roadPathComponents) {
				r.Initialize();
			}
		}

		public virtual void Initialize() {
			IsDuringGame = true;
		}

		/// <summary>
		/// Takes the first PCBuildingManager among all loaded objects, which can include inactive
		/// ones; it stays null when none exists.
		/// </summary>
		protected virtual void InitializeInEditor() {
			var allRoots = Resources.FindObjectsOfTypeAll<PCBuildingManager>();
			BuildingManager = allRoots.FirstOrDefault();
		}

		/// <summary>
		/// Called on another road whose segment already sits on a cell this road wants, so that
		/// road knows its expands need refreshing.
		/// </summary>
		private void MarkToRefreshExpands() => DoRefreshExpands = true;

		public virtual void OnSegmentChanged() {
			WasSegmentChanged = true;
		}

		/// <summary>
		/// Width in grid tiles; 1 when there is neither a custom value nor a source set.
		/// </summary>
		public virtual int GetSegmentWidth() {
			int value;
			if (!UseCustomSegmentsSet) {
				value = !SourceSegmentsSet ? 1 : SourceSegmentsSet.SegmentWidth;
			} else {
				value = CustomSegmentWidth;
			}

			return value;
		}

		public virtual int GetSegmentLength() {
			int value;
			if (!UseCustomSegmentsSet) {
				value = !SourceSegmentsSet ? 1 : SourceSegmentsSet.SegmentLength;
			} else {
				value = CustomSegmentLength;
			}

			return value;
		}

		/// <summary>
		/// Makes the sibling order and names (Point1, Point2, …) match list order after points were
		/// removed.
		/// </summary>
		private void FixPointsOrder() {
			var count = Points.Count;
			for (int i = 0; i < count; i++) {
				var p = Points[i];
				p.transform.SetSiblingIndex(i);
				p.name = "Point" + (i + 1);
			}
		}

		/// <summary>
		/// Prunes destroyed points, puts the start and each point on terrain height, optionally
		/// snaps them to grid cells, and writes the results back to the transforms. Any movement,
		/// terrain height change or newer asset timestamp sets DoRefreshCollision. The argument
		/// only decides whether moving the start also flags the editor controller.
		/// </summary>
		private void SnapPositions(bool wasSomeWorldChange) {
			var terrainGridController = TerrainGridController;

			int width = GetSegmentWidth();
			int length = GetSegmentWidth();

			// Walks backwards so RemoveAt does not shift entries that are still to be checked.
			for (int i = Points.Count - 1; i >= 0; i--) {
				var p = Points[i];
				if (p.SafeIsUnityNull()) {
					Points.RemoveAt(i);
					WasSomePointDestroyed = true;
				}
			}

			var currentStartPos = transform.position;
			var snappedStartPos = currentStartPos;
			snappedStartPos.y =
					terrainGridController.GetTerrainHeightAtPosition(snappedStartPos);
			SnappedStartPosition = snappedStartPos;
			if (SnapPointsToGrid) {
				SnappedStartPosition = terrainGridController.CalculateSnappedCenterPosition(snappedStartPos, width, length);
			}

			bool isDuringGame = wasSomeWorldChange;

			// Moving the transform sets hasChanged, which the check further down turns into a
			// collision refresh.
			if (!currentStartPos.IsAlmostEqual(SnappedStartPosition)) {
				transform.position = SnappedStartPosition;

				if (isDuringGame && EditorModeController) {
					EditorModeController.DoRefreshCollision = true;
				}
			} else if (SnapPointsToGrid) {
				// Already in place under grid snapping, so any pending transform change is cleared
				// and will not trigger a refresh below.
				transform.hasChanged = false;
			}

			if (Points.Count > 0) {
				foreach (var p in Points) {
					var t = p.transform;
					var currentPos = t.position;

					var snappedPos = currentPos;
					snappedPos.y = terrainGridController.GetTerrainHeightAtPosition(snappedPos);
					// A terrain height change under a point that did not move still counts as a
					// change, because hasChanged is set here.
					if (!p.SnappedPosition.IsAlmostEqual(snappedPos)) {
						p.SnappedPosition = snappedPos;
						t.hasChanged = true;
					}

					// Grid snapping replaces the height-only result with the centre of a
					// width-by-length cell block around the raw position.
					if (SnapPointsToGrid) {
						p.SnappedPosition = terrainGridController.CalculateSnappedCenterPosition(
								currentPos, width, length);
					}

					if (!currentPos.IsAlmostEqual(p.SnappedPosition)) {
						t.position = p.SnappedPosition;

						if (EditorModeController) {
							EditorModeController.DoRefreshCollision = true;
						}

						t.hasChanged = true;
					} else if (SnapPointsToGrid) {
						t.hasChanged = false;
					}

					// Each point's change flag is consumed here, so it raises DoRefreshCollision
					// only once.
					if (t.hasChanged) {
						DoRefreshCollision = true;
						t.hasChanged = false;
					}
				}

				SnappedEndPosition = Points[Points.Count - 1].SnappedPosition;
			} else {
				SnappedEndPosition = SnappedStartPosition;
			}

			// A zero start is taken as a failed snap and replaced by the raw position; a road that
			// was colliding then asks for a fresh collision check.
			if (SnappedStartPosition.IsZero()) {
				SnappedStartPosition = currentStartPos;

				if (IsCollideWithOther || WasCollideWithOther) {
					DoRefreshCollision = true;

					if (EditorModeController) {
						EditorModeController.DoRefreshCollision = true;
					}
				}
			}

			if (transform.hasChanged) {
				DoRefreshCollision = true;

				if (EditorModeController) {
					EditorModeController.DoRefreshCollision = true;
				}

				transform.hasChanged = false;
			}

			if (WasSomePointDestroyed) {
				WasSomePointDestroyed = false;
				FixPointsOrder();
				DoRefreshCollision = true;
			}

			// Asset timestamps are consulted only when nothing else already asked for a refresh.
			// Both checks also advance their stored timestamps when they report true.
			if (!DoRefreshCollision) {
				if (CheckSegmentsWasUpdated()) {
					DoRefreshCollision = true;
				}

				if (CheckExpandsWasUpdated()) {
					DoRefreshCollision = true;
				}
			}
		}

		/// <summary>
		/// Uses &gt;=, so an asset stamped in the same second as the last check still reports an
		/// update. For example, a stored 1000 and an asset stamp of 1000 return true and store the
		/// current second. With custom segments, any single newer segment is enough.
		/// </summary>
		private bool CheckSegmentsWasUpdated() {
			bool value = false;
			if (UseCustomSegmentsSet) {
				foreach (var s in CustomSegments) {
					if (s.LastUpdateTimeStamp >= LastUpdateTimeStampForSegments) {
						value = true;
						break;
					}
				}
			} else {
				if (SourceSegmentsSet != null) {
					if (SourceSegmentsSet.LastUpdateTimeStamp >= LastUpdateTimeStampForSegments) {
						value = true;
					}
				}
			}

			if (value) {
				LastUpdateTimeStampForSegments = GetSecondsSinceEpoch();
			}

			return value;
		}

		/// <summary>
		/// Only SourceExpandsSet's timestamp is consulted, whichever expand list is active.
		/// </summary>
		private bool CheckExpandsWasUpdated() {
			bool value = false;
			if (SourceExpandsSet != null) {
				if (SourceExpandsSet.LastUpdateTimeStamp >= LastUpdateTimeStampForExpands) {
					value = true;
				}
			}

			if (value) {
				LastUpdateTimeStampForExpands = GetSecondsSinceEpoch();
			}

			return value;
		}

		/// <summary>
		/// Empties both spawned lists and both pools, so nothing is reused, then rebuilds with
		/// ground alignment forced on.
		/// </summary>
		private void ForceRebuild() {
			DestroyAllSpawnsAndPools();
			RebuildRoad(true);
		}

		/// <summary>
		/// Runs each stage for every road before starting the next, in sibling-index order. When
		/// expands are placed, every road's segments already exist, and expands of roads handled
		/// earlier are already recorded. Sibling indexes are compared across roads even when they
		/// have different parents.
		/// </summary>
		public static void ForceRebuildAllRoads() {
			var roadPathComponents = FindObjectsOfType<RoadPathComponent>().ToList();
			roadPathComponents.Sort((a, b) =>
					a.transform.GetSiblingIndex().CompareTo(b.transform.GetSiblingIndex()));
			foreach (var r in roadPathComponents) {
				r.SnapPositions(true);
			}

			foreach (var r in roadPathComponents) {
				r.DestroyAllSpawnsAndPools();
			}

			foreach (var r in roadPathComponents) {
				r.BeforeRebuildRoad();
			}

			foreach (var r in roadPathComponents) {
				r.RebuildSegments();
			}

			foreach (var r in roadPathComponents) {
				r.RebuildExpands(false);
			}

			foreach (var r in roadPathComponents) {
				r.AfterRebuildRoad(true);
			}
		}

		private void RebuildRoad() {
			RebuildRoad(false);
		}

		/// <summary>
		/// Expands are not pooled a second time because BeforeRebuildRoad has already pooled them.
		/// </summary>
		private void RebuildRoad(bool byForce) {
			BeforeRebuildRoad();
			RebuildSegments();
			RebuildExpands(false);
			AfterRebuildRoad(byForce);
		}

		/// <summary>
		/// Resetting the timestamps to -1 makes the next SnapPositions check report both asset sets
		/// as updated.
		/// </summary>
		private void DestroyAllSpawnsAndPools() {
			LastUpdateTimeStampForSegments = -1;
			LastUpdateTimeStampForExpands = -1;

			DestroyAllSpawnedSegments();
			DestroyAllPooledSegments();
			DestroyAllSpawnedExpands();
			DestroyAllPooledExpands();
		}

		/// <summary>
		/// After this both spawned lists are empty and their instances sit hidden in the pools,
		/// where SpawnSegments and SpawnExpands can take matching ones back.
		/// </summary>
		private void BeforeRebuildRoad() {
			RefreshDecorationsToFrequency();
			MoveAllSpawnedSegmentsToPool();
			HideAllSpawnedSegmentsInPool();
			MoveAllSpawnedExpandsToPool();
			HideAllSpawnedExpandsInPool();
		}

		/// <summary>
		/// Positions first, then data per position, then instances. The destroy call only affects
		/// SpawnedSegments, which BeforeRebuildRoad has already emptied, so pooled instances
		/// survive for reuse.
		/// </summary>
		private void RebuildSegments() {
			CalculatePositionsForNewSegments();
			PrepareSegmentsDataToSpawn();
			DestroyAllSpawnedSegments();
			SpawnSegments();
		}

		/// <summary>
		/// Clears DoRefreshExpands, computes slots, picks data for them and spawns. With the
		/// default argument, current expands are pooled first.
		/// </summary>
		private void RebuildExpands(bool withMoveAllToPool = true) {
			DoRefreshExpands = false;
			if (withMoveAllToPool) {
				MoveAllSpawnedExpandsToPool();
				HideAllSpawnedExpandsInPool();
			}

			FindFreeSlotsForExpands();
			PrepareExpandsToSpawn();
			RespawnExpands();
		}

		/// <summary>
		/// With the default argument the current expands are pooled and hidden before spawning, so
		/// DestroyAllSpawnedExpands then finds an empty list.
		/// </summary>
		private void RespawnExpands(bool withMoveAllToPool = true) {
			DoRefreshExpands = false;
			if (withMoveAllToPool) {
				MoveAllSpawnedExpandsToPool();
				HideAllSpawnedExpandsInPool();
			}

			DestroyAllSpawnedExpands();
			SpawnExpands();
		}

		/// <summary>
		/// Ground alignment runs when forced, as ForceRebuild and ForceRebuildAllRoads do, or when
		/// AutoFixAlignsToGround is on. Deposits are always updated.
		/// </summary>
		private void AfterRebuildRoad(bool forceFixAlignsToGround) {
			FixSegmentsRotations();
			if (forceFixAlignsToGround || AutoFixAlignsToGround) {
				FixAlignsToGround();
			}

			UpdateDeposits();
		}

		private void RefreshDecorationsToFrequency() {
			if (CustomDecorationToFrequencyEnabled) {
			}
		}

		/// <summary>
		/// Fills NewSegmentPositionsListTMP with the centres of road cells. Each point target is
		/// rounded onto the width grid relative to the previous target. Between two targets, a
		/// greedy walk steps one cell at a time along an axis, keeping cells that touch the
		/// straight line and move strictly closer to the end. Positions are deduplicated in a
		/// HashSet.
		/// </summary>
		private void CalculatePositionsForNewSegments() {
			var segmentPositions = NewSegmentPositionsListTMP;
			segmentPositions.Clear();

			var terrainGridController = TerrainGridController;
			// Two sources for the tile size are used in this class: the grid manager here and in
			// the expand code, and the controller's own UnitsPerTile in SpawnSegments.
			float unitsPerTile = terrainGridController.TerrainGridManager
					.UnitsPerTile;
			float halfUnitsPerTile =
					0.5f * terrainGridController.TerrainGridManager.UnitsPerTile;

			var uniqueSegmentPositions = new HashSet<Vector3>();
			var existingPoints = new HashSet<Vector2>();

			int pointsCount = Points.Count;
			if (pointsCount > MAX_POINTS_COUNT) {
				Debug.LogError("Points.Count > MAX_POINTS_COUNT");
			}

			var counter = 0;
			int width = GetSegmentWidth();
			GetSegmentLength();
			// Slightly enlarges each cell's test square so a line running exactly along a cell
			// border still counts as touching it. For width 2 this gives 0.002 + 0.001 = 0.003.
			float rectangleOffsetError = 0.002f + 0.0005f * width;
			// Equals one full cell width in world units. For example, unitsPerTile 2 and width 1
			// give 2.
			float halfSegmentWidth = unitsPerTile * width;

			int fixedSlotsX = width;
			int fixedSlotsY = width;
			Vector3 prevPoint = SnappedStartPosition;

			// The start is snapped to a width-by-width cell block, the same block size used for
			// every sample below.
			prevPoint = terrainGridController.CalculateSnappedCenterPosition(
					prevPoint, fixedSlotsX, fixedSlotsY, false, false, false);

			bool segmentsOversized = false;

			// Only counts newly added positions. The 101st unique position is still added, sets
			// segmentsOversized, and ends the walk after the current point.
			void TryAddSegmentPosition(Vector3 pos) {
				var addedSome = uniqueSegmentPositions.Add(pos);
				if (addedSome && (uniqueSegmentPositions.Count > MAX_PATH_LENGTH)) {
					segmentsOversized = true;
					Debug.LogError("SpawnedSegments.Count > MAX_PATH_LENGTH");
				}
			}

			foreach (var point in Points) {
				var startLinePoint3D = prevPoint;

				var dirToNextPoint = point.SnappedPosition - startLinePoint3D;
				// Rounds the offset to the next point on x and z to whole cells and keeps y. For
				// example, an offset of (5.3, y, -1.1) with a cell size of 2 becomes (6, y, -2).
				var nextPointSegmentsAligned = startLinePoint3D +
				                               new Vector3(
						                               Mathf.Round(dirToNextPoint.x / halfSegmentWidth) *
						                               halfSegmentWidth,
						                               dirToNextPoint.y,
						                               Mathf.Round(dirToNextPoint.z / halfSegmentWidth) *
						                               halfSegmentWidth);

				var endLinePoint3D = terrainGridController.CalculateSnappedCenterPosition(
						nextPointSegmentsAligned, fixedSlotsX, fixedSlotsY, false, false, false);

				// Adds the stretch start and then walks cell by cell toward endLinePoint3D.
				// existingPoints holds both ends as 2D positions, so walking onto one of them does
				// not add it a second time.
				void FillSegmentsToPoint() {
					var startLinePointFlat3D = new Vector3(startLinePoint3D.x, 0f,
							startLinePoint3D.z);
					var endLinePointFlat3D = new Vector3(endLinePoint3D.x, 0f, endLinePoint3D.z);

					var startLinePoint2D = new Vector2(startLinePoint3D.x, startLinePoint3D.z);
					var endLinePoint2D = new Vector2(endLinePoint3D.x, endLinePoint3D.z);

					// Samples along this stretch reuse the start's height before snapping, and the
					// end of the stretch is added either by the walk or by the next stretch's
					// start.
					TryAddSegmentPosition(prevPoint);
					existingPoints.Add(startLinePoint2D);
					existingPoints.Add(endLinePoint2D);
					var prevSamplePoint = startLinePoint2D;
					var length = (startLinePoint2D - endLinePoint2D).magnitude;

					bool wasSome = false;
					// Starting at the full length means the first accepted step must be strictly
					// closer to the end than the start is.
					var prevDistToEnd = length;
					var checkArray = new[] {
							new Vector2Int(0, -1),
							new Vector2Int(0, 1),
							new Vector2Int(-1, 0),
							new Vector2Int(1, 0),
					};

					// Repeats while a step was accepted. Distance to the end strictly shrinks with
					// each step, so the walk ends at the end cell or when no neighbour qualifies.
					void TryAddSegment() {
						do {
							wasSome = false;
							CheckNeighbors();
						} while (wasSome && !segmentsOversized);
					}

					// Tries -z, +z, -x, +x in that order and takes the first neighbour that
					// passes, so on ties a step along z wins over a step along x.
					void CheckNeighbors() {
						foreach (var d in checkArray) {
							int xMult = d.x;
							int yMult = d.y;

							var nextSamplePoint = new Vector2(
									prevSamplePoint.x + unitsPerTile * fixedSlotsX * xMult,
									prevSamplePoint.y + unitsPerTile * fixedSlotsY * yMult);
							float y = prevPoint.y;

							var nextSamplePoint3D = new Vector3(nextSamplePoint.x, y,
									nextSamplePoint.y);

							nextSamplePoint3D = terrainGridController.CalculateSnappedCenterPosition(
									nextSamplePoint3D, fixedSlotsX, fixedSlotsY, false, false, false);

							nextSamplePoint.x = nextSamplePoint3D.x;
							nextSamplePoint.y = nextSamplePoint3D.z;

							var halfSize = new Vector2(
									halfUnitsPerTile * fixedSlotsX + rectangleOffsetError,
									halfUnitsPerTile * fixedSlotsY + rectangleOffsetError);
							// Math3d tests the flat start–end line against the neighbour's
							// enlarged square, given by its four corners in order.
							if (Math3d.IsLineInRectangle(startLinePointFlat3D, endLinePointFlat3D,
									    new Vector3(nextSamplePoint.x - halfSize.x, 0,
											    nextSamplePoint.y - halfSize.y),
									    new Vector3(nextSamplePoint.x + halfSize.x, 0,
											    nextSamplePoint.y - halfSize.y),
									    new Vector3(nextSamplePoint.x + halfSize.x, 0,
											    nextSamplePoint.y + halfSize.y),
									    new Vector3(nextSamplePoint.x - halfSize.x, 0,
											    nextSamplePoint.y + halfSize.y))) {
								float distToEnd = (nextSamplePoint - endLinePoint2D).magnitude;
								// The neighbour must be strictly closer to the end than both the
								// full length and the last accepted sample, and no farther from
								// the start than the full length, which keeps the walk between the
								// two endpoints.
								if (distToEnd < length && distToEnd < prevDistToEnd) {
									var distToStart =
											(nextSamplePoint - startLinePoint2D).magnitude;
									if (distToStart <= length) {
										// A cell already visited is not added again, but the walk
										// still moves through it.
										var added = existingPoints.Add(nextSamplePoint);
										if (added) {
											TryAddSegmentPosition(nextSamplePoint3D);
										}

										prevSamplePoint = nextSamplePoint;
										prevDistToEnd = distToEnd;
										wasSome = true;
										return;
									}
								}
							}
						}
					}

					TryAddSegment();
				}

				// The stretch from the start to the first point is filled only when StartFromRoot
				// is set; every later stretch is always filled.
				if (counter > 0 || StartFromRoot) {
					FillSegmentsToPoint();
				}

				prevPoint = endLinePoint3D;
				counter++;

				// Stretches add only their start cell directly, so the final endpoint is added
				// here; the HashSet ignores it if the walk already reached it.
				if (counter == pointsCount) {
					TryAddSegmentPosition(prevPoint);
				}

				if (segmentsOversized) {
					break;
				}
			}

			// Replaces the list object rather than refilling the one cleared at the top.
			NewSegmentPositionsListTMP = uniqueSegmentPositions.ToList();
		}

		/// <summary>
		/// Gives each segment position a RoadPathSegmentData, or null when nothing fits. Data of
		/// the road's width is weighted and shuffled, then bucketed by type and length. Positions
		/// are cut into sections at type changes, corners and occupied cells. Each section gets
		/// random pieces whose lengths add up to its cell count times the segment length, and each
		/// piece is placed at the average of the cells it covers.
		/// </summary>
		private void PrepareSegmentsDataToSpawn() {
			var segmentsToSpawn = NewSegmentsToSpawnDictionaryTMP;
			segmentsToSpawn.Clear();

			var terrainGridController = TerrainGridController;
			var segmentPositions = NewSegmentPositionsListTMP;

			// With no data, every position gets null, so SpawnSegments creates nothing for the
			// road.
			if (Segments.IsNullOrEmpty()) {
				Debug.LogError(name + " - No segments!");
				FillWithEmptySegments();
				return;
			}

			var segments = Segments;

			int segmentWidth = GetSegmentWidth();
			int segmentLength = GetSegmentLength();

			var segmentsWithProperWidth = segments.Where(s =>
					s.GetWidth() == segmentWidth).ToList();
			if (segmentsWithProperWidth.Count <= 0) {
				Debug.LogError(name + " - No segments with proper width!");
				FillWithEmptySegments();
				return;
			}

			// Builds a weighted list by repetition. Each positively weighted segment gets
			// round(weight / total × count × 100) copies, at least 1. For two segments with
			// weights 1 and 3, that is 50 and 150 copies out of 200. Zero-weight entries are left
			// out, unless the total weight is not positive, in which case the filtered list is
			// used unchanged.
			var shuffledSegments = new List<RoadPathSegmentData>();
			{
				float totalWeight = 0f;
				var segmentOrderByWeight =
						new SortedDictionary<float, List<RoadPathSegmentData>>();
				foreach (var s in segmentsWithProperWidth) {
					totalWeight += s.Weight;
					if (!segmentOrderByWeight.TryGetValue(s.Weight, out var list)) {
						list = new List<RoadPathSegmentData>();
						segmentOrderByWeight.Add(s.Weight, list);
					}

					list.Add(s);
				}

				if (totalWeight <= 0f) {
					shuffledSegments = segmentsWithProperWidth;
				} else {
					int weightMultiplier = 100;
					int desiredTotalItems = segmentsWithProperWidth.Count * weightMultiplier;

					foreach (var s in segmentsWithProperWidth) {
						if (s.Weight > 0) {
							int itemsToAdd =
									Mathf.RoundToInt((s.Weight / totalWeight) * desiredTotalItems);
							if (itemsToAdd <= 0) {
								itemsToAdd = 1;
							}

							for (int i = 0; i < itemsToAdd; i++) {
								shuffledSegments.Add(s);
							}
						}
					}
				}
			}

			// Reseeding first makes the shuffle, and therefore every later bucket order, repeat
			// for the same RandomSeed.
			UnityEngine.Random.InitState(RandomSeed);
			ExtensionMethods.Shuffle(shuffledSegments);

			int segmentTypesCount = (int) ESegmentType.Count;
			var segmentsByType = new List<RoadPathSegmentData>[segmentTypesCount];
			for (int i = 0; i < segmentTypesCount; i++) {
				segmentsByType[i] = new List<RoadPathSegmentData>();
			}

			// Bridge road assets go to Bridge, road assets whose footprint contains the "GA"
			// marker go to RoofTop, and everything else, deposits included, goes to Road.
			foreach (var s in shuffledSegments) {
				if (s.SegmentAsset is PC.Logistics.PCLogisticRoadAsset roadAsset) {
					if (roadAsset.IsBridge()) {
						segmentsByType[(int) ESegmentType.Bridge].Add(s);
					} else if (roadAsset.Data.Footprint.Contains("GA")) {
						segmentsByType[(int) ESegmentType.RoofTop].Add(s);
					} else {
						segmentsByType[(int) ESegmentType.Road].Add(s);
					}
				} else if (s.SegmentAsset is PCResourceDepositAsset) {
					segmentsByType[(int) ESegmentType.Road].Add(s);
				} else {
					segmentsByType[(int) ESegmentType.Road].Add(s);
				}
			}

			bool haveBridgeAsset = segmentsByType[(int) ESegmentType.Bridge].Count > 0;

			// One length lookup per type, left null when the type has no segments. Min and max are
			// updated only when a new length first appears.
			var lengthToSegmentsByType = new LengthToSegmentsDict[segmentTypesCount];
			for (int t = 0; t < segmentTypesCount; t++) {
				var segmentsOfType = segmentsByType[t];
				if (segmentsOfType.Count > 0) {
					var lengthToSegments = new LengthToSegmentsDict();
					lengthToSegmentsByType[t] = lengthToSegments;

					foreach (var s in segmentsOfType) {
						int length = s.GetLength();

						if (!lengthToSegments.TryGetValue(length, out var sameLengthSegments)) {
							sameLengthSegments = new List<RoadPathSegmentData>();
							lengthToSegments.Add(length, sameLengthSegments);

							if (lengthToSegments.MinLength == 0 ||
							    lengthToSegments.MinLength > length) {
								lengthToSegments.MinLength = length;
							}

							if (lengthToSegments.MaxLength < length) {
								lengthToSegments.MaxLength = length;
							}
						}

						sameLengthSegments.Add(s);
					}
				}
			}

			// Section state carried between positions: the previous type, whether the previous
			// cell asked the next one to start a section, and whether the previous cell was
			// occupied.
			var lastSegmentType = ESegmentType.Count;
			var canCreateNewSection = false;
			bool wasCreatedSection = false;
			var segmentsInSection = 0;
			var prevPos = Vector3.zero;
			var segmentsCount = segmentPositions.Count;

			void TryAddSegment(Vector3 pos, RoadPathSegmentData data) {
				if (segmentsToSpawn.TryGetValue(pos, out var existingData)) {
					Debug.LogError($"segmentsToSpawn already exist: {pos}");
					return;
				}

				segmentsToSpawn.Add(pos, data);
			}

			var typeAvilableForSegmentsCount = new bool[segmentTypesCount];
			for (int i = 0; i < segmentTypesCount; i++) {
				typeAvilableForSegmentsCount[i] = false;
			}

			var sectionsPosesToLengthToSegmentsDict =
					new Dictionary<List<Vector3>, LengthToSegmentsDict>();
			List<Vector3> curSection = null;
			for (int i = 0; i < segmentsCount; i++) {
				var pos = segmentPositions[i];

				var segmentType = ESegmentType.Road;
				// Bridges are chosen only when a bridge asset exists and the cell is at or below
				// shallow water level. Otherwise a positive rooftop value at the position selects
				// RoofTop.
				if (haveBridgeAsset && pos.y <= terrainGridController.WaterManager.ShallowWaterLevel) {
					segmentType = ESegmentType.Bridge;
				} else if (terrainGridController.IsPlayableRoofTopAtPosition(pos) > 0f) {
					segmentType = ESegmentType.RoofTop;
				}

				var lengthToSegments = lengthToSegmentsByType[(int) segmentType];
				// A missing type is logged once after the loop. Its cells get a null lookup, so
				// they receive null data.
				if (lengthToSegments == null || lengthToSegments.Count <= 0) {
					typeAvilableForSegmentsCount[(int) segmentType] = true;
					lengthToSegments = null;
				}

				var isFirs = segmentsInSection == 0;
				var createNewSection = false;
				bool startNewSection = true;
				// segmentsInSection is never reset, so it is zero only for the first position.
				// After that, only a type change counts as a change here.
				bool wasTypeChanged = isFirs || lastSegmentType != segmentType;
				if (!wasTypeChanged) {
					// A new section starts unless the previous, current and next cells share x or
					// share z. At a corner both this cell and, through canCreateNewSection, the
					// next one start sections. For example, cells (0,0), (2,0), (2,2) make (2,0) a
					// section of one cell. The last position never triggers this.
					bool shouldCreateNewSection = (i + 1 < segmentsCount) &&
					                              !((prevPos.x.IsAlmostEqual(segmentPositions[i + 1].x) &&
					                                 prevPos.x.IsAlmostEqual(pos.x)) ||
					                                (prevPos.z.IsAlmostEqual(segmentPositions[i + 1].z) &&
					                                 prevPos.z.IsAlmostEqual(pos.z)));
					createNewSection = shouldCreateNewSection;
					startNewSection = shouldCreateNewSection;
				}

				// A cell is occupied when a playable object there belongs to a road segment that
				// is not an expand, or when it belongs to no road segment and
				// IgnorePlayableObjects is off. Hitting any road segment marks that segment's road
				// to refresh its expands.
				var segmentIsInAlreadyPlayableObject = false;
				var isPlayableObject =
						terrainGridController.GetPlayableObjectAtPosition(pos, false);
				if (isPlayableObject != null) {
					bool ignore = true;
					bool isInRoadPathSegment = false;
					if (isPlayableObject.transform.parent) {
						var roadPathSegmentComponent =
								isPlayableObject.transform.parent
												.GetComponentInParent<RoadPathSegmentComponent>();

						if (roadPathSegmentComponent) {
							isInRoadPathSegment = true;
							roadPathSegmentComponent.GetParentRoadPathComponent()
													.MarkToRefreshExpands();

							if (roadPathSegmentComponent.IsExpand) {
								ignore = false;
							}
						}
					}

					if (!isInRoadPathSegment && IgnorePlayableObjects) {
						ignore = false;
					}

					segmentIsInAlreadyPlayableObject = ignore;
				}

				// An occupied cell starts its own section with a null lookup, and
				// wasCreatedSection forces the next cell to start another, so occupied cells end
				// up in one-cell sections with no data.
				if (startNewSection || canCreateNewSection || segmentIsInAlreadyPlayableObject ||
				    wasCreatedSection) {
					curSection = new List<Vector3>();
					if (segmentIsInAlreadyPlayableObject) {
						lengthToSegments = null;
					}

					sectionsPosesToLengthToSegmentsDict.Add(curSection,
							lengthToSegments);
				}

				// curSection is never null here, because the first position always starts a
				// section.
				curSection.Add(pos);

				lastSegmentType = segmentType;
				canCreateNewSection = createNewSection;
				wasCreatedSection = segmentIsInAlreadyPlayableObject;

				segmentsInSection++;
				prevPos = pos;
			}

			for (int s = 0; s < segmentTypesCount; s++) {
				if (typeAvilableForSegmentsCount[s]) {
					Debug.LogError($"No available segments for: {(ESegmentType) s}");
				}
			}

			bool haveSomeSegmentWithNotMetRequest = false;
			var sectionIndex = -1;
			foreach (var sectionPosToLengthToSegmentsDictPair in
					sectionsPosesToLengthToSegmentsDict) {
				sectionIndex++;
				var section = sectionPosToLengthToSegmentsDictPair.Key;
				var lengthToSegments = sectionPosToLengthToSegmentsDictPair.Value;

				bool sectionWasSettled = false;

				// Measured in segment-length units. For example, 3 cells with segment length 2
				// need pieces totalling 6.
				var desiredLength = section.Count * segmentLength;
				bool haveSegmentLengthAsMultiply = false;
				List<RoadPathSegmentData> segmentsForCategory = null;
				if (lengthToSegments != null) {
					segmentsForCategory = new List<RoadPathSegmentData>();
					foreach (var lengthToSegmentPair in lengthToSegments) {
						int lengthOfThisSegments = lengthToSegmentPair.Key;
						// Candidates are all lengths that fit within the section. The flag records
						// whether any of them divides the total exactly; for a total of 6 with
						// lengths 4 and 3, length 3 sets it and both lengths stay candidates.
						if (lengthOfThisSegments > 0 && lengthOfThisSegments <= desiredLength) {
							if (!haveSegmentLengthAsMultiply &&
							    desiredLength % lengthOfThisSegments == 0) {
								haveSegmentLengthAsMultiply = true;
							}

							var segmentsWithThisLength = lengthToSegmentPair.Value;
							segmentsForCategory.AddRange(segmentsWithThisLength);
						}
					}

					if (!haveSegmentLengthAsMultiply) {
						haveSomeSegmentWithNotMetRequest = true;
					}
				}

				// No candidate fits, so each cell gets null data. This counts as an unmet request
				// only when the type had segments at all.
				if (segmentsForCategory == null || segmentsForCategory.Count <= 0) {
					if (lengthToSegments != null) {
						haveSomeSegmentWithNotMetRequest = true;
					}

					foreach (var pos in section) {
						TryAddSegment(pos, null);
					}

					continue;
				}

				// A second attempt is made only when an exact fill is known to be possible.
				int trys = haveSegmentLengthAsMultiply ? 2 : 1;

				var segmentLengthsToSpawn = new List<int>();
				var segmentsToSpawnForSection = new List<RoadPathSegmentData>();
				for (int t = 0; t < trys; t++) {
					bool lastTry = t == trys - 1;

					int sameSegmentsCount = 0;
					segmentLengthsToSpawn.Clear();
					segmentsToSpawnForSection.Clear();

					// At most desiredLength picks are made, each reseeded with RandomSeed + i +
					// 2t. Sections with the same candidates therefore repeat the same pattern.
					for (int i = 0; i < desiredLength; i++) {
						UnityEngine.Random.InitState(RandomSeed + i + t * 2);
						var selectedSegment =
								ExtensionMethods.GetRandomElement(segmentsForCategory);
						int curSegmentLength = selectedSegment.GetLength();

						// Overshoot check. On the last try the pick is swapped for a segment whose
						// length equals the remaining length; on earlier tries the attempt is dropped.
						// For example, with desired 5, already placed 3 and a pick of 3, the
						// remaining length is 2, so a length-2 segment is looked up.
						var lengthDiff = sameSegmentsCount + curSegmentLength - desiredLength;
						if (lengthDiff > 0) {
							if (lastTry) {
								List<RoadPathSegmentData> fittingSegments;
								if (lengthToSegments.TryGetValue(desiredLength - sameSegmentsCount, out fittingSegments) &&
								    fittingSegments.Count > 0) {
									selectedSegment = ExtensionMethods.GetRandomElement(fittingSegments);
									curSegmentLength = selectedSegment.GetLength();
								} else {
									break;
								}
							} else {
								break;
							}
						}

						sameSegmentsCount += curSegmentLength;
						segmentLengthsToSpawn.Add(curSegmentLength);
						segmentsToSpawnForSection.Add(selectedSegment);

						// An exact fill ends both loops.
						if (sameSegmentsCount == desiredLength) {
							sectionWasSettled = true;
							break;
						}
					}

					if (sectionWasSettled) {
						break;
					}
				}

				// When an exact fill was possible but both attempts failed, the partial picks are
				// discarded so the min-length fallback below runs. Without a dividing length,
				// partial picks are kept and only part of the section is covered.
				if (!sectionWasSettled && haveSegmentLengthAsMultiply) {
					segmentsToSpawnForSection.Clear();
					Debug.LogError("trys == 0");
				}

				// Unit index k maps to cell k / segmentLength, and each piece sits at the average
				// of the cells its units cover. With segment length 1 and picks of length 2 and 1
				// over cells A, B, C, the first piece is centred at (A+B)/2 and the second at C.
				if (sectionWasSettled || segmentsToSpawnForSection.Count > 0) {
					int counter = 0;
					foreach (var segmentDataToSpawn in segmentsToSpawnForSection) {
						int curSegmentLength = segmentDataToSpawn.GetLength();

						Vector3 mid = Vector3.zero;
						for (int i = 0; i < curSegmentLength; i++) {
							int j = (counter + i) / segmentLength;
							mid += section[j];
						}

						mid /= curSegmentLength;

						TryAddSegment(mid, segmentDataToSpawn);
						counter += curSegmentLength;
					}
				} else {
					// Fallback: each cell gets a random segment of the shortest length, seeded by
					// RandomSeed + sectionIndex + cell index, placed at the cell position.
					var minLength = lengthToSegments.MinLength;
					if (minLength == 0) {
						Debug.LogError("minLength == 0");
						continue;
					}

					segmentsForCategory = lengthToSegments[minLength];

					int j = 0;
					foreach (var pos in section) {
						UnityEngine.Random.InitState(RandomSeed + sectionIndex + j);
						var segmentDataBase = ExtensionMethods.GetRandomElement(segmentsForCategory);

						TryAddSegment(pos, segmentDataBase);
						j++;
					}
				}
			}

			if (haveSomeSegmentWithNotMetRequest) {
				Debug.LogError(name + " - No segments with proper length to fulfill all sections!");
			}

			void FillWithEmptySegments() {
				foreach (var pos in segmentPositions) {
					TryAddSegment(pos, null);
				}
			}
		}

		/// <summary>
		/// Creates or reuses one instance for each position that has data. Rotation comes from the
		/// direction from the previous position, or toward the second position for the first one.
		/// Null entries spawn nothing but still become the previous position for the next entry.
		/// </summary>
		private void SpawnSegments() {
			var terrainGridController = TerrainGridController;
			int unitsPerTile = terrainGridController.UnitsPerTile;
			float halfUnitsPerTile = 0.5f * unitsPerTile;

			var prevPos = Vector3.zero;
			var nextPos = Vector3.zero;
			// The second key is used only to orient the first segment.
			if (NewSegmentsToSpawnDictionaryTMP.Count > 1) {
				nextPos = NewSegmentsToSpawnDictionaryTMP.Keys.ElementAt(1);
			}
			int i = 0;
			foreach (var posAndDataPair in NewSegmentsToSpawnDictionaryTMP) {
				var pos = posAndDataPair.Key;
				var segmentDataToSpawn = posAndDataPair.Value;

				if (segmentDataToSpawn != null && segmentDataToSpawn.SegmentAsset != null) {
					int preferredRotationIndex = 0;

					var forward = Vector3.forward;
					float distance = 1f;
					bool success = false;
					// A previous position exactly at the origin is treated as no previous
					// position.
					if (prevPos.IsNotZero()) {
						forward = pos - prevPos;
						success = true;
					} else if (i == 0 && nextPos.IsNotZero()) {
						forward = nextPos - pos;
						success = true;
					}

					if (success) {
						distance = forward.magnitude;
						forward.y = 0;
						forward.Normalize();
						// Angle is unsigned, so +Z gives 0, both ±X give 1 and -Z gives 2; -X is
						// then changed to 3. For example, forward (-1,0,0) gives 90/90 = 1, and x
						// ≈ -1 turns it into 3.
						preferredRotationIndex = Mathf.RoundToInt(Vector3.Angle(Vector3.forward, forward) / 90f);
						if (preferredRotationIndex == 1 &&
						    forward.x.IsAlmostEqual(-1)) {
							preferredRotationIndex = 3;
						}
					}

					var segmentInstance =
							TryGetSpawnedSegmentsFromPool(segmentDataToSpawn.SegmentAsset, pos,
									preferredRotationIndex);

					if (!segmentInstance.SafeIsUnityNull()) {
						// A pooled instance that cannot rebuild at this position is returned to
						// the pool, and a new instance is created below.
						if (!segmentInstance.Rebuild(
								pos, preferredRotationIndex)) {
							MoveSpawnedSegmentToPool(segmentInstance);
							segmentInstance = null;
						}
					}

					string name = "Segment" + (TotalSegmentsCount + 1) + " - " +
					              segmentDataToSpawn.GetName();
					if (segmentInstance.SafeIsUnityNull()) {
						segmentInstance =
								new GameObject(name).AddComponent<RoadPathSegmentComponent>();
						segmentInstance.transform.parent = GetSpawnedSegmentsContainer;
						// In the editor, new instances are not saved with the scene and cannot be
						// edited. In play mode no flags are set.
						segmentInstance.gameObject.hideFlags =
								Application.isPlaying
										? HideFlags.None
										: HideFlags.DontSaveInEditor | HideFlags.NotEditable;
						segmentInstance.Initilize(this, segmentDataToSpawn, false);

						bool builded = segmentInstance.Rebuild(
								pos, preferredRotationIndex);
						if (!builded) {
							Debug.LogError("spawnedSegmentInstance.Rebuild() failed");
						}
					} else {
						segmentInstance.name = name;
					}

					if (segmentInstance) {
						segmentInstance.transform.SetAsLastSibling();
						// AreaRect is what other roads test against in SpawnExpands to avoid
						// overlaps.
						segmentInstance.AreaRect = GetAreaRectForSpawnedSegment(
								segmentInstance, terrainGridController, unitsPerTile,
								halfUnitsPerTile);
						SpawnedSegments.Add(segmentInstance);
						TotalSegmentsCount++;
						// The first segment adds its distance to the next position, later segments
						// add their distance from the previous one, and a lone segment adds 1.
						TotalLength += distance;
					}
				}

				prevPos = pos;
				i++;
			}
		}

		/// <summary>
		/// Finds places where expands can attach. All expands are first aggregated into
		/// per-location data on a 3×3 grid. Then, for each spawned segment, nine offsets (eight
		/// around it plus its centre) are rotated into the segment's frame, giving a connection
		/// point and an outward normal. Points without data or shared by two segments are dropped,
		/// and so are locations no expand allows.
		/// </summary>
		private void FindFreeSlotsForExpands() {
			var expandPositions = NewExpandPositionsListTMP;
			expandPositions.Clear();

			var nextExpandConnectionToCenterPositions = NewExpandConnectionToCenterPositionsListTMP;
			nextExpandConnectionToCenterPositions.Clear();

			if (Expands.IsNullOrEmpty()) {
				return;
			}

			if (Expands.Count <= 0) {
				return;
			}

			float unitsPerTile = TerrainGridController.TerrainGridManager.UnitsPerTile;
			float halfUnitsPerTile = 0.5f * unitsPerTile;

			// Offsets in the segment's local frame, measured in half-widths on x and half-lengths
			// on z. The centre comes last.
			var diagonals = new[] {
					(0, -1),
					(-1, -1),
					(1, -1),
					(-1, 0),
					(1, 0),
					(-1, 1),
					(1, 1),
					(0, 1),
					(0, 0),
			};

			int minTotalExpandLengthFromRoadEdge = int.MaxValue;
			int maxTotalExpandLengthFromRoadEdge = 0;
			var validLocations = default((int, int)[]);
			var validLocationsToMinMaxExpandLength = new Dictionary<(int, int), (int, int)>();
			var validLocationsToMinMaxDistanceToRoadEdge = new Dictionary<(int, int), (int, int)>();
			var validLocationsToData = new Dictionary<(int, int), LocationData>();
			{
				// Indices into PreferredLocations as [column, row] of a 3×3 grid.
				var locationsToCheck = new (int, int)[] {
						(0, 0), (1, 0), (2, 0),
						(0, 1), (1, 1), (2, 1),
						(0, 2), (1, 2), (2, 2),
				};
				var validLocationsHashSet = new HashSet<(int, int)>();

				foreach (var expandData in Expands) {
					var preferredLocations = expandData.PreferredLocations;

					bool canCheckSegmentsInThisExpand = false;

					foreach (var locationToCheck in locationsToCheck) {
						if (!preferredLocations[locationToCheck.Item1, locationToCheck.Item2]) {
							continue;
						}

						canCheckSegmentsInThisExpand = true;
						validLocationsHashSet.Add(
								(locationToCheck.Item1, locationToCheck.Item2));

						foreach (var segmentData in expandData.Segments) {
							if (!validLocationsToData.TryGetValue(locationToCheck,
									    out var locationData)) {
								locationData = new LocationData();
								validLocationsToData.Add(locationToCheck, locationData);
							}

							int width = segmentData.GetWidth();
							int length = segmentData.GetLength();
							int distanceToRoadEdge = segmentData.DistanceToRoadEdge;

							if (!locationData.ExpandWidths.Contains(width)) {
								locationData.ExpandWidths.Add(width);
							}

							if (!locationData.ExpandLengths.Contains(length)) {
								locationData.ExpandLengths.Add(length);
							}

							if (!locationData.DistancesToRoadEdgeToLengths.TryGetValue(
									    distanceToRoadEdge,
									    out var lengths)) {
								lengths = new SortedSet<int>();
								locationData.DistancesToRoadEdgeToLengths.Add(distanceToRoadEdge,
										lengths);
							}

							lengths.Add(length);

							// Keeps the (distance, length) pair with the largest sum. For example,
							// (1,3) replaces (2,1) because 4 > 3.
							int oldVal = locationData.BiggestDistancesToRoadEdgeWithLength.Item1 +
							             locationData.BiggestDistancesToRoadEdgeWithLength.Item2;
							int newValue = distanceToRoadEdge + length;
							if (oldVal < newValue) {
								locationData.BiggestDistancesToRoadEdgeWithLength.Item1 =
										distanceToRoadEdge;
								locationData.BiggestDistancesToRoadEdgeWithLength.Item2 = length;
							}
						}
					}

					if (!canCheckSegmentsInThisExpand) {
						continue;
					}

					// An expand without segments starts its minimums at 0, which pulls the overall
					// minimum to 0.
					int minExpandLengthFromRoadEdge = expandData.Segments.Count == 0
							? 0
							: int.MaxValue;
					int maxExpandLengthFromRoadEdge = 0;
					int minDistanceToRoadEdge =
							expandData.Segments.Count == 0 ? 0 : int.MaxValue;
					int maxDistanceToRoadEdge = 0;
					foreach (var segmentData in expandData.Segments) {
						int length = segmentData.GetLength();
						if (minExpandLengthFromRoadEdge > length) {
							minExpandLengthFromRoadEdge = length;
						}

						if (maxExpandLengthFromRoadEdge < length) {
							maxExpandLengthFromRoadEdge = length;
						}

						int distanceToRoadEdge = segmentData.DistanceToRoadEdge;
						if (minDistanceToRoadEdge > distanceToRoadEdge) {
							minDistanceToRoadEdge = distanceToRoadEdge;
						}

						if (maxDistanceToRoadEdge < distanceToRoadEdge) {
							maxDistanceToRoadEdge = distanceToRoadEdge;
						}
					}

					if (minTotalExpandLengthFromRoadEdge > minExpandLengthFromRoadEdge) {
						minTotalExpandLengthFromRoadEdge = minExpandLengthFromRoadEdge;
					}

					if (maxTotalExpandLengthFromRoadEdge < maxExpandLengthFromRoadEdge) {
						maxTotalExpandLengthFromRoadEdge = maxExpandLengthFromRoadEdge;
					}

					foreach (var locationToCheck in locationsToCheck) {
						if (!preferredLocations[locationToCheck.Item1, locationToCheck.Item2]) {
							continue;
						}

						if (!validLocationsToMinMaxExpandLength.ContainsKey(locationToCheck)) {
							validLocationsToMinMaxExpandLength.Add(locationToCheck,
									(minExpandLengthFromRoadEdge,
											maxExpandLengthFromRoadEdge));
						} else {
							var oldValue = validLocationsToMinMaxExpandLength[locationToCheck];
							if (oldValue.Item1 > minExpandLengthFromRoadEdge) {
								oldValue.Item1 = minExpandLengthFromRoadEdge;
							}

							if (oldValue.Item2 < maxExpandLengthFromRoadEdge) {
								oldValue.Item2 = maxExpandLengthFromRoadEdge;
							}

							validLocationsToMinMaxExpandLength[locationToCheck] = oldValue;
						}

						if (!validLocationsToMinMaxDistanceToRoadEdge.ContainsKey(
								    locationToCheck)) {
							validLocationsToMinMaxDistanceToRoadEdge.Add(locationToCheck,
									(minDistanceToRoadEdge, maxDistanceToRoadEdge));
						} else {
							var oldValue =
									validLocationsToMinMaxDistanceToRoadEdge[locationToCheck];
							if (oldValue.Item1 > minDistanceToRoadEdge) {
								oldValue.Item1 = minDistanceToRoadEdge;
							}

							if (oldValue.Item2 < maxDistanceToRoadEdge) {
								oldValue.Item2 = maxDistanceToRoadEdge;
							}

							validLocationsToMinMaxDistanceToRoadEdge[locationToCheck] = oldValue;
						}
					}
				}

				validLocations = validLocationsHashSet.ToArray();
			}

			// Nothing is placed when no allowed expand has a segment longer than zero.
			if (maxTotalExpandLengthFromRoadEdge <= 0) {
				return;
			}

			var connectionPosition = Vector3.zero;
			var vertex = Vector3.zero;
			var toCenterNormalVector = Vector3.zero;
			int expandsCount = SpawnedSegments.Count;
			var connectionPositionToRemove = new List<Vector3>();
			for (var i = 0; i < expandsCount; i++) {
				var spawnedSegmentInstance = SpawnedSegments[i];
				int width = spawnedSegmentInstance.GetWidth();
				int length = spawnedSegmentInstance.GetLength();
				var pos = spawnedSegmentInstance.transform.position;
				float height = pos.y;
				int rotationIndex = spawnedSegmentInstance.PreferredRotationIndex;
				var rotation = Quaternion.Euler(0f, rotationIndex * 90f, 0f);
				float localOffsetX = width * halfUnitsPerTile;
				float localOffsetZ = length * halfUnitsPerTile;

				RoadPathSegmentComponent nextSpawnedSegmentInstance =
						i + 1 < expandsCount ? SpawnedSegments[i + 1] : null;

				foreach (var (fx, fz) in diagonals) {
					bool isCenter = fx == 0 && fz == 0;

					// Column fx + 1, row 1 - fz, so the forward side (fz = 1) is row 0 and the
					// back side is row 2. For example, (-1, 1) maps to (0, 0).
					var locationKey = (fx + 1, 1 - fz);
					// At a turn, forward slots use the side row. The forward centre takes its
					// column from the rotation difference, wrapped into range: rotation 0 followed
					// by 3 gives -3 + 4 = 1, so key (2,1); rotation 3 followed by 0 gives 3 - 4 =
					// -1, so key (0,1).
					if (fz == 1 && nextSpawnedSegmentInstance &&
					    nextSpawnedSegmentInstance.PreferredRotationIndex != rotationIndex) {
						locationKey = (fx + 1, 1);

						if (fx == 0) {
							int diff =
									rotationIndex -
									nextSpawnedSegmentInstance.PreferredRotationIndex;
							if (diff < -1) {
								diff += 4;
							} else if (diff == 3) {
								diff -= 4;
							}

							locationKey =
									(diff + 1, 1);
						}
					}

					int maxPossibleExpandLength = 0;
					if (validLocationsToData.TryGetValue(locationKey, out var data)) {
						maxPossibleExpandLength = data.MaxExpandLength;
					}

					// The connection point lies on the segment's edge or corner, or at its centre
					// for (0,0), rotated by rotationIndex × 90°.
					vertex.Set(fx * localOffsetX, 0, fz * localOffsetZ);
					toCenterNormalVector.Set(fx, 0, fz);

					vertex = rotation * vertex;
					connectionPosition.Set(pos.x + vertex.x, height, pos.z + vertex.z);

					toCenterNormalVector = rotation * toCenterNormalVector;

					// Expands face back toward the road, so the forward direction is the negated
					// normal. For example, normal (0,0,-1) gives forward (0,0,1) and index 0.
					int expandRotationIndex = rotationIndex;
					if (!isCenter) {
						var forwardTMP = -toCenterNormalVector;

						expandRotationIndex = Mathf.RoundToInt(Vector3.Angle(Vector3.forward, forwardTMP) / 90f);
						if (expandRotationIndex == 1 &&
						    forwardTMP.x.IsAlmostEqual(-1)) {
							expandRotationIndex = 3;
						}
					}

					var expandData = new ExpandArea(connectionPosition, toCenterNormalVector,
							locationKey, expandRotationIndex, length, maxPossibleExpandLength, data);

					// Positions without data, or already used by an earlier area, are collected
					// for removal. Removal below drops every area at that x,z, including the first
					// one, so corners shared by consecutive segments get no expand.
					if (data == null ||
					    nextExpandConnectionToCenterPositions.Any(e =>
							    e.ConnectionPosition.x.IsAlmostEqual(connectionPosition.x) &&
							    e.ConnectionPosition.z.IsAlmostEqual(connectionPosition.z))) {
						connectionPositionToRemove.Add(connectionPosition);
					}

					nextExpandConnectionToCenterPositions.Add(expandData);
				}
			}

			foreach (var positionToRemove in connectionPositionToRemove) {
				nextExpandConnectionToCenterPositions.RemoveAll(e =>
						e.ConnectionPosition.x.IsAlmostEqual(positionToRemove.x) &&
						e.ConnectionPosition.z.IsAlmostEqual(positionToRemove.z));
			}

			// Drops areas whose location no expand lists as preferred.
			for (var i = nextExpandConnectionToCenterPositions.Count - 1; i >= 0; i--) {
				var expandArea = nextExpandConnectionToCenterPositions[i];
				if (!validLocations.Contains(expandArea.LocationIndexes)) {
					nextExpandConnectionToCenterPositions.RemoveAt(i);
				}
			}

			expandPositions.AddRange(nextExpandConnectionToCenterPositions);
		}

		/// <summary>
		/// For each area, picks one segment by roulette from all expands allowed at its location.
		/// Weights become integers ×1000, so 0.2 and 0.8 give 200 and 800. A roll of 0.5 × 1000 =
		/// 500 passes 200 and then reaches 1000, picking the second. The SortedList walks weights
		/// in ascending order, and a zero total picks the first segment.
		/// </summary>
		private void PrepareExpandsToSpawn() {
			var expandPositions = NewExpandPositionsListTMP;
			var expandsToSpawn = NewExpandsToSpawnDictionaryTMP;

			void FillWithEmptyExpands() {
				foreach (var pos in expandPositions) {
					TryAddExpand(pos, null);
				}
			}

			void TryAddExpand(ExpandArea pos, RoadPathSegmentData data) {
				if (expandsToSpawn.TryGetValue(pos, out var existingData)) {
					Debug.LogError($"expandsToSpawn already exist: {pos.ToString()}");
					return;
				}

				expandsToSpawn.Add(pos, data);
			}

			expandsToSpawn.Clear();

			if (Expands.IsNullOrEmpty()) {
				FillWithEmptyExpands();
				return;
			}

			if (expandPositions.Count <= 0) {
				return;
			}

			var counter = 0;
			foreach (var expandPos in expandPositions) {
				var pos = expandPos;
				var percentLengthToSegmentsToSpawnDict =
						new List<RoadPathExpandsSet.RoadPathExpandData>();
				var percentLengthToSegmentsDict = new SortedList<int, List<RoadPathSegmentData>>();
				var sumWeight = 0;
				foreach (var expand in Expands) {
					if (expand.PreferredLocations[pos.LocationIndexes.Item1,
						    pos.LocationIndexes.Item2]) {
						percentLengthToSegmentsToSpawnDict.Add(expand);

						foreach (var s in expand.Segments) {
							var weightAsInt = (int) (s.Weight * 1000f);
							sumWeight += weightAsInt;

							if (!percentLengthToSegmentsDict.TryGetValue(weightAsInt,
									    out var list)) {
								list = new List<RoadPathSegmentData>();
								percentLengthToSegmentsDict.Add(weightAsInt, list);
							}

							list.Add(s);
						}
					}
				}

				if (percentLengthToSegmentsToSpawnDict.Count > 0) {
					// Each area gets its own seed, RandomSeed + area index, so adding one area
					// shifts the picks of every area after it.
					UnityEngine.Random.InitState(RandomSeed + counter);
					var selectedPercentValue = UnityEngine.Random.value * sumWeight;
					RoadPathSegmentData selectedSegment = null;
					int sum = 0;
					foreach (var segmentsPair in percentLengthToSegmentsDict) {
						foreach (var segment in segmentsPair.Value) {
							sum += segmentsPair.Key;
							if (sum >= selectedPercentValue) {
								selectedSegment = segment;
								break;
							}
						}

						if (selectedSegment != null) {
							break;
						}
					}

					if (selectedSegment != null) {
						TryAddExpand(pos, selectedSegment);
					}
				}

				counter++;
			}
		}

		/// <summary>
		/// Places the chosen expands. Each centre lies (length/2 + distanceToRoadEdge) tiles from
		/// the connection point along the normal. Narrow, non-joining segments try several offsets
		/// across the area. Every candidate rect is checked against this road's placed expands and
		/// against other roads' expands and segments, and each free candidate spawns an instance.
		/// </summary>
		private void SpawnExpands() {
			SpawnedExpandPositions.Clear();
			SpawnedExpandVertices.Clear();
			var rects = SpawnedExpandRects;
			rects.Clear();

			var expandsToSpawn = NewExpandsToSpawnDictionaryTMP;
			if (expandsToSpawn.Count <= 0) {
				return;
			}

			// Lists the active roads so their rects can be checked.
			RoadPathComponent[] parentRoadComponents = FindObjectsOfType<RoadPathComponent>();
			var terrainGridController = TerrainGridController;
			float unitsPerTile = terrainGridController.TerrainGridManager.UnitsPerTile;
			float halfUnitsPerTile = 0.5f * unitsPerTile;

			void SpawnExpand(Vector3 pos, int preferredRotationIndex,
					RoadPathSegmentData data) {
				var segmentInstance =
						TryGetSpawnedExpandsFromPool(data.SegmentAsset, pos,
								preferredRotationIndex);

				if (!segmentInstance.SafeIsUnityNull()) {
					if (!segmentInstance.Rebuild(
							pos, preferredRotationIndex)) {
						MoveSpawnedExpandToPool(segmentInstance);
						segmentInstance = null;
					}
				}

				string name = "Expand" + (TotalExpandsCount + 1) + " - " +
				              data.GetName();
				if (segmentInstance.SafeIsUnityNull()) {
					segmentInstance =
							new GameObject(name).AddComponent<RoadPathSegmentComponent>();
					segmentInstance.transform.parent = GetSpawnedSegmentsContainer;
					segmentInstance.gameObject.hideFlags =
							Application.isPlaying
									? HideFlags.None
									: HideFlags.DontSaveInEditor | HideFlags.NotEditable;
					segmentInstance.Initilize(this, data, true);
					bool builded = segmentInstance.Rebuild(
							pos, preferredRotationIndex);
					if (!builded) {
						Debug.LogError("spawnedExpandInstance.Rebuild() failed");
					}
				} else {
					segmentInstance.name = name;
				}

				if (segmentInstance) {
					segmentInstance.transform.SetAsLastSibling();
					segmentInstance.AreaRect = GetAreaRectForSpawnedSegment(
							segmentInstance, terrainGridController, unitsPerTile,
							halfUnitsPerTile);
					SpawnedExpands.Add(segmentInstance);
					TotalExpandsCount++;
				}
			}

			foreach (var orderedExpandPositionAndDataPair in expandsToSpawn) {
				var expandArea = orderedExpandPositionAndDataPair.Key;
				var expandPosition = expandArea.ConnectionPosition;
				var toCenterNormalVector = expandArea.ToCenterNormalVector;

				var segmentDataToSpawn = orderedExpandPositionAndDataPair.Value;
				if (segmentDataToSpawn != null &&
				    segmentDataToSpawn.SegmentAsset != null) {
					int rotationIndex = expandArea.RotationIndex;

					int width = segmentDataToSpawn.GetWidth();
					int length = segmentDataToSpawn.GetLength();
					int distanceToRoadEdge = segmentDataToSpawn.DistanceToRoadEdge;
					bool swapSizes =
							PC.TerrainGrid.PCTerrainGridController.ShouldSwapSlotSizeForObjectBecauseOfRotationIndex(
									rotationIndex);

					int segmentWidth = width;
					int segmentLength = length;
					if (swapSizes) {
						segmentWidth = length;
						segmentLength = width;
					}

					// For example, unitsPerTile 2, length 3 and distance 1 give 2 × (1.5 + 1) = 5.
					float fromConnectorToCenterDistance =
							unitsPerTile * (0.5f * length + distanceToRoadEdge);

					var centerVector =
							toCenterNormalVector * fromConnectorToCenterDistance;
					var centerPos = expandPosition + centerVector;

					// Moves the centre slightly off any exact tile border before it is snapped.
					Vector3 TMP_error = new Vector3(0.0001f, 0, 0.0001f);

					// Perpendicular to the normal in the xz plane. For column 0 it is flipped, so
					// offsets there run in the mirrored direction.
					var crossVectorOrg = new Vector3
					(
							-toCenterNormalVector.z,
							0,
							toCenterNormalVector.x
					);
					bool isEdge = expandArea.LocationIndexes.Item1 == 0;
					if (isEdge) {
						crossVectorOrg = new Vector3
						(
								toCenterNormalVector.z,
								0,
								-toCenterNormalVector.x
						);
					}

					var centerPosWithFloatError = centerPos + TMP_error;

					var centerPositions = new List<Vector3> {centerPosWithFloatError};

					int maxPreferredWidth = expandArea.MaxPreferredWidth;
					// Multiple positions are tried only for segments that do not join others and
					// are narrower than the area allows. For example, a maximum width of 6 and
					// width 2 give maxTry 3, halfWidth 1 and offsets from -2 to 2 tiles.
					if (!segmentDataToSpawn.JoinWithOtherSegments && width < maxPreferredWidth) {
						var isRotatedByDiagonal = (toCenterNormalVector.x * toCenterNormalVector.z).IsNotAlmostZero();

						centerPositions.Clear();
						int maxTry = maxPreferredWidth / 2;
						var halfWidth = width / 2;

						int min = -maxTry + halfWidth;
						int max = +maxTry - halfWidth;

						int jumpStep = 1;

						// On a diagonal normal, offsets run along one axis to one side and along
						// the other axis to the other side. With distance 0, maxTry 3 and max 2,
						// actRight is 2, giving one offset on each side plus the centre.
						if (isRotatedByDiagonal) {
							bool xCondition = toCenterNormalVector.x > 0f;
							bool zCondition = toCenterNormalVector.z < 0f;
							if (isEdge) {
								xCondition = toCenterNormalVector.x < 0f;
								zCondition = toCenterNormalVector.z < 0f;
							}

							var isNotEqual = xCondition != zCondition;

							var crossVectorDiag = isNotEqual
									? new Vector3(0, 0, -toCenterNormalVector.z)
									: new Vector3(-toCenterNormalVector.x, 0, 0);

							void AddWithOffset(int offsetIndex) {
								var diff = crossVectorDiag * (offsetIndex * unitsPerTile);
								centerPositions.Add(centerPosWithFloatError + diff);
							}

							int actRight = Mathf.Max(0, distanceToRoadEdge - maxTry + 1) + max;

							for (int right = actRight - 1; right > 0; right -= jumpStep) {
								AddWithOffset(right);
							}

							centerPositions.Add(centerPosWithFloatError);

							crossVectorDiag = isNotEqual
									? new Vector3(-toCenterNormalVector.x, 0, 0)
									: new Vector3(0, 0, -toCenterNormalVector.z);

							for (int left = 1; left < actRight; left += jumpStep) {
								AddWithOffset(left);
							}
						} else {
							for (int offset = min; offset <= max; offset += jumpStep) {
								var offsetVector = crossVectorOrg * (offset * unitsPerTile);
								var candidatePos = centerPosWithFloatError + offsetVector;
								var snappedCandidatePos =
										terrainGridController.CalculateSnappedCenterPosition(
												candidatePos, segmentWidth, segmentLength, true, true, false);

								// An outermost offset whose snap moved it further outward along a
								// positive offset direction is skipped.
								bool isOuterOffset = offset == min || offset == max;
								bool snappedOutward =
										(snappedCandidatePos.x > candidatePos.x && offsetVector.x > 0f) ||
										(snappedCandidatePos.z > candidatePos.z && offsetVector.z > 0f);
								if (isOuterOffset && snappedOutward) {
									continue;
								}

								// Applies only to expands set back from the road. A candidate is
								// rejected when it is nearer (less half a tile) to another
								// axis-aligned area's connection point than to its own, and its
								// depth along that area's normal plus half a tile is less than
								// this expand's centre distance.
								if (distanceToRoadEdge > 0) {
									bool isTooClose = false;

									void CheckIsTooCloseToOtherEdges() {
										var fromConnection = snappedCandidatePos - expandPosition;
										fromConnection.y = 0f;
										float distanceFromConnection = fromConnection.magnitude;
										foreach (var otherExpandPair in expandsToSpawn) {
											var otherArea = otherExpandPair.Key;
											if (otherArea.ToCenterNormalVector.IsAlmostEqual(toCenterNormalVector) ||
											    (otherArea.ToCenterNormalVector.x * otherArea.ToCenterNormalVector.z)
											    .IsNotAlmostZero()) {
												continue;
											}

											var fromOtherConnection = snappedCandidatePos - otherArea.ConnectionPosition;
											fromOtherConnection.y = 0f;
											if (fromOtherConnection.magnitude - halfUnitsPerTile < distanceFromConnection) {
												var alongOtherNormal = fromOtherConnection;
												alongOtherNormal.Scale(otherArea.ToCenterNormalVector);
												if (Math.Max(Math.Abs(alongOtherNormal.x), Math.Abs(alongOtherNormal.z)) +
												    halfUnitsPerTile < fromConnectorToCenterDistance) {
													isTooClose = true;
													return;
												}
											}
										}
									}

									CheckIsTooCloseToOtherEdges();
									if (isTooClose) {
										continue;
									}
								}

								// The unsnapped candidate is stored, and the loop below snaps it.
								centerPositions.Add(candidatePos);
							}
						}
					}

					foreach (var pos in centerPositions) {
						var snappedPosToAdd =
								terrainGridController
										.CalculateSnappedCenterPosition(
												pos, segmentWidth, segmentLength, true, true);

						// Footprint rect in xz using the rotated width and length, centred on the
						// snapped position.
						var rect = new Rect(new Vector2(
										snappedPosToAdd.x - halfUnitsPerTile * segmentWidth,
										snappedPosToAdd.z - halfUnitsPerTile * segmentLength),
								new Vector2(unitsPerTile * segmentWidth,
										unitsPerTile * segmentLength));

						bool isSomethingInRect = false;
						foreach (var r in rects) {
							// Uses allowInverse, so negative-size rects still compare correctly.
							if (rect.Overlaps(r, true)) {
								isSomethingInRect = true;
								break;
							}
						}

						if (!isSomethingInRect) {
							foreach (var parent in parentRoadComponents) {
								if (parent == this) {
									continue;
								}

								foreach (var r in parent.SpawnedExpandRects) {
									if (rect.Overlaps(r, true)) {
										isSomethingInRect = true;
										break;
									}
								}

								foreach (var se in parent.SpawnedSegments) {
									var r = se.AreaRect;
									if (rect.Overlaps(r, true)) {
										isSomethingInRect = true;
										break;
									}
								}
							}
						}

						if (!isSomethingInRect) {
							rects.Add(rect);
							SpawnedExpandPositions.Add(snappedPosToAdd);
							// The snapped centre is recorded, and the instance is built from the
							// unsnapped position.
							SpawnExpand(pos, rotationIndex, segmentDataToSpawn);
						}
					}
				}
			}
		}

		/// <summary>
		/// Four corners of a spawned segment, derived from its position, size and rotation.
		/// </summary>
		private Vector3[] GetVerticesForSpawnedSegment(
				RoadPathSegmentComponent roadSpawnedSegment,
				PCTerrainGridController terrainGridController,
				float halfUnitsPerTile) {
			var pos = roadSpawnedSegment.transform.position;
			int width = roadSpawnedSegment.GetWidth();
			int length = roadSpawnedSegment.GetLength();
			bool shouldSwapSize =
					PC.TerrainGrid.PCTerrainGridController.ShouldSwapSlotSizeForObjectBecauseOfRotationIndex(
							roadSpawnedSegment.PreferredRotationIndex);
			int fixedSlotsX = width;
			int fixedSlotsY = length;
			if (shouldSwapSize) {
				fixedSlotsX = length;
				fixedSlotsY = width;
			}

			return GetVerticesForPos(pos, width, length, fixedSlotsX, fixedSlotsY, shouldSwapSize,
					terrainGridController, halfUnitsPerTile);
		}

		/// <summary>
		/// Axis-aligned footprint around the segment's position, with width and length swapped when
		/// the rotation calls for it. For example, width 1 and length 3 at rotation 1 cover 3 tiles
		/// on x and 1 on z, when the swap applies to that index.
		/// </summary>
		private Rect GetAreaRectForSpawnedSegment(RoadPathSegmentComponent roadSpawnedSegment,
				PCTerrainGridController terrainGridController,
				float unitsPerTile,
				float halfUnitsPerTile) {
			var pos = roadSpawnedSegment.transform.position;
			int width = roadSpawnedSegment.GetWidth();
			int length = roadSpawnedSegment.GetLength();
			bool shouldSwapSize =
					PC.TerrainGrid.PCTerrainGridController.ShouldSwapSlotSizeForObjectBecauseOfRotationIndex(
							roadSpawnedSegment.PreferredRotationIndex);
			int fixedSlotsX = width;
			int fixedSlotsY = length;
			if (shouldSwapSize) {
				fixedSlotsX = length;
				fixedSlotsY = width;
			}

			var rect = new Rect(new Vector2(
							pos.x - halfUnitsPerTile * fixedSlotsX,
							pos.z - halfUnitsPerTile * fixedSlotsY),
					new Vector2(unitsPerTile * fixedSlotsX,
							unitsPerTile * fixedSlotsY));
			return rect;
		}

		/// <summary>
		/// d is the length axis (z, or x when swapped) and px is perpendicular to it. For width 2,
		/// length 1 and a half tile of 1 without swap, the corners are at ±2 on x and ±1 on z
		/// around the position.
		/// </summary>
		private Vector3[] GetVerticesForPos(Vector3 snappedPos,
				int width, int length, int fixedSlotsX, int fixedSlotsY, bool shouldSwapSize,
				PCTerrainGridController terrainGridController,
				float halfUnitsPerTile) {
			var d = shouldSwapSize ? new Vector3(1, 0, 0) : new Vector3(0, 0, 1);
			var px = new Vector3(d.z, 0, d.x) * (halfUnitsPerTile * width);
			var pz = d * (halfUnitsPerTile * length);

			var vertices = new[] {
					snappedPos - pz - px,
					snappedPos - pz + px,
					snappedPos + pz - px,
					snappedPos + pz + px,
			};

			return vertices;
		}

		/// <summary>
		/// For each vertex, counts rect corners at or below it minus those above it, per axis. A
		/// net 0 means the vertex lies between the corners, and 0 on both axes means it is inside.
		/// For example, corner x values 0,0,2,2 and vertex x 1 give +2 - 2 = 0. When edges are
		/// excluded, corners are scaled by 1.001 about the checked vertices' centroid, and nearly
		/// equal coordinates are ignored. A vertex set that straddles the rect on one axis while
		/// lying between corners on the other also returns true.
		/// </summary>
		private bool CheckIsAnyVertexInsideRectangleVertices(Vector3[] verticesToCheck,
				Vector3[] rectangleVertices, bool canBeOnEdge = false) {
			var center = Vector3.zero;
			var count = verticesToCheck.Length;
			if (count <= 0) {
				return false;
			}

			for (int i = 0; i < count; i++) {
				center += verticesToCheck[i];
			}

			center /= count;
			var xAxisCheck = (false, false, false);
			var zAxisCheck = (false, false, false);
			for (int a = 0; a < count; a++) {
				var vertexToCheck = verticesToCheck[a];

				var counter = (0, 0);
				foreach (var vr in rectangleVertices) {
					var vertexRect = vr;
					if (!canBeOnEdge) {
						vertexRect = ((vertexRect - center) * 1.001f) + center;
					}

					if (canBeOnEdge || !vertexToCheck.x.IsAlmostEqual(vertexRect.x)) {
						if (vertexToCheck.x >= vertexRect.x) {
							counter.Item1++;
						} else if (vertexToCheck.x <= vertexRect.x) {
							counter.Item1--;
						}
					}

					if (canBeOnEdge || !vertexToCheck.z.IsAlmostEqual(vertexRect.z)) {
						if (vertexToCheck.z >= vertexRect.z) {
							counter.Item2++;
						} else if (vertexToCheck.z <= vertexRect.z) {
							counter.Item2--;
						}
					}
				}

				if (counter.Item1 == 0) {
					xAxisCheck.Item2 = true;
				} else if (counter.Item1 < 0) {
					xAxisCheck.Item1 = true;
				} else if (counter.Item1 > 0) {
					xAxisCheck.Item3 = true;
				}

				if (counter.Item2 == 0) {
					zAxisCheck.Item2 = true;
				} else if (counter.Item2 < 0) {
					zAxisCheck.Item1 = true;
				} else if (counter.Item2 > 0) {
					zAxisCheck.Item3 = true;
				}

				if (counter.Item1 == 0 && counter.Item2 == 0) {
					return true;
				}
			}

			if (xAxisCheck.Item2 && zAxisCheck.Item1 && zAxisCheck.Item3) {
				return true;
			}

			if (zAxisCheck.Item2 && xAxisCheck.Item1 && xAxisCheck.Item3) {
				return true;
			}

			return false;
		}

		/// <summary>
		/// Four corners of a strip from the connection point to (distance + length) tiles along x
		/// or z, chosen only by whether the rotation swaps sizes, and width tiles across.
		/// </summary>
		private Vector3[] GetVerticesFromArea(ExpandArea area, RoadPathSegmentData data,
				float unitsPerTile, float halfUnitsPerTile) {
			var connectionPoint = area.ConnectionPosition;
			Vector3 toCenterNormalVector;
			if (PC.TerrainGrid.PCTerrainGridController
			    .ShouldSwapSlotSizeForObjectBecauseOfRotationIndex(area.RotationIndex)) {
				toCenterNormalVector = new Vector3(1, 0, 0);
			} else {
				toCenterNormalVector = new Vector3(0, 0, 1);
			}

			var rotation = new Vector3(toCenterNormalVector.z, 0, toCenterNormalVector.x);

			var centerPos = connectionPoint +
			                toCenterNormalVector *
			                (unitsPerTile *
			                 (data.DistanceToRoadEdge + data.GetLength()));
			var pointLengthVector = rotation * (halfUnitsPerTile * data.GetWidth());
			var vertex1 = connectionPoint - pointLengthVector;
			var vertex2 = connectionPoint + pointLengthVector;

			var vertices = new[] {
					vertex1, vertex2, centerPos - pointLengthVector, centerPos + pointLengthVector,
			};

			return vertices;
		}

		private void FixSegmentsRotations() {
			foreach (RoadPathSegmentComponent spawnedSegment in SpawnedSegments) {
				spawnedSegment.FixObjectsRotation();
			}

			foreach (RoadPathSegmentComponent spawnedExpand in SpawnedExpands) {
				spawnedExpand.FixObjectsRotation();
			}
		}

		/// <summary>
		/// Collects every ground-align component under spawned objects, and does nothing unless one
		/// of them is dirty. Neighbours are found by comparing every pair, for example 50
		/// components give 2450 checks. Then corners are updated, and content is refreshed only for
		/// components whose corners changed.
		/// </summary>
		private void FixAlignsToGround() {
			var allAlignToGround = new List<PCVisibleObjectAlignToGround>();
			bool someIsDirty = false;
			var getTriggeredCounter = 0;

			var allSegments = new List<RoadPathSegmentComponent>(SpawnedSegments);
			allSegments.AddRange(SpawnedExpands);
			foreach (var segmentComponent in allSegments) {
				foreach (var spawnedObject in segmentComponent.SpawnedObjects) {
					PCVisibleObjectAlignToGround[] all =
							spawnedObject
									.GetComponentsInChildren<PCVisibleObjectAlignToGround>();
					allAlignToGround.AddRange(all);
					if (!someIsDirty) {
						foreach (var align in all) {
							if (align.CheckIsDirty()) {
								someIsDirty = true;
								break;
							}
						}
					}
				}
			}

			if (someIsDirty) {
				foreach (var align in allAlignToGround) {
					var neighbors = new List<PCVisibleObjectAlignToGround>();

					foreach (var otherAlign in allAlignToGround) {
						bool isSelf = otherAlign == align;
						if (isSelf) {
							continue;
						}

						bool isNeighbor = otherAlign.IsNeighborWith(align);
						if (isNeighbor) {
							neighbors.Add(otherAlign);
						}
					}

					align.UpdateNeighbors(neighbors);
				}

				var objectsThatWasRefreshed = new List<PCVisibleObjectAlignToGround>();
				foreach (var align in allAlignToGround) {
					if (align.UpdateCorners()) {
						objectsThatWasRefreshed.Add(align);
					}
				}

				foreach (var align in objectsThatWasRefreshed) {
					align.UpdateContent();
					getTriggeredCounter++;
				}
			}

			if (DebugMode) {
				Debug.Log("FixAlignsToGround: " + getTriggeredCounter);
			}
		}

		/// <summary>
		/// The count of successful updates is used only for the debug log.
		/// </summary>
		private void UpdateDeposits() {
			var counter = 0;
			foreach (var spawnedSegment in SpawnedSegments) {
				if (spawnedSegment.TryUpdateDeposits()) {
					++counter;
				}
			}

			foreach (var spawnedExpand in SpawnedExpands) {
				if (spawnedExpand.TryUpdateDeposits()) {
					++counter;
				}
			}

			if (DebugMode) {
				Debug.Log("UpdateDeposits: " + counter);
			}
		}

		/// <summary>
		/// Pooling empties the spawned list and resets the totals, which SpawnSegments counts up
		/// again.
		/// </summary>
		private void MoveAllSpawnedSegmentsToPool() {
			SpawnedSegmentsPool.MoveAllSpawnedObjectsToPool(SpawnedSegments);
			SpawnedSegments.Clear();
			TotalSegmentsCount = 0;
			TotalLength = 0;
		}

		private void MoveAllSpawnedExpandsToPool() {
			SpawnedExpandsPool.MoveAllSpawnedObjectsToPool(SpawnedExpands);
			SpawnedExpands.Clear();
			TotalExpandsCount = 0;
		}

		private void MoveSpawnedSegmentToPool(RoadPathSegmentComponent segmentInstance) {
			SpawnedSegmentsPool.MoveSpawnedObjectToPool(segmentInstance);
		}

		private void MoveSpawnedExpandToPool(RoadPathSegmentComponent expandInstance) {
			SpawnedExpandsPool.MoveSpawnedObjectToPool(expandInstance);
		}

		private void HideAllSpawnedSegmentsInPool() {
			SpawnedSegmentsPool.HideAllSpawnedObjectsInPool();
		}

		private void HideAllSpawnedExpandsInPool() {
			SpawnedExpandsPool.HideAllSpawnedObjectsInPool();
		}

		private void DestroyAllPooledSegments() {
			SpawnedSegmentsPool.DestroyAllPooledObjects();
		}

		private void DestroyAllPooledExpands() {
			SpawnedExpandsPool.DestroyAllPooledObjects();
		}

		private RoadPathSegmentComponent TryGetSpawnedSegmentsFromPool(
				UnityEngine.Object sourceSegmentAsset,
				Vector3 preferredPosition,
				int preferredRotationIndex) {
			return SpawnedSegmentsPool.TryGetSpawnedObjectFromPool(sourceSegmentAsset,
					preferredPosition, preferredRotationIndex);
		}

		private RoadPathSegmentComponent TryGetSpawnedExpandsFromPool(
				UnityEngine.Object sourceExpandAsset,
				Vector3 preferredPosition,
				int preferredRotationIndex) {
			return SpawnedExpandsPool.TryGetSpawnedObjectFromPool(sourceExpandAsset,
					preferredPosition, preferredRotationIndex);
		}

		/// <summary>
		/// DestroyImmediate removes the objects at once, in edit mode as well as play mode; pooled
		/// instances are not touched.
		/// </summary>
		private void DestroyAllSpawnedSegments() {
			foreach (var spawnedSegmentInstance in SpawnedSegments) {
				if (spawnedSegmentInstance) {
					DestroyImmediate(spawnedSegmentInstance.gameObject);
				}
			}

			SpawnedSegments.Clear();
			TotalSegmentsCount = 0;
			TotalLength = 0;
		}

		private void DestroyAllSpawnedExpands() {
			foreach (var spawnedSegmentInstance in SpawnedExpands) {
				if (spawnedSegmentInstance) {
					DestroyImmediate(spawnedSegmentInstance.gameObject);
				}
			}

			SpawnedExpands.Clear();
			TotalExpandsCount = 0;
		}

		public float GetCurrentTime() => Time.time;

		/// <summary>
		/// Whole UTC seconds since the epoch, truncated to int; used as the asset-change timestamp
		/// in the update checks.
		/// </summary>
		public static int GetSecondsSinceEpoch() {
			var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			return (int) (DateTime.UtcNow - epoch).TotalSeconds;
		}

		/// <summary>
		/// Per-location summary of the expand segments allowed there. Its Min/Max properties call
		/// First/Last on the sorted sets, which throw when empty; instances are created only while
		/// adding a segment, so the sets have at least one entry.
		/// </summary>
		public class LocationData {
			public SortedSet<int> ExpandWidths = new SortedSet<int>();
			public SortedSet<int> ExpandLengths = new SortedSet<int>();
			public SortedDictionary<int, SortedSet<int>> DistancesToRoadEdgeToLengths =
					new SortedDictionary<int, SortedSet<int>>();

			/// <summary>
			/// Stored as (distance to road edge, length).
			/// </summary>
			public (int, int) BiggestDistancesToRoadEdgeWithLength = (0, 0);

			public int MinExpandWidth => ExpandWidths.First();
			public int MaxExpandWidth => ExpandWidths.Last();

			public int MinExpandLength => ExpandLengths.First();
			public int MaxExpandLength => ExpandLengths.Last();

			public int MinDistanceToRoadEdge => DistancesToRoadEdgeToLengths.Keys.First();
			public int MaxDistanceToRoadEdge => DistancesToRoadEdgeToLengths.Keys.Last();
		}

		/// <summary>
		/// Value type used as a dictionary key. MaxPreferredWidth limits the spread of offsets in
		/// SpawnExpands, and RotationIndex gives the expand's facing.
		/// </summary>
		public struct ExpandArea {
			public Vector3 ConnectionPosition;
			public Vector3 ToCenterNormalVector;
			public (int, int) LocationIndexes;
			public int RotationIndex;
			public int MaxPreferredWidth;
			public int MaxPreferredLength;
			public LocationData LocationData;

			public ExpandArea(Vector3 connectionPosition, Vector3 toCenterNormalVector,
					(int, int) locationIndexes, int rotationIndex, int maxPreferredWidth, int maxPreferredLength, LocationData locationData) {
				ConnectionPosition = connectionPosition;
				ToCenterNormalVector = toCenterNormalVector;
				LocationIndexes = locationIndexes;
				RotationIndex = rotationIndex;
				MaxPreferredWidth = maxPreferredWidth;
				MaxPreferredLength = maxPreferredLength;
				LocationData = locationData;
			}
		}
	}
}
