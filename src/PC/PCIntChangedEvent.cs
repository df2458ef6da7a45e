/*
 * Int-valued event asset that forwards a raised value to two listener lists. One list is
 * serialized, and the other is filled at runtime through AddListener and RemoveListener. Raise
 * notifies the serialized list first and then the runtime list, skipping null entries with a
 * warning.
 */
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;

namespace PC
{
    [CreateAssetMenu(fileName = "IntChangedEvent", menuName = "PC/Events/Int Changed")]
    public class PCIntChangedEvent : VMScriptableObject
    {
        [SerializeField]
        private List<IIntChangedListener> Listeners = new();
        [SerializeField]
        private List<IIntChangedListener> RuntimeListeners = new();

        public void AddListener(IIntChangedListener listener)
        {
            RuntimeListeners.Add(listener);
        }

        public void RemoveListener(IIntChangedListener listener)
        {
            RuntimeListeners.Remove(listener);
        }

        public void Raise(int value = 0)
        {
            InvokeListeners(Listeners, value);
            InvokeListeners(RuntimeListeners, value);
        }

        private void InvokeListeners(List<IIntChangedListener> listeners, int value)
        {
            foreach (var listener in listeners)
            {
                if (listener == null)
                {
                    Debug.LogWarning("listener == NULL", this);
                    continue;
                }

                listener.OnValueChanged(value);
            }
        }

        /// <summary>
        /// Runtime subscriptions are dropped when the asset is disabled, so listeners must add
        /// themselves again after it is enabled.
        /// </summary>
        void OnDisable()
        {
            RuntimeListeners.Clear();
        }
    }
}
