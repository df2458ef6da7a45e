/*
 * Sums how much of one resource is left in the deposits of all instances of a derelict building,
 * then compares the total with a required count. The first before-operator value names the
 * building, the second names the resource, and the after-operator value is the integer count. The
 * comparison result is also passed to RefreshQuestLocation, together with a structure still
 * holding the resource and the Scavenge marker type.
 */
using Zenject;
using UnityEngine;
using PC.Buildings;
using PC.Quests;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityDerelictHasResource", menuName = "PC/Conditions/City/DerelictHasResource")]
    public class PCConditionCityDerelictHasResource : PCConditionCity
    {
        [Inject]
        private PCResourceManager ResourceManager;
        [Inject]
        private PCBuildingManager BuildingManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 2;

        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            if (!TryGetBuilding(conditionDescription.ValuesBeforeOperator[0], BuildingManager, out PCBuilding building))
            {
                return false;
            }

            // The count is parsed before the resource lookup, so a bad number fails without
            // logging anything.
            if (!TryParseToInt(conditionDescription.ValuesAfterOperator[0], out int requiredResourceCount))
            {
                return false;
            }

            if (!ResourceManager.TryGetResource(conditionDescription.ValuesBeforeOperator[1], out PCResource resourceToCheck))
            {
                Debug.LogError($"Resource with id: [{conditionDescription.ValuesBeforeOperator[1]}] do not exist");
                return false;
            }

            // A building that is not derelict is logged as an error and fails the condition.
            if(!building.IsDerelict)
            {
                Debug.LogError($"Building with id: {building.Asset.Data.ID} is not derelict");
                return false;
            }

            int givenResourceCount = 0;
            PCStructureInstance markedStructure = null;

            // Instances without a deposit, without the resource or with zero of it are skipped.
            // When several qualify, the last one seen becomes the marked structure. For example,
            // amounts 3, 0 and 5 give a total of 8, marked at the third instance.
            foreach(PCBuildingInstance derelict in building.BuildingInstances)
            {
                PCStructureInstance structureInstance = derelict.GetStructureInstance();
                if (structureInstance.GetResourceDepositInstance() != null &&
                    derelict.GetStructureInstance().GetResourceDepositInstance().ResourceDepositsCollection.ValueByResource.TryGetValue(resourceToCheck, out int amount) == true
                    && amount > 0)
                {
                    markedStructure = structureInstance;
                    givenResourceCount += amount;
                }
            }

            bool isResourceQuantityFilled = CompareValues(givenResourceCount, requiredResourceCount, conditionDescription, context);
            RefreshQuestLocation(isResourceQuantityFilled, QuestManager, conditionDescription, context, markedStructure, PCQuestsLocationController.MarkerType.Scavenge);
            return isResourceQuantityFilled;
        }
    }
}
