/*
 * Runs one logistic request by sending a citizen along the request's logistic path and relaying
 * its movement to listeners. Run reuses or builds the path, staggers the citizen's departure and
 * executes a position change order to the first target point. When a ToProvider order reaches its
 * target, the request starts and a second order takes the citizen to the path's destination. Other
 * directions start and finalize on the first arrival. Completion, cancellation and disposal all
 * clear the event subscribers and destroy this object. Orders are tracked in two lists so
 * OnDestroy can unsubscribe from any that outlive the command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.Positions;
using Sirenix.Utilities;
using IXRANEX;
using Zenject;
using UnityEngine;
using PC.TerrainGrid;

namespace PC.Logistics
{
    /// <summary>
    /// Holds the state of a single request execution; it ends by destroying itself with
    /// DestroyImmediate instead of being reused.
    /// </summary>
    public class PCLogisticRequestExecuteCommand : VMSerializableScriptableObject, IDisposable
    {
        /// <summary>
        /// Each new order is created from CitizenManager.GetState(), and TimeManager's CurrentTick
        /// drives the departure stagger.
        /// </summary>
        [Inject] private PCCitizenManager CitizenManager;
        [Inject] private PCTimeManager TimeManager;
        
        [SerializeField] private PCLogisticRequest Request;
        /// <summary>
        /// Cache of the request's path, refreshed by GetLastPath, so the path can still be returned
        /// once Request no longer holds one.
        /// </summary>
        [SerializeField] private PCLogisticPath LastPath;
        /// <summary>
        /// Set only in StartRequest from the active order; it stays 0 until the request starts, so
        /// progress reports before then carry a total of 0.
        /// </summary>
        [SerializeField] private int LogisticDistance;
        [SerializeField] private int TraveledLogisticDistance;
        [SerializeField] private bool IsDisposed;
        
        /// <summary>
        /// Orders created in OnGotoCompleted; each removes itself from this list through its
        /// EventDestroyed.
        /// </summary>
        [SerializeField] private List<PCCitizenPositionChangeOrder> OrdersInvokedByOnGotoCompleted = new List<PCCitizenPositionChangeOrder>();
        /// <summary>
        /// Orders created in Run; they are tracked apart from the return orders because different
        /// handlers are bound to each kind.
        /// </summary>
        [SerializeField] private List<PCCitizenPositionChangeOrder> OrdersInvokedByRun = new List<PCCitizenPositionChangeOrder>();
        
        /// <summary>
        /// Dispose clears four of these events; OnStarted is never cleared here.
        /// </summary>
        [field: SerializeField] public event Action<int, int> OnProgressEvent;
        [field: SerializeField] public event Action<int> OnCompletedEvent;
        [field: SerializeField] public event Action OnCanceledEvent;
        [field: SerializeField] public event Action<bool> OnDisposedEvent;
        [field: SerializeField] public event Action<PCLogisticRequestExecuteCommand> OnStarted;

        public PCLogisticPath GetLastPath()
        {
            if (Request && Request.LogisticPath)
                LastPath = Request.LogisticPath;

            return LastPath;
        }

        [field: SerializeField] public PCCitizenPositionChangeOrder Order { get; private set; }

        public PCLogisticRequest GetRequest()
        {
            return Request;
        }
        
        [field: SerializeField] public Type OriginalRequestType { get; private set; }

        [field: SerializeField] public PCResource ResourceFromOriginalRequest { get; private set; }

        /// <summary>
        /// With 120 total and 45 traveled this returns 75; before StartRequest it is 0 minus the
        /// traveled distance.
        /// </summary>
        public int GetDistanceLeft()
        {
            return LogisticDistance - TraveledLogisticDistance;
        }
        
        public int GetTraveledLogisticDistance()
        {
            return TraveledLogisticDistance;
        }

        public int GetLogisticDistance()
        {
            return LogisticDistance;
        }

        /// <summary>
        /// Reports the full distance as both values, for example (120, 120), so listeners can show
        /// a finished bar without a final OnProgress call.
        /// </summary>
        public void CompleteProgress()
        {
            OnProgressEvent?.Invoke(LogisticDistance, LogisticDistance);
        }

        [field: SerializeField] public bool WasDestroyed { get; private set; } = false;

        public void Run(PCLogisticRequest request)
        {
            // This only logs the problem; the new request still replaces the old one.
            if (Request != null && Request.Executor != null && Request.Executor.RequestExecuteCommand != this)
                Debug.LogError("Trying to run new Request without releasing previous one!");
            
            Request = request;
            
            if (Request != null)
            {
                // Kept so FinalizeCommand can still name the request type in its logs if Request
                // becomes unusable.
                OriginalRequestType = Request.GetType();
                
                // For ToProvider requests the resource is read later, when the citizen arrives in
                // OnGotoCompleted.
                if (Request.Direction != ELogisticRequestDirection.ToProvider)
                    if (Request is PCLogisticRequestResource resourceRequest)
                        ResourceFromOriginalRequest = resourceRequest.Resource;
            }
            
            TraveledLogisticDistance = 0;
            
            PCCitizen citizen = request.Executor.Citizen;
            if (!citizen)
            {
                Debug.LogError("PCLogisticRequestExecuteCommand.Run: citizen executor is null");
                return;
            }

            // Every Run gets a new order; an earlier one stays in OrdersInvokedByRun until it is
            // destroyed or the command is destroyed.
            Order = GenericFactory.Create<PCCitizenPositionChangeOrder>(CitizenManager.GetState());

            // Removed again in Dispose, or in OnDestroy when the command was not disposed.
            request.EventRequestCanceled += OnRequestCanceled_ExecuteCommand;
            
            // A path is built here only if the request has none; both endpoints go through
            // GetAvailableLogisticPoint so they sit on an available region.
            if (request.LogisticPath == null)
            {
                PCLogisticPath path = GenericFactory.Create<PCLogisticPath>(request);
                PCLogisticPoint sourcePoint = GetAvailableLogisticPoint(request.Executor.ExecutorBase.LogisticPoint);
                PCLogisticPoint destinationPoint = GetAvailableLogisticPoint(request.GetProvider().LogisticPoint);

                // The executor base point becomes the path source for ToProvider and the path
                // destination otherwise.
                if (Request.Direction == ELogisticRequestDirection.ToProvider)
                {
                    path.Initialize(sourcePoint, destinationPoint, 
                        request.Executor.Citizen.PositionManager.AllowedTerrain, request.Executor.Citizen.PositionManager.Modifiers);
                }
                else
                {
                    path.Initialize(destinationPoint, sourcePoint, 
                        request.Executor.Citizen.PositionManager.AllowedTerrain, request.Executor.Citizen.PositionManager.Modifiers);
                }

                request.SetPath(path);
            }

            // ToProvider heads first to the path source and later returns to the destination;
            // other directions go straight to the destination.
            PCLogisticPoint target = Request.Direction == ELogisticRequestDirection.ToProvider ? Request.LogisticPath.GetSource() : Request.LogisticPath.GetDestination();

            // This runs before Order.Execute so the delay is already set on the citizen's position
            // change command when the move begins.
            SetDelay(citizen);

            Order.Initialize(citizen, target,
                OnPositionChangeStarted,
                OnProgress,
                OnGotoCompleted,
                OnPathCalculationStarted,
                CanStartNow);

            // Recorded before Execute so OnDestroy can later unbind the five handlers passed to
            // Initialize.
            AddOrderInvokedByRun(Order);
            Order.AttachExecutorCommand(this);
            Order.Execute();
        }

        /// <summary>
        /// Spaces out citizens leaving the same structure by keeping a per-structure tick for the
        /// last departure, which every call pushes forward.
        /// </summary>
        private void SetDelay(PCCitizen citizen)
        {
            PCLogisticPoint source = Request.Direction == ELogisticRequestDirection.ToProvider ? 
                Request.LogisticPath.GetDestination() : 
                Request.LogisticPath.GetSource();
            // A point with no structure (an exploration flag) has no departures to stagger.
            if (!source.StructureInstance)
                return;

            // The next free slot is the structure's last departure tick plus the random offset
            // from Random.Range(3, 4).
            float randomSeconds = source.StructureInstance.LastTickCitizenStartPathFromThis + UnityEngine.Random.Range(3, 4);
            // Example: last departure 10, offset 3 and current tick 8 give 13; if the current tick
            // were 20, it would be 20 and there would be no wait.
            float newTick = Math.Max(TimeManager.CurrentTick, randomSeconds);

            source.StructureInstance.LastTickCitizenStartPathFromThis = newTick;

            // With 13 against a current tick of 8, the delay is 5; when the slot is not in the
            // future, the existing Delay is left unchanged.
            if (newTick > TimeManager.CurrentTick)
                citizen.PositionManager.PositionChangeCommand.Delay = newTick - TimeManager.CurrentTick;
        }

        private void AddOrderInvokedByRun(PCAbstractPositionChangeOrder order)
        {
            // The cast uses as, so an order of another type would be stored as null.
            OrdersInvokedByRun.Add(order as PCCitizenPositionChangeOrder);
            order.EventDestroyed += RemoveOrderInvokedByRun;
        }

        private void RemoveOrderInvokedByRun(PCAbstractPositionChangeOrder order)
        {
            OrdersInvokedByRun.Remove(order as PCCitizenPositionChangeOrder);
        }

        /// <summary>
        /// Removes the same five handlers that Run passed to Order.Initialize, and the self-removal
        /// hook, from every tracked order that still exists.
        /// </summary>
        private void UnbindFromOrdersInvokedByRun()
        {
            if (OrdersInvokedByRun.IsNullOrEmpty())
                return;
            
            foreach (var order in OrdersInvokedByRun)
            {
                // Unity's null check skips orders that have already been destroyed, since their
                // handlers no longer matter.
                if (order)
                {
                    order.EventStarted -= OnPositionChangeStarted;
                    order.EventProgress -= OnProgress;
                    order.EventCompleted -= OnGotoCompleted;
                    order.EventPathCalculationStarted -= OnPathCalculationStarted;
                    order.CanStartNow -= CanStartNow;
                    order.EventDestroyed -= RemoveOrderInvokedByRun;
                }
            }
            
            OrdersInvokedByRun.Clear();
        }
        
        /// <summary>
        /// If the point's tile is outside the available region and the point has a structure, a new
        /// point is made on the first occupied tile that is available. Otherwise, or if no such
        /// tile exists, the given point is returned unchanged.
        /// </summary>
        private PCLogisticPoint GetAvailableLogisticPoint(PCLogisticPoint source)
        {
            PCLogisticPoint returnPoint = source;
                
            if (!source.Tile.IsOnAvailableRegion() && source.StructureInstance)
            {
                PCTerrainGridTile tile = source.StructureInstance.OccupiedTiles.FirstOrDefault(t=> t.IsOnAvailableRegion());

                if (tile != null)
                {
                    PCLogisticPoint dynamicSource = GenericFactory.Create<PCLogisticPoint>(this);
                    dynamicSource.Initialize(tile.GetLogisticPosition(), source.StructureInstance);

                    returnPoint = dynamicSource;
                }
            }

            return returnPoint;
        }

        /// <summary>
        /// Only ToProvider requests act at departure: a canceled request cancels the whole command,
        /// and any other state starts the request.
        /// </summary>
        private void OnPositionChangeStarted()
        {
            // This and the matching guards below stop order callbacks that arrive after Dispose or
            // OnDestroy from touching a dead command.
            if (!this || IsDisposed || WasDestroyed)
            {
                Debug.LogError("OnPositionChangeStarted invoked on destroyed " + this);
                return;
            }

            if (this.SafeIsUnityNull() || Request.SafeIsUnityNull())
                return;

            if (Request.Direction == ELogisticRequestDirection.ToProvider)
            {
                if (Request.State == ELogisticRequestState.Canceled)
                {
                    Cancel();
                    return;
                }

                StartRequest();
            }
        }
        
        /// <summary>
        /// The order asks this before moving; it refuses only for a canceled ToProvider request,
        /// and every other case may start.
        /// </summary>
        private bool CanStartNow()
        {
            if (!this || IsDisposed || WasDestroyed)
            {
                Debug.LogError("CanStartNow invoked on destroyed " + this);
                return false;
            }

            if (Request.Direction == ELogisticRequestDirection.ToProvider)
            {
                if (Request.State != ELogisticRequestState.Canceled)
                {
                    return true;
                }

                return false;
            }

            return true;
        }
        
        private void OnPathCalculationStarted()
        {
            if (!this || IsDisposed || WasDestroyed)
            {
                Debug.LogError("OnPathCalculationStarted invoked on destroyed " + this);
                return;
            }

            // A canceled request keeps its state; it is not moved to InProgress.
            if (Request.State == ELogisticRequestState.Canceled)
            {
                Debug.LogError("OnPathCalculationStarted when Request was Canceled");
                return;
            }

            Request.SetRequestState(ELogisticRequestState.InProgress);
        }

        private void OnProgress(int traveledDistance, int totalDistance)
        {
            if (!this || IsDisposed || WasDestroyed)
            {
                Debug.LogError("OnProgress invoked on destroyed " + this);
                return;
            }

            // The traveled value comes from the order, while the total is the stored
            // LogisticDistance, which can differ from the order's own total.
            TraveledLogisticDistance = traveledDistance;
            OnProgressEvent?.Invoke(TraveledLogisticDistance, LogisticDistance);
        }

        /// <summary>
        /// Handles arrival of the first order; the return leg gets only a completion callback, so
        /// its progress is not relayed.
        /// </summary>
        private void OnGotoCompleted(PCAbstractPositionChangeOrder positionChangeOrder)
        {
            if (!this || IsDisposed || WasDestroyed)
            {
                Debug.LogError("OnGotoCompleted invoked on destroyed " + this);
                return;
            }
            
            PCCitizenPositionChangeOrder citizenPositionChange = positionChangeOrder as PCCitizenPositionChangeOrder;
            if (!citizenPositionChange)
            {
                Debug.LogError("Incorrect order type!");
                return;
            }

            if (Request.Direction == ELogisticRequestDirection.ToProvider)
            {
                if (Request is PCLogisticRequestResource resourceRequest)
                {
                    ResourceFromOriginalRequest = resourceRequest.Resource;
                }
                
                // StartRequest runs again here, so LogisticDistance is re-read from the order that
                // just arrived, before Order is replaced below.
                StartRequest();
    
                Order = GenericFactory.Create<PCCitizenPositionChangeOrder>(CitizenManager.GetState());
                
                // The return order moves the same citizen to the path destination with only a
                // completion callback, so it cannot be held back by CanStartNow.
                Order.Initialize(citizenPositionChange.Citizen, Request.LogisticPath.GetDestination(), null, null, OnReturnCompleted);

                AddOrderInvokedByOnGotoCompleted(Order);
                Order.AttachExecutorCommand(this);
                Order.Execute();
            }
            else
            {
                // For these directions the request starts and completes on the same arrival.
                StartRequest();
                FinalizeCommand();
            }
        }

        private void AddOrderInvokedByOnGotoCompleted(PCAbstractPositionChangeOrder order)
        {
            OrdersInvokedByOnGotoCompleted.Add(order as PCCitizenPositionChangeOrder);
            order.EventDestroyed += RemoveOrderInvokedByOnGotoCompleted;
        }

        private void RemoveOrderInvokedByOnGotoCompleted(PCAbstractPositionChangeOrder order)
        {
            OrdersInvokedByOnGotoCompleted.Remove(order as PCCitizenPositionChangeOrder);
        }

        /// <summary>
        /// Removes only the completion and self-removal handlers, the only ones bound to return
        /// orders.
        /// </summary>
        private void UnbindFromOrdersInvokedByOnGotoCompleted()
        {
            if (OrdersInvokedByOnGotoCompleted.IsNullOrEmpty())
                return;
            
            foreach (var order in OrdersInvokedByOnGotoCompleted)
            {
                if (order)
                {
                    order.EventCompleted -= OnReturnCompleted;
                    order.EventDestroyed -= RemoveOrderInvokedByOnGotoCompleted;
                }
            }
            
            OrdersInvokedByOnGotoCompleted.Clear();
        }
        
        /// <summary>
        /// The end of the ToProvider return leg; this is the only point where that branch completes
        /// the request.
        /// </summary>
        private void OnReturnCompleted(PCAbstractPositionChangeOrder positionChangeOrder)
        {
            if (!this || IsDisposed || WasDestroyed)
            {
                Debug.LogError("OnReturnCompleted invoked on destroyed " + this);
                return;
            }
            
            FinalizeCommand();
        }
        
        private void OnRequestCanceled_ExecuteCommand(PCLogisticRequest logisticRequest)
        {
            // The handler can be raised for another request object, so it acts only for the one it
            // is running.
            if (logisticRequest == Request)
                Cancel();
        }
        
        /// <summary>
        /// Asks the request to complete itself, then always finishes and disposes. Any exception is
        /// logged instead of stopping disposal. If poolName is still null afterwards, the failure
        /// came before the request's name could be read.
        /// </summary>
        private void FinalizeCommand()
        {
            string poolName = null;

            try
            {
                bool requestExist = Request != null;
                var requestID = Request.GetInstanceID();
                poolName = Request.name;
            
                bool requestWasCompleted = Request.CompleteRequest();
                
                if (!requestExist && !requestWasCompleted)
                {
                    Debug.LogWarning(this + " FinalizeCommand: Request [" + OriginalRequestType + ", ID: " + requestID + " ] is null but object exist!");
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                if (poolName == null)
                    Debug.LogError(this + " FinalizeCommand: Request [" + OriginalRequestType + " ] isn't exist!");
            }
            
            
            FinalizeAndDispose();
        }

        /// <summary>
        /// Skips Request.CompleteRequest and goes straight to the completion event and disposal.
        /// </summary>
        public void ForceFinalize()
        {
            FinalizeAndDispose();
        }

        private void FinalizeAndDispose()
        {
            // This uses Unity's overloaded comparison, so an already-destroyed command raises no
            // completion event.
            if (this != null)
            {
                OnCompletedEvent?.Invoke(LogisticDistance);
                Dispose();
            }
        }

        private void StartRequest()
        {
            // Reads the distance from the current Order, which is the order just started or just
            // arrived.
            LogisticDistance = Order.LogisticDistance;
            
            Request.StartRequest(this);
            OnStarted?.Invoke(this);
        }

        /// <summary>
        /// Disposes the request as well, and raises OnDisposedEvent before the parameterless
        /// Dispose clears its subscribers.
        /// </summary>
        public void Dispose(bool isDead)
        {
            Request.Dispose();
            OnDisposedEvent?.Invoke(isDead);
            Dispose();
        }

        /// <summary>
        /// The order is cancelled first and listeners notified before Dispose clears the subscriber
        /// lists.
        /// </summary>
        public void Cancel()
        {
            Order.Cancel();
            OnCanceledEvent?.Invoke();
            Dispose();
        }

        /// <summary>
        /// Detaches from the request, clears subscribers, marks the command as disposed and
        /// destroys it at once, which runs OnDestroy.
        /// </summary>
        public void Dispose()
        {
            if (Request)
            {
                Request.DetachFromCommand(this);
                Request.EventRequestCanceled -= OnRequestCanceled_ExecuteCommand;
            }
            
            OnDisposedEvent = null;
            OnCanceledEvent = null;
            OnProgressEvent = null;
            OnCompletedEvent = null;
            
            // Set before DestroyImmediate so OnDestroy skips detaching from the request a second
            // time and only unbinds the orders.
            IsDisposed = true;
            DestroyImmediate(this);
        }

        /// <summary>
        /// Also covers destruction without Dispose: it detaches from the request when that was not
        /// done yet and unbinds from every tracked order.
        /// </summary>
        public override void OnDestroy()
        {
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                if (!IsDisposed && Request)
                {
                    Request.DetachFromCommand(this);
                    Request.EventRequestCanceled -= OnRequestCanceled_ExecuteCommand;
                }
                
                UnbindFromOrders();
            }

            // Set even when the game controller blocks the cleanup, so the callback guards still
            // reject later calls.
            WasDestroyed = true;
            base.OnDestroy();
        }

        private void UnbindFromOrders()
        {
            UnbindFromOrdersInvokedByRun();
            UnbindFromOrdersInvokedByOnGotoCompleted();
        }
    }
}
