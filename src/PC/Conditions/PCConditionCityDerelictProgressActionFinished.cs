/*
 * Checks whether the progress action on a derelict building has finished. An instance counts as
 * done when its active function provides a progress action handler whose production cycle is done,
 * or when it provides no such handler at all. The building passes when it has no instances or any
 * instance counts as done. The bool, compared with the after-operator value, goes to
 * RefreshQuestLocation with the Work marker type.
 */
using PC.Quests;
using System.Linq;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityDerelictProgressActionFinished", menuName = "PC/Conditions/City/DerelictProgressActionFinished")]
    public class PCConditionCityDerelictProgressActionFinished : PCConditionCity
    {
        [Inject]
        private PCBuildingManager BuildingManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 1;

        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            if (!TryGetBuilding(conditionDescription.ValuesBeforeOperator[0], BuildingManager, out PCBuilding building))
            {
                return false;
            }

            // A building that is not derelict is logged as an error and fails the condition.
            if (!building.IsDerelict)
            {
                Debug.LogError($"Building with id: {building.Asset.Data.ID} is not derelict");
                return false;
            }

            bool areProgressActionsDone = building.BuildingInstances.Count == 0 || building.BuildingInstances.Any(b =>
            {
                if (b.ActiveFunction is IPCBuildingFunctionModuleProgressActionHandlerProvider progressActionHandlerProvider)
                {
                    // The handler's production submodule supplies the cycle whose Done flag
                    // decides the instance.
                    return progressActionHandlerProvider.ProgressActionHandler.GetProductionSubmodule().ProductionCycle.Done;
                }
                else
                {
                    // Instances without a progress action handler count as done, so a single such
                    // instance makes the whole check true.
                    return true;
                }
            });

            PCStructureInstance markedStructure = null;

            if (!areProgressActionsDone)
            {
                // The marker goes to the first instance with a handler whose cycle is unfinished;
                // it stays null when no such instance exists.
                markedStructure = building.BuildingInstances.FirstOrDefault(
                    b => b.ActiveFunction is IPCBuildingFunctionModuleProgressActionHandlerProvider progressActionHandlerProvider &&
                         progressActionHandlerProvider.ProgressActionHandler.GetProductionSubmodule().ProductionCycle.Done == false
                )?.GetStructureInstance();
            }

            bool conditionStatus = CompareValues(areProgressActionsDone, conditionDescription.ValuesAfterOperator[0]);

            RefreshQuestLocation(conditionStatus, QuestManager, conditionDescription, context, markedStructure, PCQuestsLocationController.MarkerType.Work);

            return conditionStatus;
        }
    }
}
