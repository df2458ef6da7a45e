/*
 * Picks which child objects of a grid-placed piece are shown by matching the surrounding cells
 * against configured patterns. Each NeighborsExistenceData entry holds a 3x3 or 5x5 boolean table
 * plus objects, rotations and variant togglers. UpdateByNeighborsExistences derives a height
 * window and asks each entry, in list order, to compare its table with the runtime grid through
 * CheckNeighbors and CheckNeighbor. A matching entry picks a rotation index, may reposition its
 * objects in play mode, may lock the center tile, and adds its objects to a show set. Afterwards
 * every known object outside the show set is deactivated and those inside are activated, both for
 * plain objects and for variant objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.TerrainGrid;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using IXRANEX;
using Random = UnityEngine.Random;

namespace PC.WorldView
{
	[Serializable]
	public class NeighborsExistenceController : MonoBehaviour
	{
		/// <summary>
		/// Side of the basic pattern table: the center cell and its eight neighbors.
		/// </summary>
		public const int NeighborsTableSize = 3;
		public const int NeighborsCellsCount = NeighborsTableSize * NeighborsTableSize;

		/// <summary>
		/// Side of the extended table. ResizeNeighbors shifts a 3x3 pattern inside it by
		/// CenterOffset, and a 3x3 table compared with a 5x5 runtime grid can move its window by
		/// CenterOffset.
		/// </summary>
		public const int ExtendedNeighborsTableSize = 5;
		public const int ExtendedNeighborsCellsCount = ExtendedNeighborsTableSize * ExtendedNeighborsTableSize;


		/// <summary>
		/// Chooses how CheckNeighbor treats ladder links between the center tile and an expected
		/// neighbor. None skips the test, OnlyIfCanBeConnected rejects neighbors without a link,
		/// and IgnoreIfCanBeConnected rejects neighbors that have one.
		/// </summary>
		public enum EConnectionsCheckType
		{
			None,
			OnlyIfCanBeConnected,
			IgnoreIfCanBeConnected,
		}
		
		/// <summary>
		/// Mapped in UpdateByNeighborsExistences to an exclusive height window around this object's
		/// y, with a 0.1 tolerance; neighbors outside the window count as absent.
		/// </summary>
		public enum EHeightCheckType
		{					
			None,
			Equal,
			Below,
			BelowOrEqual,
			Above,
			AboveOrEqual
		}

		[SerializeField] public EHeightCheckType HeightCheckType = EHeightCheckType.None;
		[SerializeField] public bool IgnoreRegionsConnectors;
		[SerializeField] public bool OnlyRegionsConnectors;
		[SerializeField] public bool IgnoreUnbuildedRegionsConnectors;
		[SerializeField] public EConnectionsCheckType CheckForConnections = EConnectionsCheckType.None;
		
		/// <summary>
		/// When false, CheckNeighbors runs in exact mode and every cell must match the table both
		/// ways. When true, extra existing neighbors are tolerated and only missing expected ones
		/// fail.
		/// </summary>
		[SerializeField] public bool AcceptMoreThanEqual;
		/// <summary>
		/// Lets a pattern match while some cells fail, as long as at least one compared cell
		/// passes.
		/// </summary>
		[SerializeField] public bool AcceptAtLeastOne;

		/// <summary>
		/// When false, the first matching entry wins. When true, every matching entry contributes
		/// objects, and the rotation index of the last match is kept.
		/// </summary>
		[SerializeField] public bool ApplyForEveryMatch;

		[SerializeField] public bool ApplyRotationOnlyOnSelf;

		[SerializeField] public bool LockCenterTile;
		[SerializeField] public bool ApplyTileLocking;

		/// <summary>
		/// Together with UpdatedDuringGame, limits play-mode updates to the first call made while
		/// the object is active in the hierarchy.
		/// </summary>
		[SerializeField] public bool UpdateOnlyOnceDuringGame;

		[SerializeField] public bool ExtendedVersion;

		/// <summary>
		/// Set by the first play-mode update when UpdateOnlyOnceDuringGame is on;
		/// NeedToCheckNeighborsExistences also reads it.
		/// </summary>
		[SerializeField] private bool UpdatedDuringGame;

		[Serializable]
		public class NeighborsExistenceData
		{
			[Serializable]
			public class ObjectDefaultParamsData
			{
				public Vector3 DefaultLocalPosition = Vector3.zero;
				public Quaternion DefaultLocalRotation = Quaternion.identity;
				public Vector3 DefaultLocalScale = Vector3.one;
			}

			/// <summary>
			/// Flattened square table of 9 or 25 cells, sized by ResizeNeighbors. Neighbors reads
			/// it so that cell [x, y] is element x * side + y.
			/// </summary>
			[SerializeField, HideInInspector] private bool[] NeighborsData = new bool[NeighborsCellsCount];

			[SerializeField, HideInInspector] private List<GameObject> ObjectsData = new List<GameObject>();
			[SerializeField, HideInInspector] private List<int> AvailableRotationsData = new List<int>();

			[SerializeField, HideInInspector] private List<VisualObjectsToggler> VariantsByResultData = new List<VisualObjectsToggler>();

			/// <summary>
			/// Null until RefreshDefaults first runs. It is not serialized, so it is captured again
			/// after each deserialization.
			/// </summary>
			[NonSerialized] private Dictionary<GameObject, ObjectDefaultParamsData> ObjectsDefaultParams = null;

			/// <summary>
			/// Captures each object's local transform only once; later calls return immediately. A
			/// duplicate object in Objects makes Dictionary.Add throw.
			/// </summary>
			public void RefreshDefaults()
			{
				if (ObjectsDefaultParams != null) return;
								
				ObjectsDefaultParams = new Dictionary<GameObject, ObjectDefaultParamsData>();
				int objsCount = ObjectsData.Count;
				for (int i = 0; i < objsCount; i++)
				{
					GameObject obj = ObjectsData[i];
					var defaults = new ObjectDefaultParamsData();
					var objTransform = obj.transform;
					defaults.DefaultLocalPosition = objTransform.localPosition;
					defaults.DefaultLocalRotation = objTransform.localRotation;
					defaults.DefaultLocalScale = objTransform.localScale;
					ObjectsDefaultParams.Add(obj, defaults);
				}
			}

			public void RevertToDefaults()
			{
				// Does nothing before the first RefreshDefaults, so the first update keeps the
				// objects as they are.
				if (ObjectsDefaultParams == null) return;
				
				foreach (var kvp in ObjectsDefaultParams)
				{
					GameObject obj = kvp.Key;
					ObjectDefaultParamsData defaults = kvp.Value;

					var objTransform = obj.transform;
					objTransform.localPosition = defaults.DefaultLocalPosition;
					objTransform.localRotation = defaults.DefaultLocalRotation;
					objTransform.localScale = defaults.DefaultLocalScale;
				}
			}

			[SerializeField] public bool FixHeight = false;
			[SerializeField] public bool FixNormalOffset = false;

			/// <summary>
			/// Last ray cast for the normal-offset adjustment, stored so that OnDrawGizmos can draw
			/// it.
			/// </summary>
			[NonSerialized] public Ray FixNormalOffset_Ray;

			/// <summary>
			/// Shared by every instance and overwritten by each Neighbors read, so a returned table
			/// is only valid until the next read.
			/// </summary>
			[NonSerialized] private static bool[,] NeighborsCache;

			/// <summary>
			/// Compares this entry's table with the runtime grid. Through fixedHeight it reports
			/// the highest y among expected existing neighbors when FixHeight is set, and
			/// float.MinValue otherwise. Without acceptAtLeastOne, the first failing cell returns
			/// false; with it, failures are skipped and the result is true only if some cell
			/// passed. Example: with a 3x3 table, a 5x5 grid and offset (0,0), table cell i, j
			/// reads grid cell i + 1, j + 1, and the center tile is grid [2, 2].
			/// </summary>
			public bool CheckNeighbors(RuntimeNieghborData[,] neighbors, bool ignoreCenter, bool ignoreDiagonal, int centerOffsetX, int centerOffsetY,
				out float fixedHeight, bool mustBeEqualAndNotMore = false, bool acceptAtLeastOne = false, bool canBeLocked = false, float minimumHeight = float.MinValue, float maximumHeight = float.MaxValue,
				bool ignoreRegionsConnectors = false, bool onlyRegionsConnectors = false, bool ignoreUnbuildedRegionsConnectors = false,
				bool applyTileLocking = false, EConnectionsCheckType checkForConnections = EConnectionsCheckType.None)
			{
				fixedHeight = float.MinValue;
				float topHeight = float.MinValue;
				int matchingCount = 0;
				
				bool[,] tableOfNeighbors = Neighbors;
				
				int neighborsTableWidth = tableOfNeighbors.GetLength(0);
				int neighborsTableHeight = tableOfNeighbors.GetLength(1);
				// An empty table never matches.
				if (neighborsTableWidth == 0 || neighborsTableHeight == 0) return false;

				int centerOffsetWidth = 0;
				int centerOffsetHeight = 0;

				int widthCheckOffset = 0;
				int heightCheckOffset = 0;

				int neighborsCellsHorizontalCount = neighbors.GetLength(0);
				int neighborsCellsVerticalCount = neighbors.GetLength(1);

				int widthLimit = neighborsTableWidth;
				int heightLimit = neighborsTableHeight;

				// Runtime Neighbors has odd size and tableOfNeighbors too, hence we can compare centers by starting from GetLength() / 2
				// But if runtime neighbors array has less entries, than Neighbors array - start from 0 on Runtime Neighbors table
				if (neighborsCellsHorizontalCount > neighborsTableWidth)
				{						
					// The grid is larger than the table: shift by one cell to align the centers,
					// then add the requested offset.
					centerOffsetWidth = 1 + centerOffsetX;
					centerOffsetHeight = 1 + centerOffsetY;
				}
				else if (neighborsTableWidth > neighborsCellsHorizontalCount)
				{
					// When the runtime grid is smaller than the table, only the runtime grid's own
					// cells are compared, against the middle of the table.
					widthCheckOffset = (neighborsTableWidth - neighborsCellsHorizontalCount) / 2;
					heightCheckOffset = (neighborsTableHeight - neighborsCellsVerticalCount) / 2;

					// Example: with a 5x5 table and a 3x3 grid, both offsets are 1 and both limits
					// are 3, so grid cell i, j is checked against table column i + 1 and row 3 -
					// j.
					widthLimit = neighborsCellsHorizontalCount;
					heightLimit = neighborsCellsHorizontalCount;
				}

				if (neighborsCellsHorizontalCount != ExtendedNeighborsTableSize)
				{
					// Offsets are only valid with a 5-wide grid. The error is logged, but the
					// check still runs.
					if (centerOffsetX != 0 || centerOffsetY != 0)
					{
						Debug.LogError("centerOffset will do out of range for smaller neighborsArray. Use Extended Version pipeline instead!");
					}
				}

				int halfWidth = widthLimit / 2;
				int halfHeight = heightLimit / 2;

				// Passed to every CheckNeighbor call for the ladder test.
				var centerTile = neighbors[halfWidth + centerOffsetWidth, halfHeight + centerOffsetHeight].Tile;

				for (int j = 0; j < heightLimit; j++)
				{
					for (int i = 0; i < widthLimit; i++)
					{
						// The center is where i, j equal the half-limits; diagonal cells are those
						// where both offsets from the center are nonzero.
						if (ignoreCenter && i == halfWidth && j == halfHeight) continue;
						if (ignoreDiagonal && ((i - halfWidth) * (j - halfHeight) != 0)) continue;

						RuntimeNieghborData neighbor = neighbors[i + centerOffsetWidth, j + centerOffsetHeight];
						
						// The table row index is flipped, so grid row j is compared with table row
						// (height - 1) - j. In a 3x3 table, grid row 0 reads table row 2.
						if (!CheckNeighbor(neighbor, tableOfNeighbors[i + widthCheckOffset, (neighborsTableHeight - 1) - (j + heightCheckOffset)],
							    mustBeEqualAndNotMore, applyTileLocking, minimumHeight, maximumHeight,
							    ignoreUnbuildedRegionsConnectors, ignoreRegionsConnectors, onlyRegionsConnectors, checkForConnections, centerTile, ref topHeight))
						{
							if (!acceptAtLeastOne)
							{
								return false;
							}
						}
						else
						{
							matchingCount++;
						}
					}
				}

				fixedHeight = topHeight;
				// Without acceptAtLeastOne, reaching this point means every compared cell passed.
				return !acceptAtLeastOne || matchingCount > 0;
			}

			/// <summary>
			/// Decides whether one grid cell agrees with its expected value; true also counts the
			/// cell as a match in CheckNeighbors. Presence is first adjusted by locking, the height
			/// window and unbuilt state, then compared; existing expected neighbors then go through
			/// the connector and ladder filters.
			/// </summary>
			private bool CheckNeighbor(RuntimeNieghborData neighborData, bool shouldBe, bool mustBeEqualAndNotMore, bool applyTileLocking, float minimumHeight, float maximumHeight,
				bool ignoreUnbuildedRegionsConnectors, bool ignoreRegionsConnectors, bool onlyRegionsConnectors, EConnectionsCheckType checkForConnections, PCTerrainGridTile centerTile, ref float topHeight)
			{
				bool doExist = neighborData.Exist;
				float posY = neighborData.Position.y;

				// In exact mode with tile locking, an absent cell whose tile holds a lock
				// component counts as present, at the lock object's height.
				if (mustBeEqualAndNotMore && !doExist && applyTileLocking && neighborData.Tile != null)
				{
					var lockComponent = neighborData.Tile.LockPlatformEdgeSetByObject_Component;
					if (!lockComponent.SafeIsUnityNull())
					{
						posY = (lockComponent).transform.position.y;
						doExist = true;
					}
				}

				if (doExist)
				{
					// The bounds are exclusive: a neighbor exactly at minimumHeight or
					// maximumHeight counts as absent.
					if (posY <= minimumHeight)
					{
						doExist = false;
					}

					if (posY >= maximumHeight)
					{
						doExist = false;
					}
				}

				if (doExist && ignoreUnbuildedRegionsConnectors)
				{
					if (neighborData.IsUnbuilded)
					{
						// Unbuilt cells count as absent, and an unbuilt cell where no neighbor is
						// expected fails outright, even in non-exact mode.
						doExist = false;

						if (!shouldBe)
						{
							return false;
						}
					}
				}

				if (mustBeEqualAndNotMore)
				{
					// In exact mode, presence must equal the expectation. Otherwise only a missing
					// expected neighbor fails, and an unexpected one passes.
					if (doExist != shouldBe)
					{
						return false;
					}
				}
				else if (!doExist && shouldBe)
				{
					return false;
				}

				if (doExist)
				{
					if (shouldBe)
					{
						// ignoreRegionsConnectors takes precedence, so onlyRegionsConnectors is
						// tested only when it is off. A null tile passes both tests.
						if (ignoreRegionsConnectors)
						{
							if (neighborData.Tile != null && neighborData.Tile.HasOrWillHaveRegionConnector(true, true))
							{
								return false;
							}
						}
						else
						{
							if (onlyRegionsConnectors)
							{
								if (neighborData.Tile != null && neighborData.Tile.HasOrWillHaveRegionConnector(true, true) == false)
								{
									return false;
								}
							}
						}

						if (checkForConnections == EConnectionsCheckType.OnlyIfCanBeConnected)
						{
							if (PCTerrainGridTile.IsOrWillBeLadderBetweenTiles(centerTile, neighborData.Tile) == false)
							{
								return false;
							}
						}
						else if (checkForConnections == EConnectionsCheckType.IgnoreIfCanBeConnected)
						{
							if (PCTerrainGridTile.IsOrWillBeLadderBetweenTiles(centerTile, neighborData.Tile) == true)
							{
								return false;
							}
						}

						// Keeps the maximum y over the passing expected neighbors; CheckNeighbors
						// hands it back as fixedHeight.
						if (FixHeight && posY > topHeight)
						{
							topHeight = posY;
						}
					}
				}

				return true;	
			}

			/// <summary>
			/// Exposes NeighborsData as a square table through the shared cache. Buffer.BlockCopy
			/// counts bytes, and a bool is one byte there, so the element count equals the byte
			/// count. The side is the square root of the length: 25 gives 5.
			/// </summary>
			public bool[,] Neighbors
			{
				get
				{
					int dataLength = NeighborsData.Length;
					int side = Mathf.RoundToInt(Mathf.Sqrt(dataLength));
					// Reallocated only when the size changes, so instances with the same table
					// size reuse one array.
					if (NeighborsCache == null || NeighborsCache.Length != dataLength)
					{
						NeighborsCache = new bool[side, side];
					}
					
					System.Buffer.BlockCopy(NeighborsData, 0, NeighborsCache, 0, dataLength);
					return NeighborsCache;
				}
				set
				{
					int dataLength = NeighborsData.Length;
					// The assigned table must hold at least as many cells as NeighborsData; the
					// stored size does not change.
					System.Buffer.BlockCopy(value, 0, NeighborsData, 0, dataLength);
				}
			}

			/// <summary>
			/// Converts the table between 3x3 and 5x5 while keeping the pattern. Growing places the
			/// old table in the inner 3x3, shifted by the offsets; shrinking reads the inner 3x3
			/// with the same shift. With zero offsets, old cell 0 becomes cell 6 (row 1, column 1)
			/// of the 5x5 table. Offsets from -1 to 1 keep every index in range. Nothing happens
			/// when the size already matches.
			/// </summary>
			public void ResizeNeighbors(bool extendedVersion, int offsetRow, int offsetColumn)
			{
				int newWidth = extendedVersion ? ExtendedNeighborsTableSize : NeighborsTableSize;
				int newSize = extendedVersion ? ExtendedNeighborsCellsCount : NeighborsCellsCount;
				
				int currentSize = Mathf.RoundToInt(Mathf.Sqrt(NeighborsData.Length));
				if (currentSize != newWidth)
				{
					bool[] newNeighborsData = new bool[newSize];
					if (extendedVersion)
					{
						for (int rowId = 1; rowId < newWidth - 1; rowId++)
						{
							for (int columnId = 1; columnId < newWidth - 1; columnId++)
							{
								newNeighborsData[columnId - offsetColumn + (rowId + offsetRow) * newWidth] = NeighborsData[(columnId - 1) + (rowId - 1) * NeighborsTableSize];
							}
						}
					}
					else
					{
						for (int rowId = 0; rowId < newWidth; rowId++)
						{
							for (int columnId = 0; columnId < newWidth; columnId++)
							{
								newNeighborsData[columnId + rowId * newWidth] = NeighborsData[(columnId + 1) - offsetColumn + (rowId + 1 + offsetRow) * ExtendedNeighborsTableSize];
							}
						}
					}
					
					NeighborsData = newNeighborsData;
				}
			}

			public List<GameObject> Objects
			{
				get { return ObjectsData; }
				set { ObjectsData = value; }
			}

			public List<VisualObjectsToggler> VariantsByResult
			{
				get { return VariantsByResultData; }
				set { VariantsByResultData = value; }
			}

			public List<int> AvailableRotations
			{
				get { return AvailableRotationsData; }
				set { AvailableRotationsData = value; }
			}
		}

		/// <summary>
		/// Passed to CheckNeighbors for every entry; with both defaults on, only the four
		/// orthogonal neighbors are compared.
		/// </summary>
		[SerializeField] public bool IgnoreCenter = true;
		[SerializeField] public bool IgnoreDiagonal = true;

		/// <summary>
		/// Shifts the compared window and the locked center tile. CheckNeighbors applies it only
		/// when the grid is wider than the table. OnExtendedVersionChanged passes x as the row
		/// offset and y as the column offset.
		/// </summary>
		[SerializeField] public Vector2Int CenterOffset = Vector2Int.zero;

		[SerializeField] private List<NeighborsExistenceData> NeighborsExistences = new List<NeighborsExistenceData>();

		private Vector3 DefaultLocalPosition = Vector3.zero;
		private Quaternion DefaultLocalRotation = Quaternion.identity;
		private Vector3 DefaultLocalScale = Vector3.one;

		/// <summary>
		/// Distinct objects of all entries, built on the first UpdateShownObjects call and reused
		/// afterwards, so later changes to the Objects lists are not picked up while it is set.
		/// </summary>
		[NonSerialized] private GameObject[] _AllNeighborsExistencesObjects;
		/// <summary>
		/// Deduplication helper shared by all instances and cleared before each use.
		/// </summary>
		private static readonly HashSet<GameObject> _AllNeighborsExistencesObjectsStaticCacheHelper = new HashSet<GameObject>();

		[NonSerialized] private GameObject[] _AllNeighborsExistencesVariantObjects;
		private static readonly HashSet<GameObject> _AllNeighborsExistencesVariantObjectsStaticCacheHelper = new HashSet<GameObject>();

		private PCTerrainGridManager TerrainGridManager => PCTerrainGridManager.Instance as PCTerrainGridManager;

		private bool HasDefaults;

		private void RefreshDefaults()
		{
			if (HasDefaults) return;
			
			DefaultLocalPosition = transform.localPosition;
			DefaultLocalRotation = transform.localRotation;
			DefaultLocalScale = transform.localScale;
		}

		/// <summary>
		/// Rebuilds each entry's VariantsByResult from the VisualObjectsToggler components on its
		/// Objects, skipping missing objects and objects without the component.
		/// </summary>
		public void FillVariantsByResultByObjects()
		{
			// If someone changes settings(swaps objects etc.), then need to apply it again
			foreach (NeighborsExistenceController.NeighborsExistenceData nb in NeighborsExistences)
			{
				nb.VariantsByResult.Clear();
				foreach (GameObject obj in nb.Objects)
				{
					if (obj)
					{
						var tog = obj.GetComponent<VisualObjectsToggler>();
						if (tog)
						{
							nb.VariantsByResult.Add(tog);
						}
					}
				}
			}
		}

		private void OnNeighborsExistencesChanged()
		{

		}

		/// <summary>
		/// Resizes every entry's table to match ExtendedVersion.
		/// </summary>
		private void OnExtendedVersionChanged()
		{
			foreach (NeighborsExistenceData nb in NeighborsExistences)
			{
				nb.ResizeNeighbors(ExtendedVersion, CenterOffset.x, CenterOffset.y);
			}
		}

		/// <summary>
		/// True when there are entries and the once-only limit has not been used up.
		/// </summary>
		public bool NeedToCheckNeighborsExistences()
		{
			if (NeighborsExistences.IsNullOrEmpty()) return false;
			
			if (UpdateOnlyOnceDuringGame && UpdatedDuringGame)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Static, so all controllers share these sets; they are cleared at the start of each
		/// update and consumed at its end.
		/// </summary>
		private static readonly HashSet<GameObject> CacheFor_UpdateByNeighborsExistences_ObjectsToShow = new HashSet<GameObject>();
		private static readonly HashSet<GameObject> CacheFor_UpdateByNeighborsExistences_AllVariantObjectsToShow = new HashSet<GameObject>();
		
		/// <summary>
		/// Returns true if at least one entry matched. rotationIndex stays 0 when nothing matched,
		/// and an inactive object returns false without touching any child object.
		/// </summary>
		public bool UpdateByNeighborsExistences(Vector3 position, RuntimeNieghborData[,] neighbors, out int rotationIndex, NeighborVariantInfo[,] variants = null)
		{
			rotationIndex = 0;
			if (!gameObject.activeInHierarchy) return false;
			// In play mode the flag is set before any check, so even a call where nothing matches
			// uses up the single update.
			if (UpdateOnlyOnceDuringGame && Application.isPlaying)
			{
				if (UpdatedDuringGame)
				{
					return false;
				}
				else
				{
					UpdatedDuringGame = true;
				}
			}

			bool objectsUpdated = false;

			var objectsToShow = CacheFor_UpdateByNeighborsExistences_ObjectsToShow;
			objectsToShow.Clear();
			var allVariantObjectsToShow = CacheFor_UpdateByNeighborsExistences_AllVariantObjectsToShow;
			allVariantObjectsToShow.Clear();
			int neighborsExistencesCount = NeighborsExistences.Count;

			float height = position.y;
			float epsilon = 0.1f;

			// Default value if we don't have heightCheckType specified - no checks
			float minHeight = float.MinValue;
			float maxHeight = float.MaxValue;

			// Example with y = 2: Equal accepts neighbors strictly between 1.9 and 2.1, Below
			// accepts only those under 1.9, and AboveOrEqual accepts those over 1.9.
			switch (HeightCheckType)
			{
				case EHeightCheckType.None:
					break;
				case EHeightCheckType.Equal:
					minHeight = height - epsilon;
					maxHeight = height + epsilon;
					break;
				case EHeightCheckType.Below:
					maxHeight = height - epsilon;
					break;
				case EHeightCheckType.BelowOrEqual:
					maxHeight = height + epsilon;
					break;
				case EHeightCheckType.Above:
					minHeight = height + epsilon;
					break;
				case EHeightCheckType.AboveOrEqual:
					minHeight = height - epsilon;
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

			// Releases locks held by this controller or by inactive objects anywhere in the grid,
			// so the matching pass below can set them again.
			if (LockCenterTile)
			{
				int lengthZero = neighbors.GetUpperBound(0);
				int lengthOne = neighbors.GetUpperBound(1);
				for (var i = neighbors.GetLowerBound(0); i <= lengthZero; i++)
				{
					for (var j = neighbors.GetLowerBound(1); j <= lengthOne; j++)
					{
						var t = neighbors[i, j].Tile;
						if (t == null) continue;
						var platformComponentObject = t.LockPlatformEdgeSetByObject_Component;
						if (!platformComponentObject.SafeIsUnityNull())
						{
							if (platformComponentObject == this || !platformComponentObject.gameObject.activeInHierarchy)
							{
								t.ResetLockPlatformEdgeSetByObject();
							}
						}
					}
				}
			}

			// Transform adjustments and default restoring run only in play mode; in the editor,
			// objects are still shown and hidden.
			bool canUpdateObjectHashSets = Application.isPlaying;

			foreach (NeighborsExistenceData nb in NeighborsExistences)
			{
				if (nb.CheckNeighbors(neighbors, IgnoreCenter, IgnoreDiagonal, CenterOffset.x, CenterOffset.y, out float fixedHeight, !AcceptMoreThanEqual, AcceptAtLeastOne, LockCenterTile, minHeight, maxHeight,
					    IgnoreRegionsConnectors, OnlyRegionsConnectors, IgnoreUnbuildedRegionsConnectors, ApplyTileLocking, CheckForConnections))
				{
					if (nb.AvailableRotations?.Count > 0)
					{
						// Random.Range with ints excludes the upper bound, so any listed rotation
						// can be picked; without a list, the index is 0 to 3.
						rotationIndex = nb.AvailableRotations[Random.Range(0, nb.AvailableRotations.Count)];
					}
					else
					{
						rotationIndex = Random.Range(0, 4);
					}

					#region - Update objects lists
					var objList = nb.Objects;
					int objListCount = objList.Count;
					if (objListCount > 0)
					{ 
						if (canUpdateObjectHashSets)
						{
							// Restore comes before capture. On the first match nothing is restored
							// and the current transforms become the defaults; later matches start
							// from those defaults, so height and normal adjustments do not stack.
							nb.RevertToDefaults();
							nb.RefreshDefaults();
							
							// Runs only when a neighbor height was found; the world y of every
							// object is set to the highest expected neighbor.
							if (nb.FixHeight && fixedHeight > float.MinValue)
							{
								for (int i = 0; i < objListCount; i++)
								{
									var obj = objList[i];
									var objTransform = obj.transform;
									Vector3 objPos = objTransform.position;
									objPos.y = fixedHeight;
									objTransform.position = objPos;
								}
							}

							if (nb.FixNormalOffset)
							{
								// The facing of the first object drives the ray for all objects.
								var firstObj = objList[0];
								
								// Example with UnitsPerTile 2: the ray starts 2 units ahead along
								// the first object's forward and 3 units up, and runs 6 units
								// backwards against BuildingTopMask.
								float rayDistance = NeighborsTableSize * TerrainGridManager.UnitsPerTile;
								float tileSize = TerrainGridManager.UnitsPerTile;
								var backDir = -firstObj.transform.forward;
								var tileOffset = backDir * tileSize;
								var rayOrigin = transform.position - tileOffset;
								rayOrigin.y += 0.5f * rayDistance;
								nb.FixNormalOffset_Ray = new Ray(rayOrigin, backDir);
								
								if (Physics.Raycast(nb.FixNormalOffset_Ray, out var hit, rayDistance, TerrainGridManager.BuildingTopMask.value))
								{
									// Horizontal offset from the point one tile behind this object
									// to the hit point; the vertical part is dropped.
									var diff = hit.point - (transform.position + tileOffset);
									diff.y = 0f;
									
									// Only surfaces roughly facing along the back axis, about 45
									// degrees off or less, move the objects and turn their forward
									// to the surface normal.
									if (Mathf.Abs(Vector3.Dot(hit.normal, backDir)) > 0.7f)
									{								
										for (int i = 0; i < objListCount; i++)
										{
											var obj = objList[i];
											obj.transform.position = obj.transform.position + diff;
											obj.transform.forward = hit.normal;
										}
									}
								}
							}
						}
						// Objects are added even in edit mode, so visibility still follows the
						// match.
						objectsToShow.AddRange(objList);
					}
					#endregion

					int tilesWidthInNeighbors = neighbors.GetLength(0);
					// Claims the center tile for this controller with the current frame number,
					// unless a lock is already held.
					if (LockCenterTile)
					{
						int tilesHalfLengthInNeighbors = tilesWidthInNeighbors / 2;
						var centerTile = neighbors[tilesHalfLengthInNeighbors + CenterOffset.x, tilesHalfLengthInNeighbors + CenterOffset.y].Tile;
						if (centerTile != null)
						{
							if (centerTile.LockPlatformEdgeSetByObject_Component.SafeIsUnityNull())
							{
								centerTile.SetLockPlatformEdgeSetByObject(this, Time.frameCount);
							}
						}
					}

					#region - Update variant hashsets
					// Variant objects are collected only when a variants grid was passed.
					if (variants != null && nb.VariantsByResult != null)
					{
						foreach (var visualTogglerObject in nb.VariantsByResult)
						{
							var visualToggleObjectNeighborVariants = visualTogglerObject.GetObjectsToActivateByNeighborVariants(variants, true);
							allVariantObjectsToShow.AddRange(visualToggleObjectNeighborVariants);
						}
					}
					#endregion

					objectsUpdated = true;

					// Without ApplyForEveryMatch, later entries are not checked, so entry order
					// sets priority.
					if (ApplyForEveryMatch == false) break;
				}
			}

			// Turns only this object about Y by 90 degrees per index, so 3 gives 270 degrees; with
			// no match this resets it to 0.
			if (ApplyRotationOnlyOnSelf && rotationIndex >= 0)
			{
				transform.localRotation = Quaternion.Euler(0, 90 * rotationIndex, 0);
			}

			#region - for showing
			UpdateShownObjects(ref objectsToShow);
			#endregion

			#region for Varians

			UpdateAllVariantObjects(ref allVariantObjectsToShow);

			#endregion

			return objectsUpdated;
		}

		/// <summary>
		/// The first call builds the object cache while hiding; later calls hide from the cache.
		/// Then everything in the show set is activated.
		/// </summary>
		private void UpdateShownObjects(ref HashSet<GameObject> objectsToShow)
		{
			if (_AllNeighborsExistencesObjects == null)
			{
				UpdateAllNeighborsExistencesObjects(ref objectsToShow);
			}
			else
			{
				var allNeighborsObjectsCount = _AllNeighborsExistencesObjects.Length;
				for (int i = 0; i < allNeighborsObjectsCount; i++)
				{
					var obj = _AllNeighborsExistencesObjects[i];
					UpdateNeighborsObject(obj, ref objectsToShow);
				}
			}

			// Show object that should be shown
			foreach (var obj in objectsToShow)
			{
				obj.TrySetActive(true);
			}
		}

		/// <summary>
		/// Walks entries and objects backwards, adds each object once to the shared helper and
		/// hides it unless it is to be shown, then keeps the helper's contents as the cache.
		/// </summary>
		private void UpdateAllNeighborsExistencesObjects(ref HashSet<GameObject> objectsToShow)
		{
			_AllNeighborsExistencesObjectsStaticCacheHelper.Clear();
			for (int i = (NeighborsExistences.Count - 1); i >= 0; i--)
			{
				var nb = NeighborsExistences[i];
				var objList = nb.Objects;
				for (int j = objList.Count - 1; j >= 0; j--)
				{
					var obj = objList[j];

					if (!_AllNeighborsExistencesObjectsStaticCacheHelper.Add(obj)) continue;
					
					UpdateNeighborsObject(obj, ref objectsToShow);
				}
			}
			_AllNeighborsExistencesObjects = _AllNeighborsExistencesObjectsStaticCacheHelper.ToArray();
		}

		private void UpdateNeighborsObject(GameObject obj, ref HashSet<GameObject> objectsToShow)
		{
			// Only active objects outside the show set are switched off, which avoids redundant
			// SetActive calls.
			if (obj.activeSelf && !objectsToShow.Contains(obj))
			{
				obj.SetActive(false);
			}
		}
		
		/// <summary>
		/// Same pass as UpdateShownObjects, for the objects reachable through the variant togglers.
		/// </summary>
		private void UpdateAllVariantObjects(ref HashSet<GameObject> objectsToShow)
		{
			if (_AllNeighborsExistencesVariantObjects == null)
			{
				UpdateAllNeighborsExistencesVariantObjects(ref objectsToShow);
			}
			else
			{
				var allNeighborsObjectsCount = _AllNeighborsExistencesVariantObjects.Length;
				for (int i = 0; i < allNeighborsObjectsCount; i++)
				{
					var obj = _AllNeighborsExistencesVariantObjects[i];
					UpdateNeighborsVariantObject(obj, ref objectsToShow);
				}
			}

			// Show object that should be shown
			foreach (var obj in objectsToShow)
			{
				obj.TrySetActive(true);
			}
		}

		private void UpdateAllNeighborsExistencesVariantObjects(ref HashSet<GameObject> objectsToShow)
		{
			_AllNeighborsExistencesVariantObjectsStaticCacheHelper.Clear();
			for (int i = (NeighborsExistences.Count - 1); i >= 0; i--)
			{
				var nb = NeighborsExistences[i];
				var visualTogglersWithVariants = nb.VariantsByResult;
				for (int j = visualTogglersWithVariants.Count - 1; j >= 0; j--)
				{
					// Collects every object any toggler can toggle, so variants not chosen this
					// time are hidden.
					var objectByNeighbors = visualTogglersWithVariants[j].ObjectsByNeighborsSet;
					for (int k = objectByNeighbors.Count - 1; k >= 0; k--)
					{
						var objList = objectByNeighbors[k].ObjectsToToggle;
						for (int l = objList.Count - 1; l >= 0; l--)
						{
							var obj = objList[l];

							if (!_AllNeighborsExistencesVariantObjectsStaticCacheHelper.Add(obj)) continue;
					
							UpdateNeighborsVariantObject(obj, ref objectsToShow);
						}
					}
				}
			}
			_AllNeighborsExistencesVariantObjects = _AllNeighborsExistencesVariantObjectsStaticCacheHelper.ToArray();
		}
		
		private void UpdateNeighborsVariantObject(GameObject obj, ref HashSet<GameObject> objectsToShow)
		{
			if (obj.activeSelf && !objectsToShow.Contains(obj))
			{
				obj.SetActive(false);
			}
		}
		
		/// <summary>
		/// Draws each stored FixNormalOffset ray in yellow, with the same length as the raycast.
		/// </summary>
		public void OnDrawGizmos()
		{
			if (!TerrainGridManager) return;

			Gizmos.color = Color.yellow;

			foreach (NeighborsExistenceData data in NeighborsExistences)
			{
				if (data.FixNormalOffset)
				{
					Gizmos.DrawLine(data.FixNormalOffset_Ray.origin, data.FixNormalOffset_Ray.origin + (data.FixNormalOffset_Ray.direction * NeighborsTableSize * TerrainGridManager.UnitsPerTile));
				}
			}
		}
	}
}
