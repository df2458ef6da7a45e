using System.Collections.Generic;
using Sirenix.Utilities;
using Zenject;
using UnityEngine;
using UnityEngine.UI;
using PC;

/// <summary>
/// Disables specified MonoBehaviours after the game has started. Useful for post-initialization cleanup or optimizations.
/// Supports optional layout rebuilding before disabling.
/// </summary>
/// @ingroup Presentation
public class DisableMonoBehaviourAfterFirstFrame : MonoBehaviour
{
    public List<MonoBehaviour> TargetMonoBehaviours = new List<MonoBehaviour>();

    [Inject] private IGameManager GameManager;
    
    public bool DoForceRebuildLayoutImmediate = false;
    
    private bool CanDisable = false;
    
    private void Awake()
    {
        // Removing first keeps the listener from being registered twice if Awake runs again on the
        // same instance.
        GameManager.RemoveOnGameStartedListener(SetToDisable);
        
        // If the game has already started, no callback will come, so the disable goes ahead on the
        // next LateUpdate.
        if (GameManager.IsGameStarted())
        {
            CanDisable = true;
            return;
        }
        
        GameManager.AddOnGameStartedListener(SetToDisable);
    }

    /// <summary>
    /// Handles logic performed during the late update phase of the MonoBehaviour lifecycle.
    /// Ensures that target MonoBehaviours are disabled after a specific condition is met and optionally
    /// forces a layout rebuild if conditions are satisfied.
    /// </summary>
    private void LateUpdate()
    {
        // The work is deferred to LateUpdate, so the targets still get at least one frame's Update
        // after the game starts.
        if (CanDisable is false)
        {
            return;
        }

        if (DoForceRebuildLayoutImmediate && transform is RectTransform rectTransform)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(rectTransform);
        }
        
        foreach (MonoBehaviour targetMonoBehaviour in TargetMonoBehaviours)
        {
            if (targetMonoBehaviour.SafeIsUnityNull())
            {
                Debug.LogError($"{this} - TargetMonoBehaviour is null");
                continue;
            }
            targetMonoBehaviour.enabled = false;
        }
        enabled = false;
    }

    /// <summary>
    /// Sets the CanDisable flag to true, enabling deactivation logic after game initialization.
    /// Ensures that the GameManager's initialization listener is properly removed.
    /// </summary>
    private void SetToDisable()
    {
        // The listener unregisters itself, so the manager does not keep calling back into this
        // component.
        GameManager.RemoveOnGameStartedListener(SetToDisable);
        CanDisable = true;
    }
}
