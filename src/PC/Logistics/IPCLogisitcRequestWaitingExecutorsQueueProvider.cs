/*
 * Exposes the queue of executors waiting on logistic requests.
 */
namespace PC.Logistics
{
    public interface IPCLogisitcRequestWaitingExecutorsQueueProvider
    {
        PCLogisitcRequestWaitingExecutorsQueue WaitingExecutorsQueue { get; }
    }
}
