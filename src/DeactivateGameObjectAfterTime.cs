using System.Collections.Generic;
using Sirenix.Utilities;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Deactivates specified game objects after a defined delay. Provides options to handle time-based deactivation and optional layout rebuilding before deactivation.
/// </summary>
/// @ingroup Presentation
public class DeactivateGameObjectAfterTime : MonoBehaviour
{
    public float AfterTime = 1f;
    public bool UnscaledTime = false;
    
    public List<GameObject> TargetGameObjects = new List<GameObject>();
    
    private float CurrentTime = 0f;
    public bool DoForceRebuildLayoutImmediate = false;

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
    /// Updates the timer and deactivates target GameObjects when the specified delay is reached.
    /// Optionally rebuilds the layout of relevant components before deactivation.
    /// </summary>
    private void LateUpdate()
    {
        // Once the delay has elapsed, this does nothing until OnEnable or OnDisable resets the
        // timer, so the targets are deactivated only once per enable.
        if (CurrentTime >= AfterTime)
        {
            return;
        }

        if (CurrentTime < AfterTime)
        {
            // Each frame adds at most 0.1 s. A long hitch or load frame therefore cannot skip most
            // of the delay. For example, a 2 s stall advances the timer by only 0.1 s.
            CurrentTime += Mathf.Clamp(UnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime, 0f, 0.1f);
            if (CurrentTime < AfterTime)
            {
                return;
            }
        }

        // The layout is rebuilt while the targets are still active, so it is measured with them
        // before they disappear.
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
            targetGameObject.TrySetActive(false);
        }
    }
}
