/*
 * Removes an amount of a resource from the derelict module that owns the current module event,
 * then completes the event on that module's building. The values are a resource id and an integer
 * amount.
 */
using PC.Buildings;
using PC.Conditions;
using PC.GameEvents;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityModuleRemoveResource", menuName = "PC/Effects/City/ModuleRemoveResource")]
    public class PCEffectCityModuleRemoveResource : PCEffectCity
    {
        [Inject] private PCBuildingDerelictModulesDataManager DerelictModulesDataManager;
        [Inject] private PCResourceManager ResourceManager;


        protected override int RequiredNumberOfValues => 2;


        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            // Without a current owner module whose structure holds a building instance, the effect
            // returns and the event stays open.
            PCBuildingDerelictModule module = DerelictModulesDataManager.GetState().CurrentModuleEventOwner;
            if (!module || module.RelatedStructureInstance.GetStructureContent() is not PCBuildingInstance relatedBuilding)
            {
                return;
            }

            // Resource
            if (!ResourceManager.TryGetResource(effectDescription.Values[0], out PCResource resource))
            {
                Debug.LogError("No Resource: " + effectDescription.Values[0]);
                return;
            }
            
            // Value
            if (!int.TryParse(effectDescription.Values[1], out int value))
            {
                Debug.LogError("Incorrect value: " + effectDescription.Values[1]);
                return;
            }
            
            // Reached only after both the resource lookup and the amount parse succeed; a failure
            // in either one logs an error and leaves the event uncompleted.
            module.RemoveResource(resource, value);
            relatedBuilding.DerelictModulesController.CompleteEvent();
        }
    }
}
