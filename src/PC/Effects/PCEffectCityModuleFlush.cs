/*
 * Flushes the derelict module that owns the current event, completes the event on its building and
 * removes the module from the derelict encounter manager. It takes no values.
 */
using PC.Buildings;
using PC.Conditions;
using PC.GameEvents;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityModuleFlush", menuName = "PC/Effects/City/ModuleFlush")]
    public class PCEffectCityModuleFlush : PCEffectCity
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
            
            // Same sequence as ending a repeatable module, except that Flush is called on the
            // module instead of Disappear.
            module.Flush();
            relatedBuilding.DerelictModulesController.CompleteEvent();
            DerelictModulesDataManager.GetState().DerelictEncounterManager.RemoveDerelict(module);
        }
    }
}
