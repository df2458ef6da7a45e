/*
 * Models a stock of one resource kept at a logistic point under a heap manager, with an amount, a
 * capacity and the pickup requests it has raised. While it holds stock it keeps one waiting
 * request in the FromProvider direction registered through the manager, and moves that request's
 * goal amount as the stock changes. It listens to each request's disposal, cancel and can-execute
 * hooks, so requests leave the list as carriers finish or cancel them. Add, take and capacity
 * changes call back into the manager's RemoveEmptyHeap, which disposes the heap once both amount
 * and capacity are zero or below. Initialize must run first, because the other methods read
 * Manager, Resource and the injected services.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Logistics;
using IXRANEX;
using UnityEngine;
using Zenject;


namespace PC
{
    public class PCResourceHeap : VMSerializableScriptableObject
    {
        [field: SerializeField] public int HeapAmount { get; private set; }
        
        /// <summary>
        /// Together with HeapAmount this decides disposal: the heap stays alive while either one is
        /// above zero, and AddResource clamps to it unless told to ignore it.
        /// </summary>
        [SerializeField] private int HeapCapacity = 0;
        /// <summary>
        /// Set by the manager before Initialize, and again whenever AddHeap is called for a
        /// resource that already has a heap.
        /// </summary>
        public bool IsProductionResource = false;
        /// <summary>
        /// Cached building at the provider's logistic point; may be null and is looked up again on
        /// demand by IsFromProductionActivity.
        /// </summary>
        [SerializeField] private PCBuildingInstance AttachedToBuildingInstance;
        [field: SerializeField] public PCResource Resource { get; private set; }
        [field: SerializeField] public PCLogisticPoint LogisticPoint { get; private set; }
        
        /// <summary>
        /// Same list as _Requests, newest last; TryToGenerateRequest only inspects the last entry
        /// when deciding whether to reuse a request or create one.
        /// </summary>
        public List<PCLogisticRequestResource> Requests => _Requests;
        
        [field: SerializeField] public List<PCLogisticRequestResource> _Requests  { get; private set; } = new List<PCLogisticRequestResource>();
        
        [field: SerializeField] public PCResourceHeapManager Manager { get; private set; }
        
        [field: SerializeField] public PCResourceRecentlyUsedWeightController RecentlyUsedWeightController { get; private set; }

        [Inject] private IResourceRequestManager ResourceRequestManager;
        [Inject] private PCResourceManager ResourceManager;
        [Inject] private LazyInject<TerrainGrid.PCTerrainGridController> GridController;
        [Inject] private PCDefaults Defaults;

        /// <summary>
        /// Raised by TakeResource only when the amount really went down; the manager subscribes
        /// HeapResourceChanged to it, and Dispose drops all listeners.
        /// </summary>
        [field: SerializeField] public event System.Action<PCResourceHeap> EventResourceTaken;

        /// <summary>
        /// Makes Dispose idempotent and stops TryToGenerateRequest from creating requests after
        /// teardown.
        /// </summary>
        [SerializeField] private bool IsDisposed = false;


        #region Public methods

        public event System.Action EventNonSerializedValueChanged;

        /// <summary>
        /// Order matters: Manager and Resource must be set before TryToGenerateRequest, which
        /// registers through Manager and uses Resource, and before GetAttachedBuildingInstance,
        /// which reads Manager. With heapAmount 0 and a cleared list, no request is created yet.
        /// </summary>
        public void Initialize(PCLogisticPoint logisticPoint, PCResourceHeapManager manager, PCResource resource, int heapCapacity, int heapAmount = 0)
        {
            IsDisposed = false;
            RecentlyUsedWeightController = GenericFactory.Create<PCResourceRecentlyUsedWeightController>(this).Initialize(Defaults.Data.DeliveryRecentlyServiced, Defaults.Data.RecentlyServedChangeInterval);
            LogisticPoint = logisticPoint;
            Manager = manager;
            Resource = resource;
            HeapCapacity = heapCapacity;
            HeapAmount = heapAmount;
            Requests.Clear();
            name = $"{LogisticPoint} {Resource.GetId()}";
            TryToGenerateRequest();
            AttachedToBuildingInstance = GetAttachedBuildingInstance();
        }

        /// <summary>
        /// With an empty request list this reports Waiting.
        /// </summary>
        public ELogisticRequestState GetRequestState()
        {
            if (!IsAnyRequestInProgress())
            {
                return ELogisticRequestState.Waiting;
            }
            else
            {
                return ELogisticRequestState.InProgress;
            }
        }

        public bool IsAnyRequestInProgress()
        {
            return Requests.Any(request => request.State == ELogisticRequestState.InProgress);
        }

        public PCLogisticRequest GetCurrentlyExecutedRequest()
        {
            // Returns the first request in progress, or null when none is.
            return Requests.Cast<PCLogisticRequest>().FirstOrDefault(request => request.State == ELogisticRequestState.InProgress);
        }

        /// <summary>
        /// Handlers are removed before Cancel, so a cancel callback cannot reach ClearHeapRequest
        /// and shrink the list during the backward loop. OnDestroy passes destroy false, because
        /// the object is already being destroyed.
        /// </summary>
        public void Dispose(bool destroy = true)
        {
            if(IsDisposed)
            {
                return;
            }

            EventResourceTaken = null;
            HeapAmount = 0;
            HeapCapacity = 0;
            Resource = null;
            Manager = null;
            for(int index = Requests.Count - 1; index >= 0; index--)
            {
                UnbindFromRequest(Requests[index] as PCLogisticRequestResourceFromHeap);
                if (Requests[index].State == ELogisticRequestState.Waiting)
                {
                    Requests[index].Cancel();
                }
            }
            Requests.Clear();
            IsDisposed = true;

            if(destroy)
            {
                DestroyImmediate(this);
            }
        }

        /// <summary>
        /// An empty heap with capacity left, or an over-full heap at capacity 0, is kept.
        /// </summary>
        public bool ShouldBeDisposed()
        {
            return HeapAmount <= 0 && HeapCapacity <= 0;
        }
        #endregion


        #region Public - Overrideded methods

        /// <summary>
        /// Covers a heap destroyed without Dispose. Manager is read before Dispose(false) nulls it.
        /// After Dispose, amount and capacity are 0, so RemoveEmptyHeap drops the heap from the
        /// manager's list, and its own Dispose call returns early.
        /// </summary>
        public override void OnDestroy()
        {
            if(!PCGameController.CanExecuteOnDestroyMethod(this))
            {
                return;
            }

            bool isAnyWaitingRequest = false;
            for(int index = Requests.Count - 1; index >= 0; index--)
            {
                PCLogisticRequestResource request = Requests[index];
                // Only unfinished waiting requests count toward the warning below; they are not
                // cancelled here.
                if (request.State == ELogisticRequestState.Waiting && !request.IsFinished)
                {
                    isAnyWaitingRequest = true;
                }

                UnbindFromRequest(request as PCLogisticRequestResourceFromHeap);
            }

            if (!IsDisposed)
            {
                PCResourceHeapManager manager = Manager;
                Dispose(false);
                // ReferenceEquals skips Unity's overloaded null check, so the heap is still
                // removed from a manager object that Unity already treats as destroyed.
                if (!ReferenceEquals(manager, null))
                {
                    manager.RemoveEmptyHeap(this);
                }

                if (isAnyWaitingRequest)
                {
                    Debug.LogWarning($"{this} Destroyed without Dispose when some request to cancel still exist!");
                }
            }

            base.OnDestroy();
        }

        #endregion


        #region Private methods

        public int GetCapacity()
        {
            return HeapCapacity;
        }
        
        public bool GetIsProductionResource()
        {
            return IsProductionResource;
        }

        /// <summary>
        /// Needs a non-null Manager. Setting 0 on an empty heap disposes it and removes it from the
        /// manager.
        /// </summary>
        public void SetCapacity(int value)
        {
            HeapCapacity = value;
            Manager.RemoveEmptyHeap(this);
        }

        /// <summary>
        /// Exact equality: an amount pushed past capacity with ignoreCapacity does not count as
        /// full.
        /// </summary>
        public bool IsFull()
        {
            return HeapAmount == HeapCapacity;
        }
        
        public bool IsEmpty()
        {
            return HeapAmount == 0;
        }

        /// <summary>
        /// With capacity 10 and amount 8, adding 5 gives 13, which is clamped to 10; with
        /// ignoreCapacity the amount stays 13. The waiting request's goal then follows the new
        /// amount.
        /// </summary>
        public void AddResource(int value, bool ignoreCapacity = false)
        {
            HeapAmount += value;
            if(!ignoreCapacity)
            {
                HeapAmount = Mathf.Min(HeapAmount, HeapCapacity);
            }

            EventNonSerializedValueChanged?.Invoke();
            TryToGenerateRequest();
            Manager.RemoveEmptyHeap(this);
        }

        /// <summary>
        /// When value is more than the stock (for example, taking 5 from 3), the amount drops to 0
        /// without raising EventResourceTaken or refreshing the request. Without a manager, the
        /// heap disposes itself once empty, returning before EventNonSerializedValueChanged fires.
        /// </summary>
        public void TakeResource(int value, bool generateRequest = true, ERequestConstrain? constarains = null)
        {
            if(value == 0)
            {
                Debug.LogError("TakeResource with zero value.");
                return;
            }

            if (HeapAmount >= value)
            {
                HeapAmount -= value;
                EventResourceTaken?.Invoke(this);
                if(generateRequest)
                {
                    TryToGenerateRequest(constarains);
                }
                if (ReferenceEquals(Manager, null))
                {
                    if (ShouldBeDisposed())
                    {
                        Dispose();
                    }
                    return;
                }
                Manager.RemoveEmptyHeap(this);
            }
            else
            {
                HeapAmount = 0;
            }

            EventNonSerializedValueChanged?.Invoke();
        }
        
        /// <summary>
        /// Goes through TakeResource, so listeners, the request goal and manager cleanup all run as
        /// for a normal take.
        /// </summary>
        public void FlushResource()
        {
            if (HeapAmount > 0)
            {
                TakeResource(HeapAmount);
            }
        }

        /// <summary>
        /// A waiting last request is reused: its goal becomes the whole current amount, even 0, and
        /// it is re-registered. Otherwise, such as when the last request is in progress or the list
        /// is empty, a new request for the full amount is created only if stock remains, bound to
        /// this heap, and registered.
        /// </summary>
        private void TryToGenerateRequest(ERequestConstrain? constarains = null)
        {
            if(IsDisposed)
            {
                return;
            }

            PCLogisticRequestResource states = Requests.LastOrDefault();
            // Unity's implicit bool is false for null or destroyed requests, so an empty list
            // falls through to creation.
            if (states && states.State == ELogisticRequestState.Waiting)
            {
                states.ChangeGoalAmount(HeapAmount);
                Manager.RegisterRequest(states);
            }
            else if (HeapAmount > 0)
            {
                PCLogisticRequestResourceFromHeap isLogisticRequestForHeap = GenericFactory.Create<PCLogisticRequestResourceFromHeap>(ResourceManager.GetState());
                isLogisticRequestForHeap.Initialize(Resource, HeapAmount, ELogisticRequestDirection.FromProvider, this, constarains);

                BindToRequest(isLogisticRequestForHeap);
                Requests.Add(isLogisticRequestForHeap);
                Manager.RegisterRequest(isLogisticRequestForHeap);

                // The first request created becomes the heap's Parent when it has none yet.
                if (!Parent)
                {
                    SetParent(isLogisticRequestForHeap);
                }
            }

            if(!Manager && Manager != null)
            {
                Manager.GetProvider()?.UnbindFromAllRequests();
            }
        }

        #endregion


        #region Request listening methods

        /// <summary>
        /// Lets a request run only while the heap still holds stock.
        /// </summary>
        private bool CanRequestBeExecuted_ResourceHeap(PCLogisticRequest request)
        {
            return HeapAmount > 0;
        }

        /// <summary>
        /// When an executor is disposed, the request is dropped and a new one is raised for any
        /// stock left.
        /// </summary>
        private void OnRequestExecutorDisposed_ResourceHeap(PCLogisticRequest request)
        {
            ClearHeapRequest(request);
            TryToGenerateRequest();
        }

        /// <summary>
        /// A cancelled request is only dropped, and no replacement is raised here.
        /// </summary>
        private void OnRequestExecutorCanceled_ResourceHeap(PCLogisticRequest request)
        {
            ClearHeapRequest(request);
        }

        #endregion


        #region Helper methods

        private void ClearHeapRequest(PCLogisticRequest request)
        {
            UnbindFromRequest(request as PCLogisticRequestResourceFromHeap);
            Requests.Remove(request as PCLogisticRequestResourceFromHeap);
        }

        private void BindToRequest(PCLogisticRequestResourceFromHeap request)
        {
            request.EventRequestExecutorDisposed += OnRequestExecutorDisposed_ResourceHeap;
            request.EventRequestCanceled += OnRequestExecutorCanceled_ResourceHeap;
            // Assigned with = rather than added, so it replaces whatever predicate the request
            // had.
            request.CanBeExecutedFunc = CanRequestBeExecuted_ResourceHeap;
        }

        private void UnbindFromRequest(PCLogisticRequestResourceFromHeap request)
        {
            request.EventRequestExecutorDisposed -= OnRequestExecutorDisposed_ResourceHeap;
            request.EventRequestCanceled -= OnRequestExecutorCanceled_ResourceHeap;
            request.CanBeExecutedFunc -= CanRequestBeExecuted_ResourceHeap;
        }

        /// <summary>
        /// Reads the tile at the provider's logistic point and returns its structure content only
        /// when the structure type is Building; otherwise, or without a grid controller, it returns
        /// null.
        /// </summary>
        private PCBuildingInstance GetAttachedBuildingInstance()
        {
            PCBuildingInstance buildingInstance = null;
            if(GridController.Value)
            {
                if(Manager != null && Manager.GetProvider() != null && Manager.GetProvider().LogisticPoint != null)
                {
                    PCStructureInstance logisticPointStructureInstance = GridController.Value.GetTile(Manager.GetProvider().LogisticPoint.TilePosIndex.x, Manager.GetProvider().LogisticPoint.TilePosIndex.y).Content.GetStructure();
                    if (logisticPointStructureInstance && logisticPointStructureInstance.GetStructureType() == EStructureType.Building)
                    {
                        buildingInstance = logisticPointStructureInstance.GetStructureContent() as PCBuildingInstance;
                    }
                }
            }

            return buildingInstance;
        }

        #endregion


        #region UI methods

        /// <summary>
        /// Retries the building lookup because the grid or provider may not have been ready at
        /// Initialize.
        /// </summary>
        public bool IsFromProductionActivity()
        {
            if(AttachedToBuildingInstance == null)
            {
                AttachedToBuildingInstance = GetAttachedBuildingInstance();
            }

            if(AttachedToBuildingInstance == null)
            {
                return false;
            }

            return AttachedToBuildingInstance.ActiveFunction is PCBuildingFunctionResourceProduction;
        }

        /// <summary>
        /// Sums ExecutingAmount over all requests, so it is 0 with no requests.
        /// </summary>
        public int RequestedResourceAmount()
        {
            return Requests.Select(amount => amount.ExecutingAmount).Sum();
        }

        #endregion
    }
}
