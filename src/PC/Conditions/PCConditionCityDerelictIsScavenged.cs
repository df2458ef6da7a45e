/*
 * Checks whether a derelict building counts as scavenged: it does when it has no instances left,
 * or when any instance reports every module in the Scavenged state. The bool is compared with the
 * after-operator value. That result is passed to RefreshQuestLocation with the Scavenge marker
 * type.
 */
using System.Linq;
using PC.Buildings;
using PC.Quests;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityDerelictIsScavenged", menuName = "PC/Conditions/City/DerelictIsScavenged")]
    public class PCConditionCityDerelictIsScavenged : PCConditionCity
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

            // A building that is not derelict is logged as an error and fails before any instance
            // is inspected.
            if (!building.IsDerelict)
            {
                Debug.LogError($"Building with id: {building.Asset.Data.ID} is not derelict");
                return false;
            }

            // Zero instances count as scavenged. For example, two instances where only one is
            // fully scavenged still make the check true.
            bool isScavenged = building.BuildingInstances.Count == 0 || building.BuildingInstances.Any(
                b => b.DerelictModulesController.IsStateReachedByAllModules(PCBuildingDerelictModule.State.Scavenged)
            );

            PCStructureInstance markedStructure = null;

            if (!isScavenged)
            {
                // The marked structure is the first instance whose modules have not all reached
                // Scavenged.
                markedStructure = building.BuildingInstances.FirstOrDefault(b => !b.DerelictModulesController.IsStateReachedByAllModules(PCBuildingDerelictModule.State.Scavenged))?.GetStructureInstance();
            }

            bool conditionStatus = CompareValues(isScavenged, conditionDescription.ValuesAfterOperator[0]);

            RefreshQuestLocation(conditionStatus, QuestManager, conditionDescription, context, markedStructure, PCQuestsLocationController.MarkerType.Scavenge);

            return conditionStatus;
        }
    }
}
