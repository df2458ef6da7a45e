/*
 * Turns the tribe-choice template resources held in the current derelict module into citizens,
 * split among tribes by the citizen manager, and then removes the derelict. It uses the module
 * that owns the current module event. It acts only when that module's structure content is a
 * building instance.
 */
using System.Collections.Generic;
using PC.Buildings;
using PC.Citizens;
using PC.Conditions;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectTribeAcceptUnassignCitizens", menuName = "PC/Effects/Tribe/AcceptUnassignCitizens")]
    public class PCEffectTribeAcceptUnassignCitizens : PCEffectTribe
    {
        [Inject] private PCCitizenManager CitizenManager;
        [Inject] private PCBuildingDerelictModulesDataManager DerelictModulesDataManager;
        [Inject] private PCResourceManager ResourceManager;

        protected override int RequiredNumberOfValues => 0;

        protected override void Execute(PCEffectDescription effectDescription, IConditionTribeContext context, PCCitizenTribe tribe)
        {
            var currentModule = DerelictModulesDataManager.GetState().CurrentModuleEventOwner;
            var currentModuleStructureInstance = currentModule ? currentModule.RelatedStructureInstance : null;

            if (!currentModule || !(currentModuleStructureInstance.GetStructureContent() is PCBuildingInstance))
            {
                return;
            }

            // The amount of the tribe-choice resource in the module's deposit is how many citizens
            // are handed out; with no deposit or no such entry the count stays 0.
            var resourceTribeChoice = ResourceManager.GetResource(ResourceManager.TribeChoiceTemplate.Data.ID);

            int numberOfCitizensToUnassign = 0;
            if (currentModule && currentModuleStructureInstance.HasResourceDepositInstance())
            {
                currentModuleStructureInstance.GetResourceDepositInstance().ResourceDepositsCollection.ValueByResource.TryGetValue(resourceTribeChoice, out numberOfCitizensToUnassign);
            }

            // The returned map pairs tribe IDs with counts, and that many template resources are
            // converted for each pair.
            var tribeReceivedByIdNumbers = CitizenManager.GetState().HowManyAssignTravelersByTribeId(numberOfCitizensToUnassign);

            foreach (KeyValuePair<string, int> tribeReceivedByIdNumber in tribeReceivedByIdNumbers)
            {
                CitizenManager.TryGetTribeById(tribeReceivedByIdNumber.Key, out var resultTribeReceived);

                // An ID the citizen manager cannot resolve falls back to the tribe this effect
                // targets.
                var tribeReceived = resultTribeReceived ? resultTribeReceived : tribe;

                currentModuleStructureInstance.GetResourceDepositInstance().ConvertTemplateResources(tribeReceived, tribeReceivedByIdNumber.Value);
            }

            // The derelict is removed every time the building check passes, even when the count
            // was 0.
            DerelictModulesDataManager.GetState().DerelictEncounterManager.RemoveDerelict(currentModule);
        }
    }
}
