using System.Collections;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Invokes a designated event after a specified delay. Supports handling time scale changes and pausing states.
/// </summary>
/// @ingroup Presentation
public class DelayedEvent : MonoBehaviour
{
    public bool UnscaledTime = true;
    public float DelayDuration = 1f;
    
    public UnityEvent DelayedUnityEvent;
    public UnityEvent OnPauseUnityEvent;
    public UnityEvent OnUnpauseUnityEvent;
    public UnityEvent<float> OnTimeScaleChangedUnityEvent;

    private IEnumerator EventInvocationCoroutine;
    private float LastTimeScale;
    
    /// <summary>
    /// Called when the component is enabled. Initiates the event invocation coroutine after a specified delay
    /// and records the initial time scale.
    /// </summary>
    void OnEnable()
    {
        // A new coroutine starts on every enable, so re-enabling the component restarts the full
        // delay.
        StartCoroutine(EventInvocationCoroutine = InvokeEventCoroutine());
        // The current scale is recorded here so that a scale already in effect at enable time does
        // not fire a pause or change event.
        LastTimeScale = Time.timeScale;
    }

    /// <summary>
    /// Called when the component is disabled. Stops the event invocation coroutine if it is running.
    /// </summary>
    void OnDisable()
    {
        // The field is null once the event has fired, so there is nothing to stop after that.
        if (EventInvocationCoroutine == null) return;
        
        StopCoroutine(EventInvocationCoroutine);
        EventInvocationCoroutine = null;
    }

    /// <summary>
    /// Monitors changes in the global time scale and invokes corresponding Unity events based on the state of the time scale.
    /// </summary>
    private void Update()
    {
        float currentTimeScale = Time.timeScale;

        // Exactly one event fires per change. Going to 0 counts as a pause, leaving 0 counts as an
        // unpause, and any other change reports the new scale.
        if (currentTimeScale == LastTimeScale) return;
        
        if (currentTimeScale == 0f)
        {
            OnPauseUnityEvent?.Invoke();
        }
        else if (LastTimeScale == 0f)
        {
            OnUnpauseUnityEvent?.Invoke();
        }
        else
        {
            OnTimeScaleChangedUnityEvent?.Invoke(currentTimeScale);
        }

        LastTimeScale = currentTimeScale;
    }

    /// <summary>
    /// Invokes a coroutine to handle delayed invocation of an event based on the specified configuration.
    /// Supports both scaled and unscaled time durations.
    /// </summary>
    private IEnumerator InvokeEventCoroutine()
    {
        if (UnscaledTime)
        {
            // Realtime waiting ignores Time.timeScale, so the event still fires while the game is
            // paused.
            yield return new WaitForSecondsRealtime(DelayDuration);
        }
        else
        {
            yield return new WaitForSeconds(DelayDuration);
        }

        // The field is cleared before invoking, so a listener that disables this component does
        // not stop a coroutine that has already finished.
        EventInvocationCoroutine = null;
        DelayedUnityEvent?.Invoke();
    }
}
