/*
 * Request states, directions and executor constraints for logistics. ERequestConstrain is a flag
 * set whose values combine, for example Porter | Builder gives 3.
 */
using System;

namespace PC.Logistics
{
    public enum ELogisticRequestState
    {
        Waiting,
        InProgress,
        Completed,
        Canceled
    }

    public enum ELogisticRequestDirection
    {
        FromProvider,
        ToProvider
    }

    [Flags]
    public enum ERequestConstrain
    {
        None = 0,
        Porter = 1 << 0, 
        Builder = 1 << 1,
        Scavenger = 1 << 2,
        Explorer = 1 << 3,
        Event = 1 << 4,
    }
}
