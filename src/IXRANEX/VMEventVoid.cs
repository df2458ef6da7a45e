using System;

namespace IXRANEX
{
    /// <summary>
    /// An event asset without a parameter.
    /// </summary>
    [JsonIgnoreSerialization]
    public class VMEventVoid : VMEventAbstractBase
    {
        public event Action Event;

        /// <summary>
        /// Calls every listener subscribed to Event.
        /// </summary>
        public void Invoke()
        {
            Event?.Invoke();
        }
    }
}
