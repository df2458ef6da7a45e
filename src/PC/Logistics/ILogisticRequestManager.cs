/*
 * Request management is split across two namespaces. IPCRequestsManager in PC handles
 * initialization, receivers, request selection and lookup. IResourceRequestManager in PC.Logistics
 * extends it with provider registration and events for added requests and point caching. Providers
 * use separate register and unregister calls depending on whether they come with a request, so
 * each registration must be undone with its matching call.
 */
using System.Collections.Generic;
using PC.GameEvents;
using PC.Logistics;
using IXRANEX;

namespace PC.Logistics
{
    public interface IResourceRequestManager : IPCRequestsManager
    {
        event System.Action PointCached;
        event System.Action<PCLogisticRequest> RequestAdded;

        void RegisterProvider(PCLogisticRequestProvider provider);
        void RegisterProviderWithRequest(PCLogisticRequestProvider provider);
        void UnregisterProvider(PCLogisticRequestProvider provider);
        void UnregisterProviderWithRequest(PCLogisticRequestProvider provider);
    }
}

namespace PC
{
    public interface IPCRequestsManager
    {
        void Initialize(VMRoot root);
        void RegisterReceiver(PCLogisticRequestReceiver receiver);
        void UnregisterReceiver(PCLogisticRequestReceiver receiver);
        void SelectRequest(PCLogisticRequest request);
        bool TryToGetRequest(PCLogisticRequestReceiver receiver, out PCLogisticRequest request);
        IEnumerable<PCLogisticRequest> GetAllRequestForReceiver(PCLogisticRequestReceiver receiver);
        IEnumerable<PCLogisticRequest> GetAllRequests();
        IReadOnlyList<PCLogisticRequestReceiver> Receivers { get; }
        PCCluster GetReceiverCluster(PCLogisticRequestReceiver requestReceiver);
    }
}
