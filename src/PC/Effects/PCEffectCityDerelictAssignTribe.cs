/*
 * Assigns a tribe to the derelict whose event is currently running. The derelict modules state
 * supplies the current event owner module, whose structure must contain a building instance. The
 * single value names the tribe. The event is then completed on the building's derelict controller,
 * and the callback converts the template resources of the structure's resource deposit, if it has
 * one, to that tribe.
 */
using PC.Buildings;
using PC.Citizens;
using PC.Conditions;
using UnityEngine;
using Zenject;
using PC.Extensions;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityDerelictAssignTribe", menuName = "PC/Effects/City/DerelictAssignTribe")]
    public class PCEffectCityDerelictAssignTribe : PCEffectCity 
    {
        [Inject] private PCBuildingDerelictModulesDataManager DerelictModulesDataManager;
        [Inject] private PCCitizenManager CitizenManager;

        protected override int RequiredNumberOfValues => 1;

        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            PCBuildingDerelictModule event_owner = DerelictModulesDataManager.GetState().CurrentModuleEventOwner;
            // No owner, or an owner whose structure content isn't a building instance, ends the
            // effect without logging.
            if (!event_owner || !(event_owner.RelatedStructureInstance.GetStructureContent() is PCBuildingInstance buildingInstance))
            {
                return;
            }
            
            if (!CitizenManager.TryGetTribeById(effectDescription.Values[0], out PCCitizenTribe tribe))
            {
                Debug.LogError($"There is no tribe with id: {effectDescription.Values[0]}");
                return;
            }
            
            buildingInstance.DerelictModulesController.CompleteEvent(() =>
            {
                // The owner and the deposit are checked again inside the callback before
                // conversion; int.MaxValue is passed as the second argument.
                if (event_owner && event_owner.RelatedStructureInstance.HasResourceDepositInstance())
                    event_owner.RelatedStructureInstance.GetResourceDepositInstance().ConvertTemplateResources(tribe, int.MaxValue);
            });
        }
    }
}
