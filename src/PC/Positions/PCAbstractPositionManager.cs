using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using PC.Logistics;
using PC.TerrainGrid;
using Sirenix.Utilities;
using System.Runtime.Serialization;
using UnityEngine;
using IXRANEX;
using PCTerrainTilesData = PCDataTilesTuple.EType;
using Zenject;

namespace PC.Positions
{
    /// <summary>
    /// Abstract position manager that defines essential behavior of a manager that keeps all logic of position change and its execution.
    /// </summary>
    public abstract class PCAbstractPositionManager : VMSerializableScriptableObject
    {
        #region Variables and Properties

        /// <summary>
        /// Constant true; it is never read within this class.
        /// </summary>
        public const bool ActivateAndRevealTerrainOnce = true;

        [field: SerializeField] public PCAbstractPositionChangeCommand PositionChangeCommand { get; private set; }

        /// <summary>
        /// Event invoked when the position is started to be changed. <br/>
        /// <b>!!!Not serializable.</b><br/>
        /// </summary>
        public event Action<PCAbstractPositionChangeOrder> EventNonSerializedStartingPositionChange;

        [field: SerializeField] public PCLogisticPoint LogisticPoint { get; private set; }
		/// <summary>
		/// Position as tile index.
		/// </summary>
		[field: SerializeField] public Vector2Int TilePosIndex { get; private set; }
        /// <summary>
        /// Terrain tile that holds last used logistic point.
        /// </summary>
        [field: SerializeField] public PCTerrainGridTile LastLogisticPointTile { get; private set; }
        /// <summary>
        /// Shows if manager is at logistic point
        /// (logistic point == tile where there can be building or some element of grass).
        /// </summary>
        [field: SerializeField] public bool AtLogisticPoint { get; private set; }
        /// <summary>
        /// Determines if item (citizen, for example, that is using this manager) needs to increase offset for group (of citizens) because of crowd (coof of items) on one position.
        /// </summary>
        [field: SerializeField] public bool IncreaseOffsetForGroup { get; set; }
        [field: SerializeField] public PCTerrainTilesData AllowedTerrain { get; private set; }
        /// <summary>
        /// Determines the last tile through which was this manager passing (in the movement command).
        /// </summary>
        [field: SerializeField] public PCTerrainGridTile LastEnteredTile { get; private set; }
        /// <summary>
        /// Determines object that contains all the optional logic that can modify PathFindingData.
        /// </summary>
        [field: SerializeField] public PCPathFindingDataModifiers Modifiers { get; private set; }

        [Inject] private IGameManager GameManager;
        
        /// <summary>
        /// Tiles which were revealed by this manager. Used for calculation of observer changes for each tile.
        /// </summary>
        [JsonIgnore] 
        [SerializeField] private List<PCTerrainGridTile> RevealedTiles = new List<PCTerrainGridTile>();
        [SerializeField]
		private int RevealTerrainRange;

		#endregion

		#region Initialization

        /// <summary>
        /// Initializes the core functionality of a position manager.
        /// </summary>
        /// <param name="allowedTerrain">Determines what terrain this position manager can manage.</param>
        /// <param name="revealTerrainRange">Defines in which range will terrain get revealed for this position manager in  order to increase visibility of terrain. Value of 0 will NOT reveal terrain at all.</param>
        public void Initialize<TPositionChangeCommand>(PCTerrainTilesData allowedTerrain, int revealTerrainRange = 0) where TPositionChangeCommand : PCAbstractPositionChangeCommand
        {
            // Modifiers are pooled and owned by this manager; OnDestroy either returns them to the
            // pool or destroys them.
            this.Modifiers = this.PoolingManager.Create<PCPathFindingDataModifiers>(this);
            this.Modifiers.Initialize(null);
            this.SetAllowedTerrain(allowedTerrain);
            this.RevealTerrainRange = revealTerrainRange;
            this.PositionChangeCommand = (PCAbstractPositionChangeCommand)this.GenericFactory.Create<TPositionChangeCommand>(this);
            this.PositionChangeCommand.Initialize(this);
            // Subscribed once for the manager's lifetime; the command's Clear keeps this handler
            // attached.
            this.PositionChangeCommand.EventEnteredNewTile += this.OnEnteredNewTile;
        }

