using System.Linq;
using UnityEngine;
using Zenject;

namespace PC.Logistics
{
    /// <summary>
    /// A point on the map that an explorer is sent to (a scavenger flag). Initialize registers it
    /// with the explore requests manager, which gives it an explore request; the request disposes
    /// the point when the exploration ends.
    /// </summary>
    public class PCLogisticExplorationPoint : PCLogisticPoint, IPCLogisticPriorityProvider
    {
        [Inject] private PCExploreRequestsManager ExploreRequestsManager;
        [Inject] private PCLogisticManager LogisticManager;

        [field: SerializeField]
        public PCLogisticRequestProvider RequestProvider { get; private set; }

        [SerializeField]
        private PCLogisticPriority _LogisticPriority;

        public PCLogisticPriority LogisticPriority => _LogisticPriority;

        [SerializeField]
        private bool WasDisposed;

        /// <summary>
        /// The point has no structure. Its requests are explorer requests and are not offered to
        /// the resource request manager.
        /// </summary>
        public override void Initialize(Vector2Int tilePosIndex)
        {
            base.Initialize(tilePosIndex, null);
            _LogisticPriority = GenericFactory.Create<PCLogisticPriority>(this).Initialize(this, this);
            RequestProvider = GenericFactory.Create<PCLogisticRequestProvider>(this);
            RequestProvider.Initialize(this, ERequestConstrain.Explorer, false);
            ExploreRequestsManager.RegisterProvider(this);
        }

        /// <summary>
        /// Withdraws the point: a request not yet taken is cancelled by the manager, which also
        /// lowers the logistic action count; a request already taken and not finished is cancelled
        /// here and its count given back. Then the point is disposed.
        /// </summary>
        public void Cancel()
        {
            if (WasDisposed)
            {
                return;
            }

            ExploreRequestsManager.UnregisterProvider(this);

            if (RequestProvider)
            {
                foreach (PCLogisticRequest request in RequestProvider.Requests.ToList())
                {
                    if (request && !request.IsFinished && request.Cancel())
                    {
                        LogisticManager.GetState().DecreaseLogisticAction();
                    }
                }
            }

            Dispose();
        }

        /// <summary>
        /// Safe to call more than once. The point leaves the explore requests manager, and its
        /// priority, request provider and itself are destroyed.
        /// </summary>
        public void Dispose()
        {
            if (WasDisposed)
            {
                return;
            }

            WasDisposed = true;
            ExploreRequestsManager.UnregisterProvider(this);
            _LogisticPriority?.Dispose();
            _LogisticPriority = null;

            if (RequestProvider)
            {
                DestroyImmediate(RequestProvider);
            }

            RequestProvider = null;
            DestroyImmediate(this);
        }
    }
}
