/*
 * Rolls against the infection chance of the derelict module that currently owns an event. Every
 * check rolls anew, so repeated checks can disagree.
 */
using PC.Buildings;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityModuleCheckDiseaseChance", menuName = "PC/Conditions/City/ModuleCheckDiseaseChance")]
    public class PCConditionCityModuleCheckDiseaseChance : PCConditionCity
    {
        [Inject]
        private PCBuildingDerelictModulesDataManager DerelictModulesDataManager = null;

        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 0;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            var module = DerelictModulesDataManager.GetState().CurrentModuleEventOwner;
            
            // With no current module the roll is skipped and the check fails.
            if (!module)
                return false;

            // The int overload of Random.Range returns 0 to 99. A chance of 25 passes on 25 of
            // those 100 values, 0 never passes, and 100 always does.
            return Random.Range(0, 100) < module.DataInstance.Asset.Data.ExplorationInfectionChance;
        }
    }
}
