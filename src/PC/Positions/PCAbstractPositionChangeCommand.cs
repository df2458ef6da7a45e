using System;
using Newtonsoft.Json;
using PC.Logistics;
using PC.TerrainGrid;
using UnityEngine;
using IXRANEX;
using PCTerrainTilesData = PCDataTilesTuple.EType;
using Zenject;

namespace PC.Positions
{
    /// <summary>
    /// Change position scriptable object.
    /// </summary>
    public class PCAbstractPositionChangeCommand : VMSerializableScriptableObject, ITimeClient, IDisposable
    {
        #region Variable and properties

        [Inject] private PCPositionChangeCommandManager PositionChangeCommandManager;
        [Inject] private ITimeManager TimeManager;
        [Inject] protected PCDefaults Defaults;

        /// <summary>
        /// Full logistic distance of the path.
        /// </summary>
        [SerializeField] private int LogisticDistance;
        /// <summary>
        /// Logistic distance already traveled by agent.
        /// </summary>
        [SerializeField] private int TraveledLogisticDistance;
        /// <summary>
        /// Last tile position the agent was on.
        /// </summary>
        [SerializeField] private Vector2Int? PreviousTilePosition;
        /// <summary>
        /// Amount of ticks the execution is delayed for.
        /// </summary>
        public float Delay;
        [SerializeField]
        [JsonProperty(PropertyName = "R")]
        private bool IsRegisteredInTimeManager;

        /// <summary>
        /// Invokes the event when the current logistic value is updated.
        /// It is used to inform elements of this command of possible progress (e.g., progress bar).
        /// </summary>
        [field: SerializeField] public event Action<int, int> EventProgress;
        /// <summary>
        /// Invokes the event when the logistic value reaches its desired value.
        /// It's used to inform elements that logistic value has reached its desired value.
        /// </summary>
        [field: SerializeField] public event Action EventCompleted;
        /// <summary>
        /// Called when the command execution is canceled.
        /// </summary>
        [field: SerializeField] public event Action EventCanceled;
        /// <summary>
        /// Called when the command is being disposed.
        /// </summary>
        [field: SerializeField] public event Action EventDisposed;
        /// <summary>
        /// Invokes the event when the command is being called Run().
        /// At this point all the logic of the command should already be calculated.
        /// </summary>
        [field: SerializeField] public event Action<PCAbstractPositionChangeCommand> EventStarted;
        /// <summary>
        /// Invokes the event when the agent has entered a new tile.
        /// </summary>
        [field: SerializeField] public event Action<PCTerrainGridTile> EventEnteredNewTile;

        /// <summary>
        /// Order for execution of changing position.
        /// </summary>
        [field: SerializeField] public PCAbstractPositionChangeOrder Order { get; private set; }
        /// <summary>
        /// Path that agent follows.
        /// </summary>
        [field: SerializeField] public PCLogisticPath LogisticPath { get; private set; }
        /// <summary>
        /// Last valid logistic path that agent followed.
        /// </summary>
        [field: SerializeField] public PCLogisticPath LastValuableLogisticPath { get; private set; }
		/// <summary>
		/// Manages a position of agent.
		/// It changes agents position from one target to another (e.g., From one logistic point (building) to another logistic point (building)).
		/// </summary>
        [field: SerializeField] public PCAbstractPositionManager PositionManager { get; private set; }
        /// <summary>
        /// Determines if command is running.
        /// Runnig means started change position command.
        /// </summary>
        [field: SerializeField] public bool IsRunning { get; private set; }

        /// <summary>
        /// Determines if execution of command is delayed for its forced execution.
        /// </summary>
        public bool IsDelayed => this.Delay > 0; 

        /// <summary>
        /// Determines if change position command was started (started means that this change position command has counted logistic path and logistic value is above 0).
        /// When command is started most of the logic is done
        /// (besides executing some changes when command is completed - e.g. in PCBuildingPointsManager we decrease amount of this.OccupiedBuildingSpots and RemoveWorker()).
        /// </summary>
        [field: SerializeField] public bool IsStarted { get; private set; }

        #endregion

        #region Methods and Property overrides

        /// <summary>
        /// Returns the distance left for agent.
        /// </summary>
        public int GetDistanceLeft()
        {
            // Can go negative when the last tick overshoots the full distance, e.g. distance 10
            // with 4 points per tick ends at 12 traveled, leaving -2.
            return LogisticDistance - TraveledLogisticDistance;
        }

        /// <summary>
        /// Returns how much agent has already traveled.
        /// </summary>
        public int GetTraveledLogisticDistance()
        {
            return TraveledLogisticDistance;
        }

