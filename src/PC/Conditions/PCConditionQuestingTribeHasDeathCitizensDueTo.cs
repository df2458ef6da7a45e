/*
 * Quest-target condition that compares the deaths caused by one citizen status among the
 * requesting leader's tribe during this quest with an integer after the operator. The value before
 * the operator is a status ID, looked up in the needs data manager's state. The count is parsed
 * first, then the status is resolved. Either failure logs an error and returns false.
 */
using PC.Citizens;
using PC.Citizens.Needs;
using PC.Quests;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Conditions {
    [CreateAssetMenu(fileName = "ConditionQuestingTribeHasDeathCitizensDueTo", menuName = "PC/Conditions/QuestingTarget/QuestingTribeHasDeathCitizensDueTo")]
    public class PCConditionQuestingTribeHasDeathCitizensDueTo : PCConditionQuestingTarget {
        [Inject] PCCitizenNeedsDataManager NeedsDataManager;
        protected override int RequiredNumberOfValuesBeforeOperator { get { return 1; } }
        protected override int RequiredNumberOfValuesAfterOperator { get { return 1; } }


        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionQuestContext questContext, PCQuest quest) {
            if (!TryParseToInt(conditionDescription.ValuesAfterOperator[0], out int deathsCount)) {
                Debug.LogError("PCConditionQuestingHasDeathCitizens: Deaths count is in incorrect format!");
                return false;
            }
            // The ID must match a key in StatusesDataByID exactly. The resolved status instance,
            // not the raw ID string, is what gets passed to GetDeaths.
            if (!NeedsDataManager.GetState().StatusesDataByID.TryGetValue(conditionDescription.ValuesBeforeOperator[0], out PCCitizenStatusInstance statusData)) {
                Debug.LogError($"PCConditionQuestingHasDeathCitizens : No status with id [{conditionDescription.ValuesBeforeOperator[0]}]");
                return false;
            }
            // The tribe always comes from the quest's requesting leader, so only deaths in that
            // one tribe are counted.
            PCCitizenTribe tribe = quest.RequestingLeader.Tribe;
            return CompareValues(QuestManager.GetState().QuestsProgresses.GetDeaths(quest.Asset.Data.ID, statusData, tribe.GetId()), deathsCount, conditionDescription.Operator);
        }
        protected override int GetConditionCurrentValue(PCConditionDescription conditionDescription, IConditionQuestContext questContext, PCQuest quest) {
            return 0;
        }
    }
}
