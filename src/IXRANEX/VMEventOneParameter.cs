using System;

namespace IXRANEX
{
    /// <summary>
    /// An event asset that hands one value to its listeners.
    /// </summary>
    [JsonIgnoreSerialization]
    public class VMEventOneParameter<T> : VMEventAbstractBase
    {
        public event Action<T> Event;

        /// <summary>
        /// Calls every listener subscribed to Event with the value.
        /// </summary>
        public void Invoke(T parameter)
        {
            Event?.Invoke(parameter);
        }
    }
}
