/*
 * Takes a module id before the operator and a float per-population ratio after it. It counts the
 * workers filling the primary workforces of building instances whose active function's building
 * mode id contains that module id. That worker count is compared with the ratio multiplied by the
 * city population. A private walk over all building instances totals both workers and slots. The
 * check fails outright when no matching slots exist, while the current value reports the worker
 * total alone.
 */
using Zenject;
using PC.Citizens;
using System;

namespace PC.Conditions
{
    [UnityEngine.CreateAssetMenu(fileName = "ConditionCityHasSlotsOccupied", menuName = "PC/Conditions/City/HasSlotsOccupied")]
    public class PCConditionCityHasSlotsOccupied : PCConditionCity
    {
        [Inject] private PCBuildingManager BuildingManager;
        [Inject] public PCCitizenManager CitizenManager;
        
        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context) 
        {
            CalculateWorkersAndSlots(conditionDescription.ValuesBeforeOperator[0], out int numberOfWorkers, out int numberOfSlots);
            
            // Zero slots means no matching staffed building, so the condition is false even when
            // the required value is 0.
            if(numberOfSlots == 0) return false;
            
            var requiredValue = GetConditionRequiredValue(conditionDescription, context);
            
            return CompareValues(numberOfWorkers, requiredValue, conditionDescription, context, PCCondition.EOperator.Undefined);
        }

        private void CalculateWorkersAndSlots(string moduleID, out int numberOfWorkers, out int numberOfSlots)
        {
            numberOfWorkers = 0;
            numberOfSlots = 0;
            
            foreach(var building in BuildingManager.GetAllBuildings().Values)
            {
                foreach(var buildingInstance in building.BuildingInstances)
                {
                    // Instances with no active function or no primary workforce contribute nothing
                    // to either total.
                    if(buildingInstance.ActiveFunction == null) continue;
                    // Contains is a substring match, so a module id of "Farm" also matches a mode
                    // id such as "FarmLarge".
                    if(buildingInstance.ActiveFunction.Function.RelatedBuildingMode.Asset.Data.ID.Contains(moduleID) == false) continue;
                                    
                    PCCitizenWorkforce primaryWorkforce = buildingInstance.GetPrimaryWorkforce();
                    if(primaryWorkforce == null) continue;
                                    
                    numberOfWorkers += primaryWorkforce.GetTotalWorkforceCount();
                    numberOfSlots += primaryWorkforce.GetWorkforceSlots();
                }
            }
        }

        public override int GetConditionCurrentValue(PCConditionDescription conditionDescription, IConditionContext context)
        {
            CalculateWorkersAndSlots(conditionDescription.ValuesBeforeOperator[0], out int numberOfWorkers, out int _);
            
            return numberOfWorkers;
        }

        public override int GetConditionRequiredValue(PCConditionDescription conditionDescription, IConditionContext context)
        {
            if(!PCCondition.TryParseToFloat(conditionDescription.ValuesAfterOperator[0], out float requiredResourcePerPopulation))
            {
                return 0;
            }
            
            // The product is rounded by Convert.ToInt32. For example, 0.25 with 10 citizens gives
            // 2.5, which rounds to even, so 2.
            return Convert.ToInt32(requiredResourcePerPopulation * QuestManager.SavedOrCurrentCityPopulationCount(context));
        }
    }
}
