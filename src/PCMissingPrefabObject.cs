using UnityEngine;

/// <summary>
/// Displays a blinking object to indicate that a required prefab is missing.
/// Toggles the visibility of the specified object at a fixed rate during runtime.
/// </summary>
/// @ingroup UIEditor
public class PCMissingPrefabObject : MonoBehaviour
{
    public string MissingString = "Missing Prefab";
    public GameObject ObjectToBlink;

    /// <summary>
    /// Handles the blinking behavior of the object by periodically toggling its visibility.
    /// </summary>
    void LateUpdate()
    {
        if (!ObjectToBlink)
        {
            return;
        }

        // Unscaled time is used so the blink continues while the game is paused. Rounding time × 5
        // gives a state change about every 0.2 s.
        ObjectToBlink.TrySetActive(Mathf.RoundToInt(Time.unscaledTime * 5) % 2 == 0);
    }
}
