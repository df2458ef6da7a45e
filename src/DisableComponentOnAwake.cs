using System.Collections.Generic;
using Sirenix.Utilities;
using UnityEngine;

/// <summary>
/// Disables specified components when the script is awake. Useful for deactivating controllers or listeners on Awake.
/// </summary>
/// @ingroup Presentation
public class DisableComponentOnAwake : MonoBehaviour
{
    public List<Behaviour> TargetComponents = new List<Behaviour>();

    public bool IgnoreInEditor = false;

    /// <summary>
    /// This runs even when the component starts disabled, because Awake does not depend on enabled.
    /// The component then disables itself.
    /// </summary>
    private void Awake()
    {
        foreach (Behaviour behaviour in TargetComponents)
        {
            if (behaviour.SafeIsUnityNull())
            {
                Debug.LogError($"{this} - TargetComponent is null");
                continue;
            }
            behaviour.enabled = false;
        }
        // IgnoreInEditor is not read anywhere in this class.
        enabled = false;
    }
}
