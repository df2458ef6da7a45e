using System;
using System.Collections.Generic;
using Sirenix.Utilities;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Destroys specified game objects after a defined delay. Optionally triggers an event prior to destruction and supports layout rebuilding.
/// </summary>
/// @ingroup Presentation
public class DestroyGameObjectAfterTime : MonoBehaviour
{
    public float AfterTime = 1f;
    public bool UnscaledTime = false;
    
    private float CurrentTime = 0f;
    
    public List<GameObject> TargetGameObjects = new List<GameObject>();
    
    [SerializeField] private bool SelfDestroy = false;
    public bool DoForceRebuildLayoutImmediate = false;
    
    public event Action EventTimeOut;

    /// <summary>
    /// Resets the internal timer to zero when the script is enabled.
    /// </summary>
    private void OnEnable()
    {
        CurrentTime = 0f;
    }

    /// <summary>
    /// Resets the CurrentTime variable to zero when the script is disabled.
    /// </summary>
    private void OnDisable()
    {
        CurrentTime = 0f;
    }
    
    /// <summary>
    /// Handles the logic to destroy specified game objects after a set duration.
    /// Optionally triggers layout rebuild and self-destruction based on configuration.
    /// </summary>
    private void LateUpdate()
    {
        // The timer saturates once it reaches AfterTime, so the destruction runs once per enable.
        if (CurrentTime >= AfterTime)
        {
            return;
        }

        if (CurrentTime < AfterTime)
        {
            // Each frame adds at most 0.1 s, so a frame hitch stretches the effective delay rather
            // than ending it early.
            CurrentTime += Mathf.Clamp(UnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime, 0f, 0.1f);
            if (CurrentTime < AfterTime)
            {
                return;
            }
        }
        
        // The event is raised before anything is destroyed, so listeners can still reach the
        // targets.
        EventTimeOut?.Invoke();

        if (DoForceRebuildLayoutImmediate && transform is RectTransform rectTransform)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(rectTransform);
        }
        
        foreach (GameObject targetGameObject in TargetGameObjects)
        {
            if (targetGameObject.SafeIsUnityNull())
            {
                Debug.LogError($"{this} - TargetGameObject is null");
                continue;
            }
            Destroy(targetGameObject);
        }

        // Destroy takes effect at the end of the frame, so the loop above finishes first.
        if (SelfDestroy)
        {
            Destroy(gameObject);
        }
    }
}
