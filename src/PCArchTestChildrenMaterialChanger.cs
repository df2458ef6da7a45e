using Sirenix.Utilities;
using UnityEngine;

/// <summary>
/// Changes the material of all child renderers in the hierarchy to a specified material instance.
/// Useful for visual adjustments or dynamic material effects in runtime scenarios.
/// </summary>
/// @ingroup ArchTest
public class PCArchTestChildrenMaterialChanger : MonoBehaviour
{
    public PC.PCArchTestManager ArchTestManager;
    public Color MaterialColor;
    public Material MaterialInstance;
    
    /// <summary>
    /// Refreshes the material of all child renderers within the hierarchy, applying updates such as color
    /// changes or initializing the material if not already set.
    /// </summary>
    public void RefreshMaterialsInChildren()
    {
        // OnColorChanged already refreshes the children when it creates the material, so the
        // refresh runs here only when it did not. That way the children are never refreshed twice.
        if (!OnColorChanged())
        {
            PerformRefreshMaterialsInChildren();
        }
    }

    /// <summary>
    /// Reverts the materials of all child renderers to their original state, as captured at initialization.
    /// </summary>
    public void RevertMaterialsInChildren()
    {
        // With no material instance, nothing was ever swapped by this component, so there is
        // nothing to revert.
        if (MaterialInstance.SafeIsUnityNull() == false)
        {
            Renderer[] childRenderers = gameObject.GetComponentsInChildren<Renderer>();
            foreach (Renderer renderer in childRenderers)
            {
                PCArchTestOriginalMaterialHolder originalMaterialHolder = renderer.GetComponent<PCArchTestOriginalMaterialHolder>();
                // Renderers that never received a holder are left untouched.
                if (originalMaterialHolder.SafeIsUnityNull() == false)
                {
                    originalMaterialHolder.RevertMaterials();
                }
            }
        }
    }

    /// <summary>
    /// Updates the material color of this instance based on the configured material color by setting the
    /// shader color properties. A new material instance is created if it does not
    /// already exist, in which case all child renderers are re-applied with the updated material.
    /// </summary>
    /// <returns>A boolean value indicating whether the child renderers were refreshed.</returns>
    private bool OnColorChanged()
    {
        bool needToRefreshChildRenderers = false;
        // The first call clones the manager's default material, so the shared default asset is
        // never recoloured. Later calls only recolour that clone.
        if (ArchTestManager.SafeIsUnityNull() == false && ArchTestManager.DefaultMaterial.SafeIsUnityNull() == false)
        {
            if (MaterialInstance == null)
            {
                MaterialInstance = Instantiate(ArchTestManager.DefaultMaterial);
                needToRefreshChildRenderers = true;
            }
            // Both the lit and unlit colour properties are set, so the tint shows whichever shader
            // the default material uses.
            MaterialInstance.SetColor(PC.ShaderPropertyIDs.BaseColor, MaterialColor);
            MaterialInstance.SetColor(PC.ShaderPropertyIDs.UnlitColor, MaterialColor);

            if (needToRefreshChildRenderers)
            {
                PerformRefreshMaterialsInChildren();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Refreshes the materials of all child renderers by assigning the current MaterialInstance.
    /// Ensures that original materials are cached for each renderer if they are not already cached.
    /// </summary>
    private void PerformRefreshMaterialsInChildren()
    {
        if (MaterialInstance.SafeIsUnityNull() == false)
        {
            Renderer[] childRenderers = gameObject.GetComponentsInChildren<Renderer>();
            foreach (Renderer renderer in childRenderers)
            {
                // The holder is added before the swap so that it captures the materials as they
                // were. If it were added after the swap, a revert would restore the test material.
                if (renderer.GetComponent<PCArchTestOriginalMaterialHolder>().SafeIsUnityNull())
                {
                    renderer.gameObject.AddComponent<PCArchTestOriginalMaterialHolder>().Initialize(renderer);
                }
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    // Every slot gets the same instance, and the slot count is kept so that
                    // submeshes still line up.
                    materials[i] = MaterialInstance;
                }
                renderer.sharedMaterials = materials;
            }
        }
    }
}
