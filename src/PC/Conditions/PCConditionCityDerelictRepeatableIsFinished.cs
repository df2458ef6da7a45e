/*
 * Checks whether a repeatable event on one derelict module is finished. The before-operator values
 * are the building ID, the module ID and a flag deciding whether the quest marker is refreshed;
 * the after-operator value is the expected result. Modules whose data instance matches are
 * gathered from all instances of the building. The repeatable counts as finished when none match
 * or when any of them has no undone repeatable event.
 */
using Zenject;
using UnityEngine;
using System.Linq;
using PC.Buildings;
using PC.Quests;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityDerelictRepeatableIsFinished", menuName = "PC/Conditions/City/DerelictRepeatableIsFinished")]
    public class PCConditionCityDerelictRepeatableIsFinished : PCConditionCity
    {
        [Inject]
        private PCBuildingManager BuildingManager;
        [Inject]
        private PCBuildingDerelictModulesDataManager ModulesDataManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 3;

        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            if (!TryGetBuilding(conditionDescription.ValuesBeforeOperator[0], BuildingManager, out PCBuilding building))
            {
                return false;
            }

            // An unknown module ID is logged as an error and fails the condition before the
            // derelict check runs.
            if(!ModulesDataManager.GetState().DerelictModulesByID.TryGetValue(conditionDescription.ValuesBeforeOperator[1], out PCBuildingDerelictModuleDataInstance moduleDataInstance))
            {
                Debug.LogError($"Module with id: {conditionDescription.ValuesBeforeOperator[1]} is not defined");
                return false;
            }

            if (!building.IsDerelict)
            {
                Debug.LogError($"Building with id: {building.Asset.Data.ID} is not derelict");
                return false;
            }

            // Modules are matched by their shared data instance, so the same module data on
            // several instances is gathered from each.
            var derelictModulesToCheckList = building.BuildingInstances.SelectMany(b => b.DerelictModulesController.DerelictModules.Where(m => m.DataInstance == moduleDataInstance)).ToList();

            // For example, matched modules with undone flags [true, false] count as finished,
            // because the second has nothing left.
            bool isRepeatableFinished = derelictModulesToCheckList.Count == 0 || derelictModulesToCheckList.Any(m => !m.HasUndoneRepeatableEvent);

            PCStructureInstance markedStructure = null;

            if (!isRepeatableFinished)
            {
                // The marked structure is the related structure of the first module that still has
                // an undone repeatable event.
                markedStructure = derelictModulesToCheckList.FirstOrDefault(m => m.HasUndoneRepeatableEvent)?.RelatedStructureInstance;
            }

            bool conditionStatus = CompareValues(isRepeatableFinished, conditionDescription.ValuesAfterOperator[0]);

            // The third before-operator value is compared with true, and the Talk marker is
            // refreshed only when it matches. The condition status is returned either way.
            if (CompareValues(true, conditionDescription.ValuesBeforeOperator[2]))
            {
                RefreshQuestLocation(conditionStatus, QuestManager, conditionDescription, context, markedStructure, PCQuestsLocationController.MarkerType.Talk);
            }

            return conditionStatus;
        }
    }
}
