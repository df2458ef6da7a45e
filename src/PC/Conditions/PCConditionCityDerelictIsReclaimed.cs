/*
 * Checks whether a derelict building has been reclaimed by another building; the first
 * before-operator value is the derelict and the second is the building to inspect. It counts as
 * reclaimed when any instance of the inspected building has no resource deposit, or has a deposit
 * whose default building is the derelict. The result, compared with the after-operator value, goes
 * to RefreshQuestLocation with the Build marker type.
 */
using System.Linq;
using PC.Quests;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityDerelictIsReclaimed", menuName = "PC/Conditions/City/DerelictIsReclaimed")]
    public class PCConditionCityDerelictIsReclaimed : PCConditionCity
    {
        [Inject]
        private PCBuildingManager BuildingManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 2;

        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            if(!TryGetBuilding(conditionDescription.ValuesBeforeOperator[0], BuildingManager, out PCBuilding derelict))
            {
                return false;
            }

            if(!TryGetBuilding(conditionDescription.ValuesBeforeOperator[1], BuildingManager, out PCBuilding buildingToCheck))
            {
                return false;
            }

            // Both buildings must resolve before the derelict flag is checked; a non-derelict
            // first building is logged as an error.
            if (!derelict.IsDerelict)
            {
                Debug.LogError($"Building with id: {derelict.Asset.Data.ID} is not derelict");
                return false;
            }

            // With no instances of the inspected building, Any gives false, so the derelict counts
            // as not reclaimed.
            bool isReclaimed = 
                buildingToCheck.BuildingInstances.Any(b => 
                    b.GetStructureInstance().GetResourceDepositInstance() == null ||
                    b.GetStructureInstance().GetResourceDepositInstance().ResourceDeposit.DefaultBuilding == derelict);

            PCStructureInstance markedStructure = null;

            // A structure is chosen only when the derelict is not reclaimed: the derelict's first
            // instance, or null if it has none.
            if (!isReclaimed)
            {
                markedStructure = derelict.BuildingInstances.FirstOrDefault()?.GetStructureInstance();
            }

            bool conditionStatus = CompareValues(isReclaimed, conditionDescription.ValuesAfterOperator[0]);

            RefreshQuestLocation(conditionStatus, QuestManager, conditionDescription, context, markedStructure, PCQuestsLocationController.MarkerType.Build);

            return conditionStatus;
        }
    }
}
