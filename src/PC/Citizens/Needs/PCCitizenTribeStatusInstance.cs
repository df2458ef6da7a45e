/*
 * Represents one tribe-wide status applied to a tribe, with an optional activator object and
 * source game event. With a positive duration it creates a pooled tick-based timeout. When the
 * timeout expires it disposes the instance, which first calls the owner's callback and then
 * destroys the object. UnregisterTimeout detaches the timer when the status is removed before it
 * expires.
 */
using Sirenix.Serialization;
using UnityEngine;

namespace PC.Citizens.Needs
{
    public class PCCitizenTribeStatusInstance : IXRANEX.VMSerializableScriptableObject, System.IDisposable
    {
        [field: SerializeField] public PCCitizenStatusInstance StatusInstance { get; private set; }

        [field: SerializeField] public object ActivatorObj { get; private set; }

        [field: SerializeField] public PC.GameEvents.PCGameEventInstance SourceEvent { get; private set; }

        public PCTimeTickBasedEvent StatusTimeout => _StatusTimeout;

        [SerializeField]
        [OdinSerialize]
        private PCTimeTickBasedEvent _StatusTimeout;

        [SerializeField]
        protected System.Action<PCCitizenTribeStatusInstance> OnDisposed;

        /// <summary>
        /// This overload sets no timeout, no disposal callback and no source event.
        /// </summary>
        public void Initialize(PCCitizenStatusInstance statusInstance, object activatorObj = null)
        {
            StatusInstance = statusInstance;
            ActivatorObj = activatorObj;
        }

        public PCCitizenTribeStatusInstance Initialize(PCCitizenStatusInstance statusInstance, int duration, System.Action<PCCitizenTribeStatusInstance> onDisposed, object activatorObj = null, PC.GameEvents.PCGameEventInstance sourceEvent = null)
        {
            StatusInstance = statusInstance;
            ActivatorObj = activatorObj;
            SourceEvent = sourceEvent;

            //Timeout
            if (duration > 0)
            {
                _StatusTimeout = PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(duration, OnStatusTimeoutReached);
                OnDisposed = onDisposed;
            }

            return this;
        }

        private void OnStatusTimeoutReached(PCTimeTickBasedEvent timeTickBasedEvent)
        {
            Dispose();
        }

        /// <summary>
        /// Re-use this instance or also note that this instance was disposed somewhere without respecting the automatic timeout
        /// </summary>
        public void UnregisterTimeout()
        {
            if (_StatusTimeout == null)
                return;

            // The timer is detached before the reference is cleared, so it cannot call back into
            // this instance later.
            _StatusTimeout.Unregister(OnStatusTimeoutReached, true);
            _StatusTimeout = null;
        }

        public void Dispose()
        {
            // The owner is told first, so it can remove this instance from its lists while the
            // object still exists.
            OnDisposed?.Invoke(this);

            DestroyImmediate(this);
        }
    }
}
