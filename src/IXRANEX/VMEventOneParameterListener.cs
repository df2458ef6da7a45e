/*
 * Forwards each raising of a shared event asset to a UnityEvent set in the Inspector. It
 * subscribes in OnEnable and unsubscribes in OnDisable, so a disabled component gets no calls.
 */
using UnityEngine;
using UnityEngine.Events;

namespace IXRANEX
{
    /// <summary>
    /// Scene component that, while enabled, passes each raising of its event on to its
    /// UnityEvent.
    /// </summary>
    public class VMEventOneParameterListener<T, TEvent, TUnityEvent> : MonoBehaviour
        where TEvent : VMEventOneParameter<T>
        where TUnityEvent : UnityEvent<T>
    {
        [SerializeField]
        private TEvent Event;

        [SerializeField]
        private TUnityEvent Response;

        private void OnEnable()
        {
            if (Event != null)
            {
                // Removing the handler first keeps it from being added twice if OnEnable runs
                // again without a matching OnDisable.
                Event.Event -= OnEventRaised;
                Event.Event += OnEventRaised;
            }
        }

        private void OnDisable()
        {
            if (Event != null)
            {
                Event.Event -= OnEventRaised;
            }
        }

        private void OnEventRaised(T parameter)
        {
            if (Response != null)
            {
                Response.Invoke(parameter);
            }
        }
    }
}
