using Sirenix.Utilities;
using UnityEngine;

/// <summary>
/// Stores and manages the original materials of a target renderer, allowing them to be restored if other
/// renderers modify or replace the original materials.
/// </summary>
/// @ingroup ArchTest
public class PCArchTestOriginalMaterialHolder : MonoBehaviour
{
    public Renderer TargetRenderer;
    public Material[] OriginalMaterials;
    
    private bool Initialized;
    
    /// <summary>
    /// Initializes the holder with the specified target renderer and caches its original materials.
    /// </summary>
    /// <param name="targetRenderer">The renderer whose original materials need to be stored, or null to use the local Renderer component.</param>
    public void Initialize(Renderer targetRenderer)
    {
        // Awake on a newly added holder already calls Initialize(null). This guard makes the later
        // Initialize(renderer) from the changer a no-op, so the target falls back to the renderer
        // on this GameObject.
        if (Initialized) return;
        
        Initialized = true;
        if (targetRenderer.SafeIsUnityNull() == false)
        {
            TargetRenderer = targetRenderer;
        }
        
        if (TargetRenderer.SafeIsUnityNull())
        {
            TargetRenderer = GetComponent<Renderer>();
        }

        if (TargetRenderer.SafeIsUnityNull() == false)
        {
            // Materials that are already cached or serialized are never overwritten. Otherwise,
            // initializing again after a swap would record the test material as the original.
            if (OriginalMaterials == null || OriginalMaterials.Length == 0)
            {
                OriginalMaterials = TargetRenderer.sharedMaterials;
            }
        }
    }

    /// <summary>
    /// Called when the component is initialized.
    /// Ensures the component is properly initialized and ready for use after being instantiated.
    /// </summary>
    public void Awake()
    {
        Initialize(null);
    }

    /// <summary>
    /// Restores the original shared materials of the target renderer if the renderer and its original materials are properly initialized.
    /// </summary>
    public void RevertMaterials()
    {
        if (TargetRenderer.SafeIsUnityNull() == false && OriginalMaterials != null && OriginalMaterials.Length != 0)
        {
            TargetRenderer.sharedMaterials = OriginalMaterials;
        }
    }
}
