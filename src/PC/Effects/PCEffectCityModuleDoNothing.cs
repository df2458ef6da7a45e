/*
 * Handles leaving a derelict module alone: the module's event is cancelled instead of completed.
 * The module is then registered again with the derelict encounter manager if the building's
 * resource deposits still hold any humans.
 */
using PC.Buildings;
using PC.Conditions;
using PC.GameEvents;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityModuleDoNothing", menuName = "PC/Effects/City/ModuleDoNothing")]
    public class PCEffectCityModuleDoNothing : PCEffectCity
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
            
            // Unlike the end and flush effects, this one never removes the module; the cancel
            // happens before the human check, whatever that check finds.
            relatedBuilding.DerelictModulesController.CancelEvent();
            if (relatedBuilding.GetStructureInstance().GetResourceDepositInstance().ResourceDepositsCollection
                .HasAnyHumans())
            {
                DerelictModulesDataManager.GetState().DerelictEncounterManager.AddDerelict(module);
            }
        }
    }
}