        /// <summary>
        /// Returns a value representing the progress of a change position command.
        /// Value is from 0 to 1.
        /// Example (value is from 0 to 1):
        /// Full distance for agent is 100. 30 is traveled by agent so far.
        /// 30/100 = 0.3
        /// </summary>
        public float GetProgress()
        {
            // Guards the division below; before Start() sets the distance, or for a zero-length
            // path, progress reads as 0 rather than NaN or infinity.
            if (LogisticDistance <= 0)
            {
                return 0f;
            }

            // Not clamped, so an overshooting final tick can report slightly above 1 (12 / 10 =
            // 1.2).
            return (float) TraveledLogisticDistance / LogisticDistance;
        }

        /// <summary>
        /// Get Logistic distance of the path this agent will travel.
        /// </summary>
        public int GetLogisticDistance()
        {
            return LogisticDistance;
        }
        #endregion

        #region Execution

        /// <summary>
        /// Completes the execution - progress is reaching its maximum.
        /// Progress is forcibly immediately filled for a certain amount of time (Delay).
        /// </summary>
        public void CompleteProgress()
        {
            // Reports traveled equal to full so listeners draw a full bar, without changing
            // TraveledLogisticDistance itself.
            EventProgress?.Invoke(this.LogisticDistance, this.LogisticDistance);
        }

        /// <summary>
        /// Initialize the logic of this command.
        /// </summary>
        /// <param name="positionManager">Manager of position that will change position with this command.</param>
        public virtual void Initialize(PCAbstractPositionManager positionManager)
        {
            // Registration happens once per Initialize; Dispose is the matching unregister, so
            // calling Initialize twice subscribes OnCommandStarted twice.
            this.PositionChangeCommandManager.RegisterChangePositionCommand(this);
            this.PositionManager = positionManager;
            this.IsRunning = false;
        }

        /// <summary>
        /// Runs this change position target.
        /// Change position requires more subsequent steps so this function is merely to separate the initialization and the execution.
        /// </summary>
        /// <param name="order"> Change position order in which has specified target e.g. logistic point where we want to go.</param>
        /// <param name="allowedTerrain">What terrain is agent allowed to go into.</param>
        /// <param name="modifiers">Object that contains all the optional logic that can modify PathFindingData.</param>
        public void Run(PCAbstractPositionChangeOrder order, PCTerrainTilesData allowedTerrain, PCPathFindingDataModifiers modifiers)
        {
            this.Order = order;
            this.Order.SetParent(this);
            this.TraveledLogisticDistance = 0;

            // Assume the timer must be dropped unless a synchronous start proves it is still
            // needed; a previous run may have left this command registered.
            var unregisterFromTimeManager = true;

            // Releases the previous run's path before LogisticPath is replaced, so the shared path
            // does not keep counting this command as a user.
            this.UnregisterPath();

            // From a logistic point the path comes from that point and is shared with other users;
            // from a bare tile a fresh path is created and owned by this command.
            if (this.PositionManager.AtLogisticPoint)
            {
                this.LogisticPath = this.PositionManager.LogisticPoint.GetPath(this.Order.LogisticPointDestination, allowedTerrain, modifiers);
                this.LogisticPath.RegisterPathUser(this);
            }
            else
            {
                this.LogisticPath = this.GenericFactory.Create<PCLogisticPath>(this);
                this.LogisticPath.Initialize(this.PositionManager.TilePosIndex, this.Order.LogisticPointDestination, allowedTerrain, modifiers, true, true);
            }

            this.OnRun();
            // Must be reset before Start(), which refuses to run again while IsStarted is true.
            this.IsStarted = false;
            this.IsRunning = true;
            var pathIsCalculated = this.LogisticPath.IsCalculated();

            if (pathIsCalculated)
            {
                // When the path is already known the command starts synchronously; otherwise
                // Start() runs later from the calculation callback.
                this.Start(out var startedAndReadyForTimer);

                if (startedAndReadyForTimer)
                {
                    // Keep the timer subscription only if Start() actually registered or reported
                    // it should stay; a cancelled or zero-distance start leaves this false.
                    unregisterFromTimeManager = false;
                }
            }

            if (unregisterFromTimeManager)
            {
                this.UnregisterFromTimeManager();
            }

            // A calculated path is fully handled above; only an uncalculated one falls through to
            // asynchronous calculation.
            if (pathIsCalculated)
            {
                return;
            }

            // Wait for path to be calculated
            this.Order.InvokeEventPathCalculationStarted();
            // The callback may arrive after another Run() has replaced LogisticPath, which
            // OnPathCalculatedForPath filters out.
            this.LogisticPath.Calculate(this.OnPathCalculatedForPath);
        }

        #endregion

        #region Virtual functions

        /// <summary>
        /// Called when the command starts.
        /// </summary>
        protected virtual void OnRun()
        {
        }

