/*
 * Adds a resource to the derelict module that owns the current module event, then completes that
 * event on the module's building. The values are a resource id and an integer amount.
 */
using PC.Buildings;
using PC.Conditions;
using PC.GameEvents;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityModuleAddResource", menuName = "PC/Effects/City/ModuleAddResource")]
    public class PCEffectCityModuleAddResource : PCEffectCity
    {
        [Inject] private PCBuildingDerelictModulesDataManager DerelictModulesDataManager;
        [Inject] private PCResourceManager ResourceManager;


        protected override int RequiredNumberOfValues => 2;


        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            // The effect acts only on the module stored as the current event owner, and only when
            // that module's structure holds a building instance; otherwise it returns without
            // touching the event.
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
            
            // Any failed lookup or parse returns before this point, so the event is completed only
            // after the resource has been added.
            module.AddResource(resource, value);
            relatedBuilding.DerelictModulesController.CompleteEvent();
        }
    }
}
