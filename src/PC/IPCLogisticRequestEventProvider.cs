/*
 * Starts an event from the executor that initialized it, and exposes the request provider and
 * logistic priority involved.
 */
using PC.Logistics;

namespace PC
{
    public interface IPCLogisticRequestEventProvider
    {
        void StartEvent(PCLogisticRequestExecutor eventInitializer);
        PCLogisticRequestProvider RequestProvider { get; }
        PCLogisticPriority LogisticPriority { get; }
    }
}