        #endregion

        #region Private functions

        private void OnPathCalculatedForPath(PCLogisticPath path)
        {
            // Ignores results for a path that is no longer current, e.g. one requested by an
            // earlier Run() on this command.
            if (this.LogisticPath != path)
            {
                return;
            }

            this.Start();
        }

        /// <summary>
        /// Starts the command.
        /// (starts means that this change position command has counted logistic path and logistic value is above 0).
        /// </summary>
        private void Start()
        {
            this.Start(out _);
        }

        private void Start(out bool shouldStayRegisteredInTimeManager)
        {
            shouldStayRegisteredInTimeManager = false;
            
            // A second start keeps the existing timer registration instead of letting the caller
            // unregister it.
            if (this.IsStarted)
            {
                Debug.LogWarning("Position change command already started!");
                shouldStayRegisteredInTimeManager = true;
                return;
            }

            this.IsStarted = true;
            var order = this.Order;
            // Taken from the path before any event fires, so listeners of Order.EventStarted see
            // the final distance.
            this.LogisticDistance = this.LogisticPath.GetLogisticValue();

            // Only paths with a positive value that go somewhere are remembered, so a zero-length
            // move never overwrites the last useful path.
            if (this.LogisticPath.GetPathFindingData.PathValue > 0 && this.LogisticPath.GetPathFindingData.Start != this.LogisticPath.GetPathFindingData.End)
            {
                this.LastValuableLogisticPath = this.LogisticPath;
            }

            if (this.Order == null)
            {
                return;
            }

            this.Order.SetLogisticDistance(this.LogisticDistance);
            this.Order.InvokeEventStarted();

            // A listener of InvokeEventStarted can cancel or replace the order; in that case this
            // start stops here without touching the new state.
            if (this.Order == null || this.Order != order)
            {
                return;
            }

            // Checked after EventStarted so listeners can prepare first; a refused start cancels
            // and leaves the agent where the path currently places it.
            if (!this.Order.CheckCanStartNow())
            {
                this.Cancel();
                return;
            }

            this.EventStarted?.Invoke(this);
            shouldStayRegisteredInTimeManager = true;

            // A zero-length path completes immediately; Complete drops any timer registration
            // left from an earlier run.
            if (this.LogisticDistance == 0)
            {
                this.Complete();
                return;
            }

            this.RegisterToTimeManager();
        }

        /// <summary>
        /// Behavior or a function that should be called every logistic tick.
        /// </summary>
        /// <param name="tickFrequency"> Tick frequency can be seen as a quantity of a time spend (Example: if tickFrequency is equal to 2, it means that second gains on the importance - so if we need something to be done it can be done in 2 second).</param>
        public void OnTick(int tickFrequency)
        {
            // While delayed, ticks only count the delay down and the agent does not move; a delay
            // of 5 with tickFrequency 2 takes three ticks.
            if (this.IsStarted && this.IsDelayed)
            {
                this.Delay -= tickFrequency;
                return;
            }

            // Movement is a fixed number of points per tick regardless of tickFrequency.
            this.TraveledLogisticDistance += this.Defaults.LogisticPointsPerLogisticTick;
            // Runs before the progress events so listeners see the tile already updated.
            this.EnteredNewTileCheck();
            this.Order.InvokeEventProgress(this.TraveledLogisticDistance, this.LogisticDistance);
            this.EventProgress?.Invoke(this.TraveledLogisticDistance, this.LogisticDistance);

            // Completion fires on the first tick where traveled reaches or passes the full
            // distance.
            if (this.TraveledLogisticDistance < this.LogisticDistance)
            {
                return;
            }

            this.Complete();
        }

        /// <summary>
        /// Cancels the process of changing the position.
        /// </summary>
        public void Cancel()
        {
            // Mid-path the agent stays at the tile it has reached; if the path was never
            // calculated it goes back to the source tile.
            var targetTilePosition = this.LogisticPath.IsCalculated()
                ? this.LogisticPath.GetCurrentTilePosition(this.TraveledLogisticDistance, this.GetProgress())
                : this.LogisticPath.GetSourceTilePosIndex();
            this.PositionManager.SetNewTilePosition(targetTilePosition);
            this.EventCanceled?.Invoke();
            // Clearing removes all listeners, so EventCanceled has to be raised before this call.
            this.Clear(true);
        }

        /// <summary>
        /// Clears this command.
        /// </summary>
        private void Clear(bool unregisterTimer = true)
        {
            this.IsRunning = false;

            if (unregisterTimer)
            {
                this.UnregisterFromTimeManager();
            }

            // EventStarted and EventEnteredNewTile are kept, because the command manager and the
            // position manager subscribe to them once for this command's whole lifetime.
            this.EventDisposed = null;
            this.EventCanceled = null;
            this.EventProgress = null;
            this.EventCompleted = null;
            this.PreviousTilePosition = null;
        }

