/*
 * Decides whether a derelict building has been approached at one particular module, then compares
 * that yes/no answer with the single value after the operator. The first value before the operator
 * names the building and the second names the module's data entry. Failing to find either one, or
 * finding a building that is not derelict, returns false; the module and derelict cases also log
 * an error. On every successful check, the quest location is refreshed with an Approach marker,
 * pointing at an unapproached module's structure when there is one.
 */
using System.Linq;
using UnityEngine;
using PC.Buildings;
using PC.Quests;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityDerelictWasApproached",
        menuName = "PC/Conditions/City/DerelictWasApproached")]
    public class PCConditionCityDerelictWasApproached : PCConditionCity
    {
        [Inject] private PCBuildingManager BuildingManager;
        [Inject] private PCBuildingDerelictModulesDataManager ModulesDataManager;
        
        protected override int RequiredNumberOfValuesBeforeOperator => 2;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            if (!TryGetBuilding(conditionDescription.ValuesBeforeOperator[0], BuildingManager, out var building))
                return false;

            PCBuildingDerelictModuleDataInstance moduleDataInstance = null;
            if (!ModulesDataManager.GetState().DerelictModulesByID.TryGetValue(conditionDescription.ValuesBeforeOperator[1],
                out moduleDataInstance))
            {
                Debug.LogError("Module with id: " + conditionDescription.ValuesBeforeOperator[1] + " is not defined");
                return false;
            }
            
            if (!building.IsDerelict)
            {
                Debug.LogError("Building with id: " + building.Asset.Data.ID + " is not derelict");
                return false;
            }

            // Gathers, across every instance of the building, the modules whose data instance
            // matches the requested one, so a building with several instances is treated as one
            // pool of modules.
            var modules = building.BuildingInstances.SelectMany(b => b.DerelictModulesController.DerelictModules.Where(m => m.DataInstance == moduleDataInstance)).ToList();
            bool wasApproached;
            // If no instance carries the module at all, the module counts as approached rather
            // than failing the condition.
            if (modules.Count > 0)
            {
                wasApproached = modules.Any(m => m.WasApproached);
            }
            else
            {
                wasApproached = true;
            }

            PCStructureInstance questRelatedStructure = null;
            if (!wasApproached)
            {
                // This runs only when modules is non-empty and none of them is approached, so the
                // first module is picked; otherwise the structure stays null.
                questRelatedStructure = modules.FirstOrDefault(m => !m.WasApproached)?.RelatedStructureInstance;
            }
            
            bool result = PCCondition.CompareValues(wasApproached, conditionDescription.ValuesAfterOperator[0]);
            // The refresh runs whatever the result is, with a null structure when the module was
            // approached.
            RefreshQuestLocation(result, QuestManager, conditionDescription, context, questRelatedStructure, PCQuestsLocationController.MarkerType.Approach);
            return result;
        }
    }
}