		/// <summary>
		/// Sets terrain tiles in which agent with this manager can go into and pass.
		/// </summary>
		/// <param name="allowedTerrain">Determines what terrain this position manager can manage.</param>
		public void SetAllowedTerrain(PCTerrainTilesData allowedTerrain)
		{
			this.AllowedTerrain = allowedTerrain;
		}
		#endregion

		#region Change Position

        /// <summary>
        /// Asks a position change command to start executing searching for path without going through all of the logic behind position change.
        /// </summary>
        /// <param name="order">Change position order in which has specified target e.g. logistic point where we want to go.</param>
        public void ChangePosition(PCAbstractPositionChangeOrder order)
        {
            // Raised before Run so listeners see the order before any synchronous start or
            // completion.
            EventNonSerializedStartingPositionChange?.Invoke(order);
            this.PositionChangeCommand.Run(order, this.AllowedTerrain, this.Modifiers);
            this.NotifyCitizenStateChanged();
        }

        /// <summary>
        /// Executes the cancelling behavior for a position change command if there is any in motion and if order is the same.
        /// </summary>
        /// <param name="order"> Change position order in which has specified target e.g. logistic point.</param>
        public void CancelChangePosition(PCAbstractPositionChangeOrder order)
        {
            if (!this.PositionChangeCommand.IsRunning)
            {
				Debug.LogWarning("PCCitizenPositionManager.CancelChangePosition: PositionChangeCommand is not running");
                return;
            }

            if (this.PositionChangeCommand.Order != order)
            {
                Debug.LogWarning("PCCitizenPositionManager.CancelChangePosition: PositionChangeCommand is running for different order");
				return;
            }

            this.PositionChangeCommand.Cancel();
        }

		/// <summary>
		/// Forces immediate cancellation of position change or does nothing if there is no change in motion.<br/>
		/// Might lead to cutting off a current path of another command if it shares the same path as the one where position change is cancelled. 
		/// </summary>
		public void ForceCancelChangePosition()
		{
			if (!this.PositionChangeCommand.IsRunning)
			{
				return;
			}

			this.PositionChangeCommand.Cancel();
		}
		/// <summary>
		/// Sets new LogisticPoint and connects manager to it if there exist.
		/// If is null disconnect from current LogisticPoint so manager leaves the logistic point.
		/// </summary>
		public void SetNewPosition(PCLogisticPoint newLogisticPoint)
        {
			// The new point is passed as the one to ignore, so a manager-owned point is not
			// destroyed when it is set again.
			this.TryReleaseLogisticPoint(newLogisticPoint);
			this.LogisticPoint = newLogisticPoint;

			// Null means leave the point; TryReleaseLogisticPoint has already reset
			// AtLogisticPoint.
			if (!newLogisticPoint)
            {
                return;
            }
            
            this.BindToLogisticPoint();

            this.AtLogisticPoint = true;

            // Terrain is revealed only when the tile index actually changes.
            if (this.TilePosIndex != this.LogisticPoint.TilePosIndex)
            {
                this.TilePosIndex = this.LogisticPoint.TilePosIndex;
                this.LastLogisticPointTile = this.LogisticPoint.Tile;
                this.OnEnteredNewTile(this.LastLogisticPointTile);
            }
        }

        public void SetNewTilePosition(PCTerrainGridTile tile)
        {
            this.SetNewTilePosition(tile.GlobalIndexVector);
        }
        
