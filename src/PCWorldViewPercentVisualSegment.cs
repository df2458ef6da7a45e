using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Represents a specific segment in the world view percentage visualization system.
/// Handles a single segment's progress percentage and provides methods to toggle visibility of associated visualizations.
/// </summary>
/// @ingroup UI
[Serializable]
public class PCWorldViewPercentVisualSegment
{
    /// <summary>
    /// The inspector range is 0 to 100, but the setter does not clamp, so code can store values
    /// outside it.
    /// </summary>
    [SerializeField, Range(0, 100)] private float _Percent;

    public float Percent
    {
        get { return _Percent; }
        set { _Percent = value; }
    }

    private double Prog
    {
        get { return Percent; }
    }

    [SerializeField] private List<GameObject> Visualizations = new List<GameObject>();

    /// <summary>
    /// Retrieves the list of non-null visualization game objects associated with this segment.
    /// </summary>
    /// <param name="haveAnyNull">Indicates whether any visualization objects in the list are null.</param>
    /// <returns>A list of non-null visualization game objects.</returns>
    public List<GameObject> GetVisualizations(out bool haveAnyNull)
    {
        List<GameObject> returnList = new List<GameObject>();
        haveAnyNull = false;
        // A destroyed Unity object compares false through its implicit bool, so destroyed entries
        // count as null here too.
        foreach (GameObject visualization in Visualizations)
        {
            if (!visualization)
            {
                haveAnyNull = true;
                continue;
            }
            returnList.Add(visualization);
        }

        return returnList;
    }

    /// <summary>
    /// Sets the visibility of associated visualizations for this segment.
    /// Iterates through the list of visualization objects and toggles their active state.
    /// Logs an error if any visualization object in the list is null.
    /// </summary>
    /// <param name="enabled">Indicates whether the visualizations should be visible or hidden.</param>
    /// <param name="targetObject">The game object named in the error log.</param>
    public void SetVisibility(bool enabled, GameObject targetObject = null)
    {
        bool haveAnyNull = false;
        // Null entries are skipped and reported once after the loop, so the valid visualizations
        // are still toggled.
        foreach (GameObject visualization in Visualizations)
        {
            if (!visualization)
            {
                haveAnyNull = true;
                continue;
            }
            visualization.TrySetActive(enabled);
        }

        if (haveAnyNull)
        {
            Debug.LogError($"PCWorldViewResourceVisualSegment.SetVisibility({targetObject}) - Visualizations have some nulls!");
        }
    }
}
