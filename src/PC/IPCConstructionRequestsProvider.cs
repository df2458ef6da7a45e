/*
 * Partial interface for things whose construction runs through a logistic request provider. It
 * takes a priority from its base and raises events, passing itself, when construction runs,
 * finishes, is canceled or uncanceled. It also reports whether construction is running and whether
 * packing is in progress.
 */
using System;
using PC.Logistics;

namespace PC
{
    public partial interface IPCConstructionRequestsProvider : IPCLogisticPriorityProvider
    {
        PCLogisticRequestProvider ConstructionRequestProvider { get; }
        event Action<IPCConstructionRequestsProvider> EventConstructionRunned;
        event Action<IPCConstructionRequestsProvider> EventConstructionFinished;
        event Action<IPCConstructionRequestsProvider> EventConstructionCanceled;
        event Action<IPCConstructionRequestsProvider> EventConstructionUncanceled;
        bool IsConstructionRunning { get; }
        bool IsPackingProcess { get; }
    }
}