        /// <summary>
        /// Connects change position command to a TimeManager to listen for ticks defined by TimeManager.
        /// </summary>
        private void RegisterToTimeManager()
        {
            // The flag is serialized, so after a load it reflects whether the command was
            // subscribed and prevents a double registration.
            if (this.IsRegisteredInTimeManager)
            {
                return;
            }

            this.IsRegisteredInTimeManager = true;
            this.TimeManager.RegisterClient(this, this.Defaults.BaseTicksPerLogisticTick);
        }

        /// <summary>
        /// Disconnects change position command from the TimeManager and stops listening for ticks defined by the TimeManager.
        /// </summary>
        private void UnregisterFromTimeManager()
        {
            if (!this.IsRegisteredInTimeManager)
            {
                return;
            }

            this.IsRegisteredInTimeManager = false;
            this.TimeManager.UnregisterClient(this);
        }

        #endregion

        #region IDisposable implementation

        /// <summary>
        /// Invokes when this object is being destroyed.
        /// </summary>
        public virtual void Dispose()
        {
            // The path has to be released and listeners told before Clear drops them, and all of
            // this before the object is destroyed.
            this.UnregisterPath();
            this.PositionChangeCommandManager.UnregisterChangePositionCommand(this);
            this.EventDisposed?.Invoke();
            this.Clear(true);

            DestroyImmediate(this);
        }

        private void UnregisterPath()
        {
            // Unity's object truth test, so a destroyed path counts as absent.
            if (this.LogisticPath)
            {
                this.LogisticPath.UnregisterPathUser(this);
            }
        }

        #endregion

        #region Completion

        /// <summary>
        /// Completes the order.
        /// </summary>
        private void Complete(bool unregisterTimer = true)
        {
            // A logistic-point destination binds the manager to that point; otherwise the agent is
            // placed only on the destination tile.
            if (this.Order.LogisticPointDestination)
            {
                this.PositionManager.SetNewPosition(this.Order.LogisticPointDestination);
            }
            else
            {
                this.PositionManager.SetNewTilePosition(this.Order.DestinationTilePosIndex);
            }

            this.EventCompleted?.Invoke();
            // Listeners are dropped before CompleteOrder, which destroys the order, so nothing
            // reacts through this command afterwards.
            this.Clear(unregisterTimer);
            this.Order.CompleteOrder();
            this.PositionManager.NotifyCitizenStateChanged();
        }
        #endregion

        #region Entered new tile

        private void EnteredNewTileCheck()
        {
            var entered = false;
            var currentTilePosition = Vector2Int.zero;
            var path = this.LogisticPath;

            try
            {
                // Called before the null check; a missing path throws here and is handled by the
                // catch block.
                currentTilePosition = path.GetCurrentTilePosition(this.TraveledLogisticDistance, this.GetProgress());
                if (path == null)
                {
                    Debug.LogWarning("EnteredNewTileCheck() - path == null. Probably destroyed but still exist in this frame.");
                }
            }
            catch (Exception)
            {
                Debug.LogError("EnteredNewTileCheck() - There is no Path at all!");
                if (this.PreviousTilePosition != null)
                {
                    currentTilePosition = this.PreviousTilePosition.Value;
                    // Reuses the last known tile and forces the event, so listeners are still
                    // notified even without a path.
                    entered = true;
                }
            }

            // Fires on the first check after a Clear, since PreviousTilePosition is null, and on
            // every tile change after that.
            if (entered || this.PreviousTilePosition == null || currentTilePosition != this.PreviousTilePosition)
            {
                this.PreviousTilePosition = currentTilePosition;
                this.EventEnteredNewTile?.Invoke(PCTerrainGridController.Instance.GetTile(currentTilePosition.x, currentTilePosition.y));
            }
        }

        #endregion

        #region Game loaded

        public void OnGameLoaded()
        {
            if (!this.IsRunning)
            {
                return;
            }

            if (this.LogisticPath == null)
            {
                Debug.LogError($"{this} OnGameLoaded() -> Path == null!");
                return;
            }

            // After a load a running command may have lost its path data; recalculating resumes it
            // through OnPathCalculatedForPath.
            if (!this.LogisticPath.ExistPathFindingData || this.LogisticPath.GetPathFindingData.PathState == VM.Pathfinding.EPathState.NotSimulated)
            {
                this.LogisticPath.FixDestination();
                this.LogisticPath.Calculate(this.OnPathCalculatedForPath);
            }
        }

        #endregion
    }
}
