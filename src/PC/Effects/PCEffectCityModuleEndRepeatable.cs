/*
 * Ends a repeatable derelict module event for good: the owning module disappears, its event is
 * completed and the module is removed from the derelict encounter manager. It takes no values.
 */
using PC.Buildings;
using PC.Conditions;
using PC.GameEvents;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityModuleEndRepeatable", menuName = "PC/Effects/City/ModuleEndRepeatable")]
    public class PCEffectCityModuleEndRepeatable : PCEffectCity
    {
        [Inject] private PCBuildingDerelictModulesDataManager DerelictModulesDataManager;


        protected override int RequiredNumberOfValues => 0;


        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            PCBuildingDerelictModule module = DerelictModulesDataManager.GetState().CurrentModuleEventOwner;
            if (!module || module.RelatedStructureInstance.GetStructureContent() is not PCBuildingInstance relatedBuilding)
            {
                return;
            }
            
            // These three steps run in order on the same module; any failed guard above skips all
            // of them.
            module.Disappear();
            relatedBuilding.DerelictModulesController.CompleteEvent();
            DerelictModulesDataManager.GetState().DerelictEncounterManager.RemoveDerelict(module);
        }
    }
}
