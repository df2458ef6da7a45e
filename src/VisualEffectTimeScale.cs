using UnityEngine;
using UnityEngine.VFX;

/// <summary>
/// Controls the time scale of a visual effect graph. Supports independent simulation scaling, minimum scaling thresholds,
/// and optional global time-scale influence.
/// </summary>
[RequireComponent(typeof(VisualEffect))]
[ExecuteInEditMode] 
public class VisualEffectTimeScale : MonoBehaviour
{
    VisualEffect myVisualGraph;

    [Range(0f, 10f)]
    public float SimulationTimeScale = 1f;
    
    public float MinimumTimeScale = 1f;
    public bool UseGlobalTimeScale = true;
    [Range(0f, 1f)]
    public float GlobalTimeScaleInfluence = 1f;

    /// <summary>
    /// Sets up references to required components when the script instance is being loaded.
    /// </summary>
    void Awake()
    {
        myVisualGraph = gameObject.GetComponent<VisualEffect>();
    }

    /// <summary>
    /// Refreshes the VisualEffect component reference when a value is changed in the inspector.
    /// Ensures the component is properly assigned during editing.
    /// </summary>
    void OnValidate()
    {
        myVisualGraph = gameObject.GetComponent<VisualEffect>();
    }

    /// <summary>
    /// Updates the VisualEffect's playback rate based on the simulation time scale, minimum time scale, and optional global time scale influence.
    /// </summary>
    void Update()
    {
        // The reference can be missing in edit mode, because ExecuteInEditMode runs Update before
        // or without Awake.
        if (!myVisualGraph)
        {
            return;
        }
        // Global influence lerps between 1 and Time.timeScale, and MinimumTimeScale sets a floor.
        // For example, timeScale 0 with influence 1 and minimum 1 gives playRate =
        // SimulationTimeScale, so effects keep playing while paused.
        myVisualGraph.playRate = SimulationTimeScale * Mathf.Max(MinimumTimeScale,  
            UseGlobalTimeScale ? Mathf.Lerp(1f, Time.timeScale, GlobalTimeScaleInfluence) : 1f);
    }
}
