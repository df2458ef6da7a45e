/*
 * Shows or hides the GameObjects of a derelict building's modules, using an asset-to-objects map
 * set in the inspector. ShowModules with an ID list shows a fixed set. ShowModules with a
 * controller shows the modules that have not disappeared and listens for each one to disappear,
 * hiding it then. UnbindRelatedDerelictController detaches from that controller and hides its
 * modules.
 */
namespace PC.WorldView
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using PC.Buildings;
    using Sirenix.OdinInspector;
    using UnityEngine;

    public class PCWorldViewDerelictVisualController : SerializedMonoBehaviour
    {
        /// <summary>
        /// A module asset with no entry here has nothing to toggle and is skipped silently.
        /// </summary>
        [SerializeField]
        private Dictionary<PCBuildingDerelictModuleAsset, List<GameObject>> ModulesVisualizations =
            new Dictionary<PCBuildingDerelictModuleAsset, List<GameObject>>();

        private PCBuildingDerelictModulesController RelatedDerelictController;

        /// <summary>
        /// Hides everything first, so only the listed IDs end up visible. An ID that matches no
        /// asset yields the default pair and is skipped.
        /// </summary>
        public void ShowModules(List<string> modulesIDs)
        {
            HideAllModules();
            foreach (var moduleID in modulesIDs)
            {
                var assetToVisualizations = ModulesVisualizations.FirstOrDefault(m => m.Key.Data.ID == moduleID);
                if (assetToVisualizations.Equals(default(KeyValuePair<PCBuildingDerelictModuleAsset, List<GameObject>>)))
                {
                    continue;
                }
                EnableModuleVisualizations(true, assetToVisualizations.Key, assetToVisualizations.Value);
            }
        }
        
        /// <summary>
        /// Switching controllers unbinds and hides the old controller's modules. Binding when none
        /// is bound hides everything first. Rebinding the same controller skips both and just
        /// reapplies each module's state.
        /// </summary>
        public void ShowModules(PCBuildingDerelictModulesController derelictModulesController)
        {
            if (RelatedDerelictController != null && RelatedDerelictController != derelictModulesController)
            {
                UnbindRelatedDerelictController();
            }
            else if (RelatedDerelictController == null)
            {
                HideAllModules();
            }

            RelatedDerelictController = derelictModulesController;

            foreach (var module in RelatedDerelictController.DerelictModules)
            {
                if (module.Disappeared)
                {
                    EnableModuleVisualizations(false, module.DataInstance.Asset);
                    continue;
                }
                EnableModuleVisualizations(true, module.DataInstance.Asset);
                module.EventNonSerializedDisappeared += OnModuleDisappeared;
            }
        }
        
        private void EnableModuleVisualizations(bool enable, PCBuildingDerelictModuleAsset moduleAsset)
        {
            if (!ModulesVisualizations.TryGetValue(moduleAsset, out var visualizations)) return;
            EnableModuleVisualizations(enable, moduleAsset, visualizations);
        }

        private void EnableModuleVisualizations(bool enable, PCBuildingDerelictModuleAsset moduleAsset,
            List<GameObject> visualizations)
        {
            foreach (var visualization in visualizations)
            {
                if (visualization == null)
                {
                    // Null entries are logged with the module ID and skipped, so the remaining
                    // objects are still toggled.
                    Debug.LogError("There is null derelict visualization for module: " + moduleAsset.Data.ID, this);
                    continue;
                }
                    
                visualization.TrySetActive(enable);
            }
        }

        private void OnModuleDisappeared(PCBuildingDerelictModule module)
        {
            // The handler detaches from the module before hiding its objects, so it will not run
            // again for that module.
            module.EventNonSerializedDisappeared -= OnModuleDisappeared;
            EnableModuleVisualizations(false, module.DataInstance.Asset);
        }

        public void HideAllModules()
        {
            foreach (var assetToVisualizations in ModulesVisualizations)
            {
                EnableModuleVisualizations(false, assetToVisualizations.Key, assetToVisualizations.Value);
            }
        }
        
        /// <summary>
        /// The reference is cleared last, so a later ShowModules treats this component as unbound.
        /// </summary>
        public void UnbindRelatedDerelictController()
        {
            if (RelatedDerelictController == null) return;
            foreach (var module in RelatedDerelictController.DerelictModules)
            {
                module.EventNonSerializedDisappeared -= OnModuleDisappeared;
                EnableModuleVisualizations(false, module.DataInstance.Asset);
            }

            RelatedDerelictController = null;
        }
    }
}
