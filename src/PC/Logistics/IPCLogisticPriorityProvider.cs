/*
 * Priority accessor inherited by deposit groups and construction request providers.
 */
namespace PC.Logistics
{
    public interface IPCLogisticPriorityProvider
    {
        PCLogisticPriority LogisticPriority { get; }
    }
}
