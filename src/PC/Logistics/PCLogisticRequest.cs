/*
 * Models a logistic request that starts Waiting, moves to InProgress, and ends Completed or
 * Canceled, carrying constraint flags, provider, path, executor and creation tick. Subclasses call
 * Initialize to stamp the creation tick and announce the request on a static event. SetExecutor
 * assigns the citizen and widens its allowed terrain, and StartRequest binds to an execute command
 * whose cancel or dispose events cancel the request. CompleteRequest and Cancel share the
 * RequestFinished guard, so only the first of them acts. Cancel always disposes; CompleteRequest
 * disposes only when DisposeOnComplete is true.
 */
using System;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Logistics
{
    public class PCLogisticRequest : VMSerializableScriptableObject, IDisposable
    {
        #region Injects

        /// <summary>
        /// Supplies CurrentTick for CreationTime, so injection must have happened before Initialize
        /// runs.
        /// </summary>
        [Inject] protected ITimeManager TimeManager;

        #endregion
        
        #region SerializedFields

        [SerializeField] private ERequestConstrain _RequestsConstrains;

        /// <summary>
        /// Optional extra predicate that CanBeExecuted checks only after the state and executor
        /// tests pass; null adds no condition.
        /// </summary>
        public Func<PCLogisticRequest, bool> CanBeExecutedFunc;
        [SerializeField] private float _LastCalculatedWeight;
        [SerializeField] private ELogisticRequestState _State;

        [SerializeField] private PCLogisticRequestProvider Provider;

        [SerializeField] private PCLogisticRequestExecuteCommand Command;

        /// <summary>
        /// Set by the first CompleteRequest or Cancel, so a second call returns false and later
        /// command callbacks leave the finished request alone; StartRequest resets it.
        /// </summary>
        [SerializeField] private bool RequestFinished;

        #endregion
        #region Properties

        public ERequestConstrain RequestsConstrains { get { return _RequestsConstrains; } }

        /// <summary>
        /// Gets time when the request was created.
        /// </summary>
        [field: SerializeField]
        public long CreationTime { get; private set; }

        public bool HasRequestsConstrains(ERequestConstrain constrain)
        {
            // None always matches; otherwise any shared bit is enough. Example: flags
            // Builder|Porter asked for Porter gives a nonzero AND, so the result is true.
            return constrain == ERequestConstrain.None || (RequestsConstrains & constrain) > 0;
        }

        #endregion
        
        #region Events
        /// <summary>
        /// Static, so it is shared by every request; ClearStaticEvent drops all its subscribers at
        /// once.
        /// </summary>
        public static event Action<PCLogisticRequest> EventRequestCreated;

        public static void ClearStaticEvent()
        {
            EventRequestCreated = null;
        }
        #endregion
        #region Events

        [field: SerializeField] public event Action<PCLogisticRequest> EventRequestCompleted;
        public event Action EventNonSerializedLastCalculatedWeightChanged;
        [field: SerializeField] public event Action<PCLogisticRequest> EventRequestExecutorDisposed;
        [field: SerializeField] public event Action<PCLogisticRequest> EventRequestCanceled;
        [field: SerializeField] public event Action<PCLogisticRequest> EventRequestDisposed;
        [field: SerializeField] public event Action<int, int> EventRequestExecutionProgress;
        
        [field: SerializeField]
        public event Action EventRequestStateChanged;

        public event Action EventNonSerializedProviderSet;

        #endregion

        #region  Props/Getters

        /// <summary>
        /// The base weight is the constant 1, and reading it writes LastCalculatedWeight, so every
        /// read also raises the weight-changed event.
        /// </summary>
        public virtual float Weight
        {
            get
            {
                LastCalculatedWeight = 1;

                return 1f;
            }
        }

        public float LastCalculatedWeight
        {
            get { return _LastCalculatedWeight; }
            protected set
            {
                _LastCalculatedWeight = value;
                EventNonSerializedLastCalculatedWeightChanged?.Invoke();
            }
        }

        public ELogisticRequestState State
        {
            get { return _State; }
            private set
            {
                _State = value;
            }
        }

        [field: SerializeField]
        public ELogisticRequestDirection Direction { get; protected set; }

        [field: SerializeField]
        public PCLogisticRequestExecutor Executor { get; private set; }

        public bool IsFinished { get { return RequestFinished; } }

        [field: SerializeField]
        public int LogisticDistance { get; private set; }
        #endregion

        public PCLogisticRequestProvider GetProvider()
        {
            return Provider;
        }
        public bool ToProvider()
        {
            return Direction == ELogisticRequestDirection.ToProvider;
        }

        public void SetProvider(PCLogisticRequestProvider provider)
        {
            Provider = provider;
            
            EventNonSerializedProviderSet?.Invoke();
        }
        
        /// <summary>
        /// Flags that SetExecutor adds to the executor's allowed terrain; subclasses may widen
        /// them.
        /// </summary>
        public virtual PCDataTilesTuple.EType TerrainRestrictions { get { return PCDataTilesTuple.EType.AvailableGround|PCDataTilesTuple.EType.ShallowWater; } }

        /// <summary>
        /// Override for request to dispose itself automatically when around after.
        /// </summary>
        protected virtual bool DisposeOnComplete { get { return true; } }



        protected virtual void Initialize(ERequestConstrain requestConstrain)
        {
            _RequestsConstrains = requestConstrain;
            CreationTime = TimeManager.CurrentTick;
            EventRequestCreated?.Invoke(this);
        }
        public void SetExecutor(PCLogisticRequestExecutor executor)
        {
            // A second assignment only logs the error and still overwrites the executor.
            if (Executor != null)
            {
                Debug.LogError("Executor is not null!");
            }
            Executor = executor;
            // The flags are OR-ed in, so the citizen keeps its existing allowed terrain and gains
            // these; nothing here removes them afterwards.
            Executor.Citizen.PositionManager.SetAllowedTerrain(Executor.Citizen.PositionManager.AllowedTerrain |
                                                               TerrainRestrictions);

            OnExecutorSet();
        }

        protected virtual void OnExecutorSet()
        {

        }

        public virtual bool CanBeExecuted(PCLogisticRequestExecutor potentialExecutor = null)
        {
            // Waiting state and no executor are required even when no custom predicate is set.
            return State == ELogisticRequestState.Waiting && Executor == null && ( CanBeExecutedFunc == null || CanBeExecutedFunc(this));
        }

        protected virtual void StartRequested()
        {
        }

        protected virtual void CompletedRequest()
        {
        }

        public void StartRequest(PCLogisticRequestExecuteCommand command)
        {
            // The command is stored so that CompleteRequest, Cancel and Dispose can detach from it
            // later.
            Command = command;

            RequestFinished = false;

            SetRequestState(ELogisticRequestState.InProgress);

            // Progress is forwarded to listeners, while a cancel or dispose of the command cancels
            // the request unless it has already finished.
            Command.OnProgressEvent += RequestExecutionProgress;
            Command.OnCanceledEvent += OnCommandCanceled;
            Command.OnDisposedEvent += OnCommandDisposed;
            
            StartRequested();
        }

        private void OnCommandCanceled()
        {
            if (RequestFinished) { return; }
            
            Cancel();
        }

        private void OnCommandDisposed(bool obj)
        {
            if (RequestFinished) { return; }
            Cancel();
        }

        public void DetachFromCommand(PCLogisticRequestExecuteCommand command)
        {
            if (command == null) { return; }
            command.OnProgressEvent -= RequestExecutionProgress;
            command.OnCanceledEvent -= OnCommandCanceled;
            command.OnDisposedEvent -= OnCommandDisposed;
        }

        public bool CompleteRequest()
        {
            if (RequestFinished) { return false; }

            RequestFinished = true;

            DetachFromCommand(Command);

            // State and the CompletedRequest hook run before EventRequestCompleted, so listeners
            // see Completed. Disposal comes last because it clears the handlers and destroys the
            // object.
            SetRequestState(ELogisticRequestState.Completed);
            CompletedRequest();
            EventRequestCompleted?.Invoke(this);
            if (DisposeOnComplete)
            {
                Dispose();
            }
            return true;
        }

        public void SetRequestState(ELogisticRequestState state)
        {
            State = state;
            EventRequestStateChanged?.Invoke();
        }

        public bool Cancel()
        {
            if (RequestFinished) { return false; }

            RequestFinished = true;

            DetachFromCommand(Command);
            

            SetRequestState(ELogisticRequestState.Canceled);
            Canceled();
            // The executor is told first, then listeners are notified, then Dispose clears
            // handlers and destroys the request.
            if(Executor)
            {
                Executor.CancelRequest(this);
            }
            EventRequestCanceled?.Invoke(this);
            Dispose();
            return true;
        }

        protected virtual void Canceled()
        {

        }


        public int GetRequestTraveledLogisticDistance()
        {
            // Distances are read from the executor's active command; without an executor or
            // command they are 0.
            if (Executor && Executor.RequestExecuteCommand)
            {
                return Executor.RequestExecuteCommand.GetTraveledLogisticDistance();
            }
            return 0;
        }

        public int GetRequestLogisticDistance()
        {
            if (Executor && Executor.RequestExecuteCommand)
            {
                return Executor.RequestExecuteCommand.GetLogisticDistance();
            }
            return 0;
        }

        public void RequestExecutionProgress(int traveledDistance, int distance)
        {
            EventRequestExecutionProgress?.Invoke(traveledDistance, distance);
        }

        public bool IsInRangeWithReceiver(PCLogisticRequestReceiver receiver, int defaultReceiverRange)
        {
            // Compares Euclidean distance between tile indices, inclusive, and is false without a
            // provider. Example: (0,0) and (3,4) are 5 apart, so they are in range for a range of
            // 5.
            return GetProvider() && (Vector2.Distance(GetProvider().LogisticPoint.TilePosIndex,receiver.LogisticPoint.TilePosIndex) <= defaultReceiverRange);
        }

        /// <summary>
        /// Disposes the request, detaches it from its command and releases all event handlers.
        /// </summary>
        public virtual void Dispose()
        {
            DetachFromCommand(Command);
            
            // Disposal events fire before the handler fields are nulled, so subscribers get this
            // final notification.
            EventRequestExecutorDisposed?.Invoke(this);
            EventRequestDisposed?.Invoke(this);
            Provider = null;
            EventRequestCompleted = null;
            EventRequestStateChanged = null;
            EventRequestExecutorDisposed = null;
            EventRequestExecutionProgress = null;
            EventRequestDisposed = null;
            EventRequestCanceled = null;
            // The object is destroyed here; callers must not use it after Dispose returns.
            VMScriptableObject.DestroyImmediate(this);
        }

        [field: SerializeField]
        public PCLogisticPath LogisticPath { get; private set; }

        public void SetPath(PCLogisticPath path)
        {
            LogisticPath = path;
        }

        /// <summary>
        /// Uses exact equality, so flags combining Porter with another bit do not count as
        /// cluster-only.
        /// </summary>
        public bool CanBeExecutedOnlyInCluster => RequestsConstrains == ERequestConstrain.Porter;
    }
}