		/// <summary>
		/// Sets new Tile and disconnect manager from LogisticPoint if manager is connected to one so manager goes to tile.
		/// </summary>
		public void SetNewTilePosition(Vector2Int tilePosIndex)
        {
            this.TryReleaseLogisticPoint();
            // The logistic point is released even when the tile stays the same.
            if (this.TilePosIndex != tilePosIndex)
            {
                this.TilePosIndex = tilePosIndex;
                this.LastLogisticPointTile = PCTerrainGridController.Instance.GetTile(this.TilePosIndex.x, this.TilePosIndex.y);
                this.OnEnteredNewTile(this.LastLogisticPointTile);
            }
        }

        #region Logistic point connection (binding its events)

        private void BindToLogisticPoint()
        {
            // Also checks that this manager is not destroyed, so the subscription is not left on a
            // dead object.
            if (this.LogisticPoint && this)
            {
                this.LogisticPoint.EventLogisticPointDestroyed += this.OnLogisticPointDestroyed;
            }
        }

		/// <summary>
		/// Statement that checks if LogisticPoint is in possession of this manager.
		/// If it is destroy logistic point as well.
		/// </summary>
		private void TryReleaseLogisticPoint(PCLogisticPoint ignoreLogisticPoint = null)
        {
            this.UnbindFromLogisticPoint();

            // Only points whose Parent is this manager are destroyed here; shared points are just
            // unbound.
            if (this.LogisticPoint != null && this.LogisticPoint.Parent == this && this.LogisticPoint != ignoreLogisticPoint)
            {
                DestroyImmediate(this.LogisticPoint);
            }

            this.ResetLogisticPoint();
        }

        private void UnbindFromLogisticPoint()
        {
            if (this.LogisticPoint)
            {
                this.LogisticPoint.EventLogisticPointDestroyed -= this.OnLogisticPointDestroyed;
            }
        }

        private void OnLogisticPointDestroyed(PCLogisticPoint logisticPoint)
        {
            // Ignored unless the manager is at a point; the event stays subscribed until the next
            // unbind.
            if (!this.AtLogisticPoint)
            {
                return;
            }
            
            this.ResetLogisticPoint();
        }

        private void ResetLogisticPoint()
        {
            this.LogisticPoint = null;
            this.AtLogisticPoint = false;
        }

        #endregion

        /// <summary>
        /// Checks if manager is changing its position.
        /// </summary>
        public bool IsChangingPosition()
        {
            return this.PositionChangeCommand != null && this.PositionChangeCommand.IsRunning;
        }

        /// <summary>
        /// Invokes event in Citizen that changed its state and asks a city to recalculate resources to produce and also citizen updated HappinessData.
        /// Used mostly for structures wor which citizen is worker or threat structures for which citizen is prisoner.
        /// </summary>
        public virtual void NotifyCitizenStateChanged()
        {
        }

		/// <summary>
		/// Tries to get structure that manager is under.
		/// If he can't, it will check if not in TilePos there is some structure.
		/// e.g. Citizen is at position 4,5. There is house at 4,5 but Citizen itself is not Logistic Point.
		/// i.e. he can't be on position 4,5 with something else from the same logistic point (it has already Logistic Node so it has blocked connections to other paths).
		/// </summary>
		/// <param name="onlyFromLogisticPoint">Determines if we want to try to get structure only from logistic point position.</param>
		public PCStructureInstance TryGetStructureInstanceUnder(bool onlyFromLogisticPoint = false)
        {
			PCStructureInstance structureInstance = null;

			if (this.LogisticPoint)
			{
				structureInstance = this.LogisticPoint.StructureInstance;
			}

			if (onlyFromLogisticPoint)
			{
                return structureInstance;
			}

			if (!structureInstance && this.LastLogisticPointTile != null)
			{
				this.LastLogisticPointTile.TryGetStructure(out structureInstance);
			}

			return structureInstance;
        }

		#endregion

		#region Entered new tile

		private void OnEnteredNewTile(PCTerrainGridTile tile)
		{
			this.LastEnteredTile = tile;
			this.RevealTerrain(tile);
		}

		#endregion

		#region Revealing terrain

