using System;
using PC.Logistics;
using PC.TerrainGrid;
using UnityEngine;
using IXRANEX;
using PCTerrainTilesData = PCDataTilesTuple.EType;

namespace PC.Positions
{
    /// <summary>
    /// Governs orders for change position.
    /// i.e. IRM.TileMap.PositionsSystem.PCAbstractPositionChangeOrder has properties like:
    /// positionManager - Manager of position that will change position with this command.
    /// destinationTilePosition - Position where command will move its target.
    /// </summary>
    public abstract class PCAbstractPositionChangeOrder : VMSerializableScriptableObject
    {
        #region Variables and Properties

        /// <summary>
        /// Invokes the event when the command execution has started.
        /// It is used to inform elements of this command that the execution of the command has begun.
        /// </summary>
        [field: SerializeField] public event Action EventStarted;
        /// <summary>
        /// Invokes the event when the current logistic value is updated.
        /// It is used to inform elements of this command of possible progress (e.g., progress bar).
        /// </summary>
        [field: SerializeField] public event Action<int, int> EventProgress;
        /// <summary>
        /// Invokes the event when the logistic value reaches its desired value.
        /// It's used to inform elements that logistic value has reached its desired value.
        /// </summary>
        [field: SerializeField] public event Action<PCAbstractPositionChangeOrder> EventCompleted;
        /// <summary>
        /// Called when this object is being destroyed.
        /// </summary>
        [field: SerializeField] public event Action<PCAbstractPositionChangeOrder> EventDestroyed;
        /// <summary>
        /// Called when position change command begins to count logistic value so it begins to count full path to the target (logistic point destination).
        /// </summary>
        [field: SerializeField] public event Action EventPathCalculationStarted;
        /// <summary>
        /// Called just before the command execution has started.
        /// Decides if command can startNow() - is used mostly for validation of some things (worker is not occupied for instance)
        /// </summary>
        [field: SerializeField] public event Func<bool> CanStartNow;
        /// <summary>
        /// Position where command moves its target.
        /// </summary>
        [field: SerializeField] public Vector2Int DestinationTilePosIndex { get; private set; }
        /// <summary>
        /// Logistic point where command will move its target.
        /// </summary>
        [field: SerializeField] public PCLogisticPoint LogisticPointDestination { get; private set; }
        /// <summary>
        /// Manager of position that will change position with this command.
        /// </summary>
        [field: SerializeField] public PCAbstractPositionManager PositionManager { get; private set; }
		/// <summary>
		/// Path used to order. A command that has physically changed our position
		/// to match this destination.
		/// </summary>
		[field: SerializeField] public PCLogisticRequestExecuteCommand LogisticRequestExecuteCommand { get; private set; }

		/// <summary>
		/// Path value for logistic cost.
		/// </summary>
		[field: SerializeField] public int LogisticDistance { get; private set; }
		/// <summary>
		/// Determines if change position is completed. Completed means that agent arrived to the desired logistic position.
		/// </summary>
		[field: SerializeField] public bool IsCompleted { get; private set; }
        /// <summary>
        /// True if the order was destroyed.
        /// </summary>
        [field: SerializeField] public bool WasDestroyed { get; private set; }

        #endregion

        #region Methods

		/// <summary>
		/// Initializes a position change order.
		/// </summary>
		/// <param name="positionManager">Manager of position that will change position with this command.</param>
		/// <param name="logisticPointDestination">Logistic point targeted with this command.</param>
		/// <param name="onStarted">Action called on start of execution.</param>
		/// <param name="onProgress">Action called on change of logistic progress.</param>
		/// <param name="onCompleted">Action called when this command is complete.</param>
		/// <param name="onPathCalculationStarted">Action that will be called when position change order begins calculating path.</param>
		/// <param name="canStartNowFunc">Function that will be called by position manager when initializing this command.</param>
		public void Initialize(PCAbstractPositionManager positionManager, PCLogisticPoint logisticPointDestination, Action onStarted, Action<int, int> onProgress, Action<PCAbstractPositionChangeOrder> onCompleted, Action onPathCalculationStarted = null, Func<bool> canStartNowFunc = null)
        {
            this.PositionManager = positionManager;
            this.LogisticPointDestination = logisticPointDestination;
            // The destination tile is read from the point, so logisticPointDestination must not be
            // null here.
            this.DestinationTilePosIndex = logisticPointDestination.TilePosIndex;

            this.EventStarted += onStarted;
            this.EventProgress += onProgress;
            this.EventCompleted += onCompleted;
            this.EventPathCalculationStarted += onPathCalculationStarted;
            // Adding null delegates is a no-op, so the optional callbacks can be left out.
            this.CanStartNow += canStartNowFunc;

            this.LogisticRequestExecuteCommand = null;
        }

        /// <summary>
        /// Attaches a command that has mapped changes
        /// to a position move request to the order.
        /// </summary>
        /// <param name="command">The command to attach.</param>
        public void AttachExecutorCommand(PCLogisticRequestExecuteCommand command)
        {
	        this.LogisticRequestExecuteCommand = command;
        }

        /// <summary>
        /// Changes the position.
        /// </summary>
        public void Execute()
        {
            this.PositionManager.ChangePosition(this);
        }

        /// <summary>
        /// Cancels change position order.
        /// </summary>
        public void Cancel()
        {
	        this.PositionManager.CancelChangePosition(this);
        }

        public void InvokeEventStarted()
        {
            this.EventStarted?.Invoke();
            // One-shot: listeners are dropped after the first call, so a restarted order does not
            // raise its start callbacks twice.
            this.EventStarted = null;
        }

        public void InvokeEventProgress(int currentValue, int totalValue)
        {
            this.EventProgress?.Invoke(currentValue, totalValue);
        }

        public void InvokeEventPathCalculationStarted()
        {
            this.EventPathCalculationStarted?.Invoke();
        }

		/// <summary>
		/// Checks if the order can start now.
		/// </summary>
		/// <returns>True if order can start now, false otherwise.</returns>
		public bool CheckCanStartNow()
		{
			// With several subscribers, a multicast Func returns only the last handler's result.
			return this.CanStartNow is null || this.CanStartNow();
		}

        /// <summary>
        /// Called when the order has finished its execution
        /// (mostly called from changeCommand when value will become full).
        /// Calls onCompleted action and destroys the order.
        /// </summary>
        public void CompleteOrder()
        {
            this.IsCompleted = true;
            this.EventCompleted?.Invoke(this);

            // The order is destroyed right after completion; callers must not use it after
            // CompleteOrder returns.
            DestroyImmediate(this);
        }

        #endregion

        #region VIRTUAL

        /// <summary>
        /// Called when this object is being destroyed.<br/>
        /// If you override this method, it's required to call this method as well - call it at the end to ensure that "PreDestroyed" is set.
        /// </summary>
		public override void OnDestroy()
        {
            // EventDestroyed is raised only when the game controller allows destroy logic, but
            // WasDestroyed is set either way.
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                this.EventDestroyed?.Invoke(this);
            }
            this.WasDestroyed = true;
			base.OnDestroy();
        }
		/// <summary>
		/// Set logistic distance.
		/// </summary>
		public void SetLogisticDistance(int logisticDistance)
		{
			this.LogisticDistance = logisticDistance;
		}
        #endregion
    }
}
