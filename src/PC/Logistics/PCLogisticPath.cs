/*
 * Represents one route from a source tile or logistic point to a destination logistic point, and
 * owns the pathfinding result for that route. Initialize stores the endpoints, creates a pooled
 * PCLogisticPathCalculateCommand and registers the path with the logistic manager state. The
 * command later calls OnCalculated, which adopts the result, frees the command, fires listeners
 * and moves tile visibility subscriptions onto the new tiles. Recalculate marks the result out of
 * date. The user count and the before/after save flags decide whether the path sits under the
 * serializable or non-serializable container, leaves recalculation during a save, or destroys
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Newtonsoft.Json;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using Sirenix.Utilities;
using UnityEngine;
using Object = UnityEngine.Object;
using IXRANEX;
using VM.Pathfinding;

using PC.Positions;
using PC.TerrainGrid;

namespace PC.Logistics {
	public class PCLogisticPath :  VMSerializableScriptableObject, ILogisticPath<PCLogisticPoint, PCLogisticPath, PCPathFindingData, PCAStarNode> {
		/// <summary>
		/// Save-cycle flags. The before-save flag is armed while the path has no users, and
		/// HandleNonSerializedPathBeforeSave sets the after-save flag so that
		/// HandleNonSerializedPathAfterSave acts once per save.
		/// </summary>
		[SerializeField] private bool BindedToBeforeSaveEvent;
		[SerializeField] private bool BindedToAfterSaveEvent;
		/// <summary>
		/// True while this path is in the manager's LogisticPathsToRecalculate set; it keeps the
		/// path from being added or removed twice.
		/// </summary>
		[SerializeField] private bool BindedToRecalculate;
		[SerializeField] private PCPathFindingData PathFindingData;
		[SerializeField] private PCLogisticPathCalculateCommand CalculationCommand;
		[SerializeField] private PCLogisticPoint Source;
		[SerializeField] private PCStructureInstance SourceStructureInstance;
		[SerializeField] private Vector2Int SourceTilePosIndex;
		[SerializeField] private PCLogisticPoint Destination;
		[SerializeField] private PCStructureInstance DestinationStructureInstance;
		[SerializeField] private bool isCalculated;
		/// <summary>
		/// Not serialized, so it is false after loading and the first rebind subscribes to every
		/// tile instead of diffing.
		/// </summary>
		[NonSerialized] private bool IsBindedToTiles;
		[SerializeField] private PCDataTilesTuple.EType AllowedTerrain;
		[SerializeField] private PCPathFindingDataModifiers Modifiers;
		
		[field: SerializeField] public event Action<PCLogisticPath> Calculated;
		[field: SerializeField] public event Action<PCLogisticPath> EventPathDestroyed;
		
		public event Action<PCLogisticPath> EventNonSerializedPathDestroyed; 

		[JsonIgnore] private Delegate[] EventPathDestroyedView => EventPathDestroyed?.GetInvocationList();
		[JsonIgnore] private Delegate[] EventNonSerializedPathDestroyedView => EventNonSerializedPathDestroyed?.GetInvocationList();
		
		/// <summary>
		/// Objects that keep this path alive. The first user added and the last one removed move
		/// the path between the serializable and non-serializable containers.
		/// </summary>
		public HashSet<VMSerializableScriptableObject> PathUsers = new HashSet<VMSerializableScriptableObject>();
		
		/// <summary>
		/// Cleared after each invocation in OnCalculated, so listeners added here fire once, while
		/// Calculated listeners stay subscribed.
		/// </summary>
		[field: SerializeField] private event Action<PCLogisticPath> OnCalculatedEvent;
		[field: SerializeField] private event Action<PCLogisticPath> OnRecalculatingEvent;
		[field: SerializeField] private event Action TileVisibilityChangedEvent;

		public bool ExistPathFindingData => PathFindingData != null;
		/// <summary>
		/// Before the first result arrives, returns the data still held by the running calculation
		/// command.
		/// </summary>
		public PCPathFindingData GetPathFindingData => PathFindingData != null ? PathFindingData : CalculationCommand?.GetPathData;
		public int GetRegisteredUsersCount => PathUsers.Count;
		
		private PCLogisticManager LogisticManager => PCManagerWithState<PCLogisticManagerState>.Instance as PCLogisticManager;
		private IGameManager GameManager => PCGameController.Instance.GetGameManager();

		public PCLogisticPoint GetSource() => Source;
		public PCStructureInstance GetSourceStructureInstance() => SourceStructureInstance;
		public Vector2Int GetSourceTilePosIndex() => SourceTilePosIndex;
		public PCLogisticPoint GetDestination() => Destination;
		public PCStructureInstance GetDestinationStructureInstance() => DestinationStructureInstance;
		public Vector2Int GetDestinationTilePosIndex() => Destination.TilePosIndex;

		public int StraightCost => (int) Source.TilePosIndex.DistanceSquared(Destination.TilePosIndex);

		/// <summary>
		/// Priority of the last Calculate call; Recalculate immediately recalculates only paths
		/// marked low priority.
		/// </summary>
		[JsonIgnore] private bool IsHighPriority = true;

		public void Initialize(PCLogisticPoint source, PCLogisticPoint destination, PCDataTilesTuple.EType allowedTerrain, PCPathFindingDataModifiers modifiers, bool calculate = true, bool isHighPriority = true) {
			Source = source;
			SourceTilePosIndex = Source.TilePosIndex;
			SourceStructureInstance = Source.StructureInstance;
			Destination = destination;
			DestinationStructureInstance = Destination.StructureInstance;
			Initialize(calculate, allowedTerrain, modifiers, isHighPriority);
		}

		/// <summary>
		/// Sets Source to null, so CheckCanAutoDestroy and UnregisterPathUser treat this path as
		/// having a missing endpoint.
		/// </summary>
		public void Initialize(Vector2Int sourceTilePosIndex, PCLogisticPoint destination, PCDataTilesTuple.EType allowedTerrain, PCPathFindingDataModifiers modifiers, bool calculate = true, bool isHighPriority = true) {
			Source = null;
			SourceTilePosIndex = sourceTilePosIndex;
			Destination = destination;
			DestinationStructureInstance = Destination.StructureInstance;
			Initialize(calculate, allowedTerrain, modifiers, isHighPriority);
		}

		public void Initialize(PCAbstractPositionManager positionManager, PCLogisticPoint destination, PCDataTilesTuple.EType allowedTerrain, PCPathFindingDataModifiers modifiers, bool calculate = true, bool isHighPriority = true) {
			if (positionManager.AtLogisticPoint) {
				Initialize(positionManager.LogisticPoint, destination, allowedTerrain, modifiers, calculate, isHighPriority);
			} else {
				Initialize(positionManager.TilePosIndex, destination, allowedTerrain, modifiers, calculate, isHighPriority);
			}
		}

		/// <summary>
		/// Shared tail of the public overloads; the endpoints must already be set, because the
		/// debug name and the calculation command read SourceTilePosIndex and Destination.
		/// </summary>
		private void Initialize(bool calculate, PCDataTilesTuple.EType allowedTerrain, PCPathFindingDataModifiers modifiers, bool isHighPriority) {
			AllowedTerrain = allowedTerrain;
			Modifiers = modifiers;
			isCalculated = false;

			// In debug mode, names the asset like [2:3]->[7:1] from the source and destination
			// tile indices; the command copies this name.
			if (VMAStar<PCAStarNode, PCPathFindingData>.DEBUG_MODE) {
				NameStringBuilder.Clear();
				NameStringBuilder.Append('[');
				NameStringBuilder.Append(SourceTilePosIndex.x);
				NameStringBuilder.Append(':');
				NameStringBuilder.Append(SourceTilePosIndex.y);
				NameStringBuilder.Append("]->[");
				NameStringBuilder.Append(Destination.TilePosIndex.x);
				NameStringBuilder.Append(':');
				NameStringBuilder.Append(Destination.TilePosIndex.y);
				NameStringBuilder.Append(']');
				name = NameStringBuilder.ToString();
			}

			// The command can finish synchronously when source equals destination, so OnCalculated
			// may run before the path joins the recalculation set and the manager's registry.
			CreateAndRunCalculationCommand(calculate, isHighPriority);
			BindToRecalculate();
			LogisticManager.GetState().RegisterPath(this);
		}

		private void CreateAndRunCalculationCommand(bool calculate = true, bool isHighPriority = true) {
			if (CalculationCommand != null) {
				Debug.LogError("CalculationCommand already exist!");
			}

			// Takes the command from the pool; OnCalculated returns it once the result is
			// delivered.
			CalculationCommand = PoolingManager.Create<PCLogisticPathCalculateCommand>(this);
			CalculationCommand.name = name;
			CalculationCommand.Run(this, AllowedTerrain, Modifiers, calculate, isHighPriority);
		}

		public void RegisterPathUser(VMSerializableScriptableObject user) {
			// Acts only on the first distinct user: adding a duplicate or a second user returns
			// early.
			if (!PathUsers.Add(user) || PathUsers.Count != 1) {
				return;
			}
			
			// A used path belongs under the serializable container and drops the before-save
			// handling.
			SetParent(LogisticManager.GetState().SerializablePaths);
			UnbindFromBeforeSaveEvent();
		}
		
		public void UnregisterPathUser(VMSerializableScriptableObject user) {
			// Acts only when the removed user was the last one.
			if (!PathUsers.Remove(user) || PathUsers.Count != 0) {
				return;
			}

			SetAsNonSerializable();

			// A path with a missing endpoint is destroyed at once; otherwise CheckCanAutoDestroy
			// decides.
			if (!Source || !Destination) {
				DestroyImmediate(this);
				return;
			}
			
			CheckCanAutoDestroy();
		}

		/// <summary>
		/// Moves the path under the non-serializable container and arms the before-save flag; the
		/// unbind-then-bind pair leaves the flag set either way.
		/// </summary>
		public void SetAsNonSerializable() {
			SetParent(LogisticManager.GetState().NonSerializablePaths);
			UnbindFromBeforeSaveEvent();
			BindToBeforeSaveEvent();
		}

		/// <summary>
		/// Runs only for armed paths: it takes the path out of recalculation for the save and arms
		/// the after-save step.
		/// </summary>
		private void HandleNonSerializedPathBeforeSave() {
			if (!BindedToBeforeSaveEvent) {
				return;
			}
			
			BindToAfterSaveEvent();
			UnbindFromRecalculate();
		}
		
		/// <summary>
		/// A path that was not auto-destroyed disarms the after-save flag and rejoins
		/// recalculation. The before-save flag stays set, so this cycle repeats on every save until
		/// a user registers.
		/// </summary>
		public void HandleNonSerializedPathAfterSave() {
			if (!BindedToAfterSaveEvent) {
				return;
			}
			
			if (CheckCanAutoDestroy()) {
				return;
			}
			
			UnbindFromAfterSaveEvent();
			BindToRecalculate();
		}

		public void OnBeforeGameSaved() {
			if (CheckCanAutoDestroy()) {
				return;
			}
			HandleNonSerializedPathBeforeSave();
		}

		/// <summary>
		/// Destroys the path only when all of these hold: it has no parent, Source or Destination
		/// is null, and no users remain or every user is a destroyed Unity object. Returns true
		/// after destroying, so callers stop using the path.
		/// </summary>
		private bool CheckCanAutoDestroy() {
			if (!Parent) {
				if (Source == null || Destination == null) {
					if (PathUsers.IsNullOrEmpty() || PathUsers.All(pu => pu.SafeIsUnityNull())) {
						Debug.LogWarning(ToString() + " Auto Destroy Immediate. Source: " + Source + (Source ? "" : " (NotExist)") + ", Destination: " + Destination + (Destination ? "" : " (NotExist)") + ", Parent: " + Parent + (Parent ? "" : " (NotExist)") + PathUsers.Log());
						DestroyImmediate(this);
						return true;
					}
				}
			}

			return false;
		}
		
		/// <summary>
		/// With no destination, Source becomes the destination, and the calculation command then
		/// sees equal endpoints and completes without pathfinding.
		/// </summary>
		public void FixDestination() {
			if (Destination is null) {
				Destination = Source;
			}
		}

		/// <summary>
		/// Cleanup runs only when the game controller allows it and the application is playing. The
		/// destroyed events fire before the path leaves the recalculation set and the manager.
		/// </summary>
		public override void OnDestroy() {
			if (PCGameController.CanExecuteOnDestroyMethod(this) && Application.isPlaying) {
				EventPathDestroyed?.Invoke(this);
				EventNonSerializedPathDestroyed?.Invoke(this);
				UnbindFromRecalculate();
				LogisticManager.GetState().UnregisterPath(this);
				UnbindFromBeforeSaveEvent();
				UnbindFromAfterSaveEvent();
				UnbindEventsFromTiles(PathFindingData?.PathGridTiles);
			}

			base.OnDestroy();
		}
		
		private void BindToRecalculate() {
			if (BindedToRecalculate) {
				return;
			}
			
			BindedToRecalculate = true;
			LogisticManager.GetState().LogisticPathsToRecalculate.Add(this);
		}

		private void UnbindFromRecalculate() {
			if (!BindedToRecalculate) {
				return;
			}
			
			BindedToRecalculate = false;
			LogisticManager.GetState().LogisticPathsToRecalculate.Remove(this);
		}

		private void BindToBeforeSaveEvent() {
			if (BindedToBeforeSaveEvent) {
				return;
			}
			
			BindedToBeforeSaveEvent = true;
		}

		private void UnbindFromBeforeSaveEvent() {
			if (!BindedToBeforeSaveEvent) {
				return;
			}
			
			BindedToBeforeSaveEvent = false;
		}

		private void BindToAfterSaveEvent() {
			if (BindedToAfterSaveEvent) {
				return;
			}
			
			BindedToAfterSaveEvent = true;
		}

		private void UnbindFromAfterSaveEvent() {
			if (!BindedToAfterSaveEvent) {
				return;
			}
			
			BindedToAfterSaveEvent = false;
		}
		
		/// <summary>
		/// These accessors read PathFindingData directly and expect a result to exist;
		/// GetLogisticValue instead returns 0 when there is no data.
		/// </summary>
		public bool Exists() => PathFindingData.Exists();

		public int GetLogisticValue() => PathFindingData == null ? 0 : (int) PathFindingData.PathValue;

		public List<PCTerrainGridTile> GetPathGridTiles() => PathFindingData.PathGridTiles;

		public List<PCAStarNode> GetPathAStarNodes() => PathFindingData.AStarNodes;
		
		public List<float> GetPathCosts() => PathFindingData.PathCosts;

		public bool IsCalculated() => isCalculated;

		public void NotifyOnCalculated(Action<PCLogisticPath> listener) {
			OnCalculatedEvent += listener;
		}

		public void Calculate() {
			Calculate(null);
		}

		public void Calculate(Action<PCLogisticPath> onCalculated) {
			Calculate(onCalculated, true);
		}

		/// <summary>
		/// Listeners passed here join the one-shot OnCalculatedEvent. With no command, as after a
		/// delivered result, a new one is created and started; otherwise the existing command is
		/// re-run.
		/// </summary>
		public void Calculate(Action<PCLogisticPath> onCalculated, bool highPriority) {
			IsHighPriority = highPriority;
			
			if (onCalculated != null) {
				OnCalculatedEvent += onCalculated;
			}

			if (CalculationCommand == null) {
				CreateAndRunCalculationCommand(isHighPriority:highPriority);
			}
			else {
				CalculationCommand.Calculate();
			}
		}

		/// <summary>
		/// Copies the old tile list before the data is replaced, so that the rebind can compare old
		/// and new tiles.
		/// </summary>
		public void OnCalculated(PCPathFindingData pathFindingData) {
			List<PCTerrainGridTile> tilesToUnbind = PathFindingData ? PathFindingData.PathGridTiles.ToList() : null;
			
			// Reparents the result to this path, so the command's pool return sees it no longer
			// owns the data and keeps it.
			pathFindingData.SetParent(this);
			PathFindingData = pathFindingData;
			PoolingManager.ReturnToPool(CalculationCommand);
			CalculationCommand = null;
			isCalculated = true;

			OnCalculatedEvent?.Invoke(this);
			OnCalculatedEvent = null;
			Calculated?.Invoke(this);
			RebindEventsAroundTiles(tilesToUnbind, PathFindingData?.PathGridTiles);
		}

		/// <summary>
		/// Skips paths that were auto-destroyed or are not yet calculated.
		/// </summary>
		public void Recalculate() {
			if (CheckCanAutoDestroy()) {
				return;
			}
			
			if (!isCalculated) {
				return;
			}

			// Snapshot of the tiles taken before SetState, compared with the tiles afterwards so
			// that only changed tiles are rebound.
			List< PCTerrainGridTile> tilesToUnbind = PathFindingData ? PathFindingData.PathGridTiles.ToList() : null;
			PathFindingData.SetState(EPathState.OutOfDate);
			isCalculated = false;

			OnRecalculatingEvent?.Invoke(this);
			RebindEventsAroundTiles(tilesToUnbind, PathFindingData?.PathGridTiles);
			
			// High-priority paths wait for an explicit Calculate call; low-priority ones start a
			// low-priority recalculation at once.
			if (!IsHighPriority) {
				Calculate(null, false);
			}
		}

		/// <summary>
		/// Moves visibility subscriptions from the old tile set to the new one. With no new tiles,
		/// every old tile is unbound. With no old tiles, or when nothing is bound yet, every new
		/// tile is bound. Otherwise only the differences change: old {A,B} and new {B,C} unbind A
		/// and bind C, and B stays subscribed once.
		/// </summary>
		private void RebindEventsAroundTiles(ICollection<PCTerrainGridTile> tilesToUnbind, ICollection<PCTerrainGridTile> tilesToBind) {
			int unbindTilesCount = tilesToUnbind?.Count ?? 0;
			int bindTilesCount = tilesToBind?.Count ?? 0;
			
			if (unbindTilesCount > 0) {
				if (bindTilesCount <= 0) {
					UnbindEventsFromTiles(tilesToUnbind);
				} else {
					if (IsBindedToTiles) {
						tilesToBind = LinqExtensions.ToHashSet(tilesToBind);
						foreach (PCTerrainGridTile tile in tilesToUnbind) {
							if (!tilesToBind.Contains(tile)) {
								UnbindEventsFromTile(tile);
							}
						}
					}
				}
			}

			if (bindTilesCount > 0) {
				if (unbindTilesCount <= 0 || !IsBindedToTiles) {
					BindEventsToTiles(tilesToBind);
				} else {
					tilesToUnbind = LinqExtensions.ToHashSet(tilesToUnbind);
					foreach (PCTerrainGridTile tile in tilesToBind) {
						if (!tilesToUnbind.Contains(tile)) {
							BindEventsToTile(tile);
						}
					}
				}
			}
		}

		private void UnbindEventsFromTiles(ICollection<PCTerrainGridTile> tiles) {
			if (!IsBindedToTiles) {
				return;
			}

			if (tiles == null) {
				return;
			}

			if (tiles.Count <= 0) {
				return;
			}

			foreach (PCTerrainGridTile tile in tiles) {
				UnbindEventsFromTile(tile);
			}
		}

		private void UnbindEventsFromTile(PCTerrainGridTile tile, PCTerrainGridTileVisibilityController.Visibility visibility = PCTerrainGridTileVisibilityController.Visibility.Hidden) {
			tile.VisibilityController.EventVisibilityChanged -= OnTileVisibilityChanged;
		}

		private void BindEventsToTiles(ICollection<PCTerrainGridTile> tiles) {
			if (tiles == null) {
				return;
			}

			if (tiles.Count <= 0) {
				return;
			}

			foreach (PCTerrainGridTile tile in tiles) {
				BindEventsToTile(tile);
			}
		}

		/// <summary>
		/// Sets IsBindedToTiles, which later rebinds check to choose diffing over a full bind.
		/// </summary>
		private void BindEventsToTile(PCTerrainGridTile tile) {
			tile.VisibilityController.EventVisibilityChanged += OnTileVisibilityChanged;
			IsBindedToTiles = true;
		}

		public void UnnotifyOnTileVisibilityChange(Action onTileVisibilityChanged) {
			TileVisibilityChangedEvent -= onTileVisibilityChanged;
		}

		/// <summary>
		/// Removing the listener first keeps it subscribed at most once; NotifyOnRecalculating does
		/// the same.
		/// </summary>
		public void NotifyOnTileVisibilityChange(Action onTileVisibilityChanged) {
			TileVisibilityChangedEvent -= onTileVisibilityChanged;
			TileVisibilityChangedEvent += onTileVisibilityChanged;
		}

		/// <summary>
		/// Forwards any visibility change on a path tile as a parameterless notification.
		/// </summary>
		private void OnTileVisibilityChanged(PCTerrainGridTile tile, PCTerrainGridTileVisibilityController.Visibility visibility) {
			TileVisibilityChangedEvent?.Invoke();
		}

		public void NotifyOnRecalculating(Action<PCLogisticPath> onPathRecalculating) {
			OnRecalculatingEvent -= onPathRecalculating;
			OnRecalculatingEvent += onPathRecalculating;
		}

		public void UnnotifyOnRecalculating(Action<PCLogisticPath> onPathRecalculating) {
			OnRecalculatingEvent -= onPathRecalculating;
		}

		/// <summary>
		/// Drops the caller's recalculation listener and releases the pathfinding data once no such
		/// listeners remain.
		/// </summary>
		public void Release(Action<PCLogisticPath> onPathRecalculating) {
			OnRecalculatingEvent -= onPathRecalculating;

			if (OnRecalculatingEvent == null) {
				PathFindingData.Release();
			}
		}

		/// <summary>
		/// Maps travel progress to a tile. Progress, expected in 0..1, picks a starting index in
		/// PathCosts. The code then scans forward or backward for the first index whose cost
		/// reaches traveledLogisticDistance and converts cost index i to tile index (i + 1) / 2.
		/// Without data it returns the source index, and when no cost reaches the distance it
		/// returns the destination.
		/// </summary>
		public Vector2Int GetCurrentTilePosition(int traveledLogisticDistance, float progress) {
			Vector2Int positionToReturn;
			if (!PathFindingData) {
				ErrorLog("PathFindingData is null");
				return SourceTilePosIndex;
			}

			List<float> currentPathCosts = PathFindingData.PathCosts;
			if (currentPathCosts == null) {
				ErrorLog("PathFindingData.PathCosts is null");
				return SourceTilePosIndex;
			}

			int currentPathCostsCount = currentPathCosts.Count;
			positionToReturn = Destination.TilePosIndex;
			
			void SearchInPathCost() {
				int maxPathCostIndex = currentPathCostsCount - 1;
				// Example: 5 costs and progress 0.75 give index RoundToInt(3.0) = 3; the clamping
				// covers progress outside 0..1.
				int currentPathCostIndex = Mathf.RoundToInt(progress * maxPathCostIndex);
				
				if (currentPathCostIndex > maxPathCostIndex) {
					currentPathCostIndex = maxPathCostIndex;
				} else if (currentPathCostIndex < 0) {
					currentPathCostIndex = 0;
				}

				int i;
				
				// Forward scan. Example: costs [0,2,4,6,8], traveled 5 and start index 1:
				// costs[1]=2 < 5, so the scan stops at i=3 (6 >= 5) and returns tile (3+1)/2 = 2.
				if (currentPathCosts[currentPathCostIndex] < traveledLogisticDistance) {
					i = currentPathCostIndex + 1;
					
					for (; i < currentPathCostsCount; ++i) {
						if (currentPathCosts[i] >= traveledLogisticDistance) {
							// Cost index 0 maps to tile 0, indices 1-2 to tile 1, 3-4 to tile 2,
							// and so on.
							positionToReturn = PathFindingData.PathGridTiles[(i + 1) / 2].GetLogisticPosition();
							return;
						}
					}

					return;
				}

				// Backward scan: stops at the nearest index below the distance and steps forward
				// one. Example: costs [0,2,4,6,8], traveled 3 and start 3: 6 and 4 reach 3 but 2
				// does not, so i becomes 2 and the tile is (2+1)/2 = 1. If no cost down to 0 is
				// below the distance, i ends at -1 and becomes 0.
				i = currentPathCostIndex;
				
				for (;i >= 0; --i) {
					if (currentPathCosts[i] < traveledLogisticDistance) {
						break;
					}
				}

				++i;
				
				positionToReturn = PathFindingData.PathGridTiles[(i + 1) / 2].GetLogisticPosition();
			}

			SearchInPathCost();

			return positionToReturn;
		}

		/// <summary>
		/// Appends the endpoint structure names and positions, when available, before logging.
		/// </summary>
		private void ErrorLog(string debugData) {
			if (Source != null && Source.StructureInstance != null) {
				debugData += " Source: " + Source.StructureInstance.GetName() + " (" + Source.StructureInstance.VisualPosition + ")";
			}

			if (Destination != null && Destination.StructureInstance != null) {
				debugData += " Destination: " + Destination.StructureInstance.GetName() + " (" + Destination.StructureInstance.VisualPosition + ")";
			}

			Debug.LogError(debugData);
		}
		
		/// <summary>
		/// Static and shared by every path; used only on the debug-naming branch.
		/// </summary>
		private static StringBuilder NameStringBuilder = new StringBuilder();

		/// <summary>
		/// Deserialized paths register with the manager state only after the game finishes loading;
		/// OnGameLoaded unsubscribes itself, so this runs once per load.
		/// </summary>
		protected override void HandleDeserialization(StreamingContext context) {
			base.HandleDeserialization(context);
			
			lock (GameManager) {
				GameManager.EventGameLoaded += OnGameLoaded;
			}
		}

		private void OnGameLoaded() {
			GameManager.EventGameLoaded -= OnGameLoaded;
			LogisticManager.GetState().RegisterPath(this);
		}
	}
}