		private void RevealTerrain(PCTerrainGridTile tile)
		{
			// A range of 0 means this manager never reveals terrain.
			if (this.RevealTerrainRange == 0)
			{
				return;
			}

			// The tile already holds a reveal at this range or larger, so this observer drops its
			// own tiles rather than adding a smaller overlap.
			if (this.RevealTerrainRange <= tile.VisibilityController.BiggestRangeRevealedFromThisTile)
			{
				this.ClearRevealedTiles();
				return;
			}

			// Records the range so later managers reaching this tile with an equal or smaller
			// range skip the work.
			tile.VisibilityController.BiggestRangeRevealedFromThisTile = this.RevealTerrainRange;

			Vector2Int sourcePosition = tile.GetLogisticPosition();
			var revealedTiles = PCTerrainGridTileVisibilityController.RegisterVisibilityObserver(this.RevealTerrainRange, sourcePosition, this, this.RevealedTiles);
			// The previous list is passed in so the controller can work out observer changes; the
			// result is copied before it is stored.
			this.RevealedTiles = new List<PCTerrainGridTile>(revealedTiles);
		}

		private void ClearRevealedTiles()
		{
            PCTerrainGridTileVisibilityController.UnregisterVisibilityObserver(this.RevealedTiles, this);
			this.RevealedTiles.Clear();
		}

		#endregion

		#region Destroy and Game loaded

		public override void OnDestroy()
        {
            if (!(this.Modifiers is null))
            {
                // A pooled Modifiers owned by this manager goes back to the pool; an orphan is
                // destroyed; one owned by another parent is left untouched.
                if (ReferenceEquals(this.Modifiers.Parent, this))
                {
	                this.PoolingManager.ReturnToPool(this.Modifiers);
                }
                else if (this.Modifiers.Parent is null)
                {
                    DestroyImmediate(this.Modifiers);
                }
            }

            this.Modifiers = null;

			if (PCGameController.CanExecuteOnDestroyMethod(this))
			{
				this.ClearRevealedTiles();
			}

            this.UnbindFromLogisticPoint();
            
            base.OnDestroy();

            // These references are cleared only after base.OnDestroy.
            if (this.InternalDestroy)
            {
                this.RevealedTiles = null;
                this.LastLogisticPointTile = null;
                this.LastEnteredTile = null;
            }
        }

        public void OnGameLoaded()
        {
            // RevealedTiles is JsonIgnore, so after a load it is empty and terrain is revealed
            // again from the last entered tile.
            if (this.LastEnteredTile != null && this.RevealTerrainRange > 0 && this.RevealedTiles.IsNullOrEmpty())
            {
                this.RevealTerrain(this.LastEnteredTile);
            }

            this.PositionChangeCommand.OnGameLoaded();
        }

		[OnSerializing]
        private void OnSerializing(StreamingContext context)
        {
            if (this.AtLogisticPoint && this.LogisticPoint.SafeIsUnityNull())
            {
                lock (VMGameSaveCommand.SerializationErrors)
                {
	                VMGameSaveCommand.SerializationErrors.Add("[INFO LOG] for Corwin: No LogisticPoint in (" + this.GetType().Name + ") at [" + this.TilePosIndex.x + "," + this.TilePosIndex.y + "]");
	                return;
                }
            }
        }

        protected override void HandleDeserialization(StreamingContext context)
        {
            base.HandleDeserialization(context);
            // Serializes the subscriptions made by objects deserialized in parallel.
            lock (this.GameManager)
            {
                this.GameManager.EventGameLoaded += this.OnGameLoaded;
            }
        }

        private void OnGameLoaded(StreamingContext context)
        {
            // One-shot subscription, removed on the first load notification.
            this.GameManager.EventGameLoaded -= this.OnGameLoaded;

            if (this.AtLogisticPoint && !this.LogisticPoint)
            {
                Debug.LogError("[INFO LOG] for Corwin: No LogisticPoint in " + this.Parent + "/" + this);
            }
        }
        #endregion
    }
}
