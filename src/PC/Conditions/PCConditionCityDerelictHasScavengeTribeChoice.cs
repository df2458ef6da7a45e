/*
 * Checks whether the derelict module that currently owns the module event has a positive amount of
 * the tribe-choice resource in its related structure's deposit. The result is compared with the
 * after-operator value.
 */
using PC.Buildings;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityDerelictHasScavengeTribeChoice", menuName = "PC/Conditions/City/DerelictHasScavengeTribeChoice")]
    public class PCConditionCityDerelictHasScavengeTribeChoice : PCConditionCity
    {
        [Inject]
        private PCResourceManager ResourceManager;
        [Inject]
        private PCBuildingDerelictModulesDataManager DerelictModulesDataManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 0;

        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            PCBuildingDerelictModule ownerModule = DerelictModulesDataManager.GetState().CurrentModuleEventOwner;

            // Without a current owner module the condition is false, and the expected value is
            // never consulted.
            if(!ownerModule)
            {
                return false;
            }

            PCResourceDepositInstance resourceDepositInstance = ownerModule.RelatedStructureInstance.GetResourceDepositInstance();
            // The resource is resolved through the template's ID, so the deposit lookup is keyed
            // by the manager's resource object.
            PCResource tribeChoiceResource = ResourceManager.GetResource(ResourceManager.TribeChoiceTemplate.Data.ID);

            // A missing deposit, an absent entry or a zero amount all count as not having the
            // tribe choice.
            bool hasScavengeTribeChoice = resourceDepositInstance != null &&
                                          resourceDepositInstance.ResourceDepositsCollection.ValueByResource.TryGetValue(tribeChoiceResource, out int amount) &&
                                          amount > 0;

            return CompareValues(hasScavengeTribeChoice, conditionDescription.ValuesAfterOperator[0]);
        }
    }
}
