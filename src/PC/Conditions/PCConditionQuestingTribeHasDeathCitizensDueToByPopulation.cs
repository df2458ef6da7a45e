/*
 * Variant of the status-caused death condition whose threshold is a fraction of the tribe's
 * population rather than a fixed count. The value before the operator is a status ID. The value
 * after it is a float ratio. That ratio is multiplied by the population that QuestManager reports
 * for this context and tribe. The deaths recorded for this quest, status and tribe are then
 * compared with the result using the description's operator.
 */
using PC.Citizens;
using PC.Citizens.Needs;
using PC.Quests;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Conditions {
    [CreateAssetMenu(fileName = "ConditionQuestingTribeHasDeathCitizensDueToByPopulation", menuName = "PC/Conditions/QuestingTarget/QuestingTribeHasDeathCitizensDueToByPopulation")]
    public class PCConditionQuestingTribeHasDeathCitizensDueToByPopulation : PCConditionQuestingTarget {
        [Inject] PCCitizenNeedsDataManager NeedsDataManager;
        protected override int RequiredNumberOfValuesBeforeOperator { get { return 1; } }
        protected override int RequiredNumberOfValuesAfterOperator { get { return 1; } }


        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionQuestContext questContext, PCQuest quest) {
            if (!TryParseToFloat(conditionDescription.ValuesAfterOperator[0], out float deathsRatio)) {
                Debug.LogError("PCConditionQuestingHasDeathCitizens: Deaths count is in incorrect format!");
                return false;
            }
            if (!NeedsDataManager.GetState().StatusesDataByID.TryGetValue(conditionDescription.ValuesBeforeOperator[0], out PCCitizenStatusInstance statusData)) {
                Debug.LogError($"PCConditionQuestingHasDeathCitizens : No status with id [{conditionDescription.ValuesBeforeOperator[0]}]");
                return false;
            }
            PCCitizenTribe tribe = quest.RequestingLeader.Tribe;
            // The cast truncates toward zero. For example, a ratio of 0.25 on 10 citizens gives
            // 2.5, which becomes 2. A ratio of 0.05 on 10 citizens gives 0, so an operator like >=
            // passes even with no deaths.
            int deathsCount = (int)(deathsRatio * QuestManager.SavedOrCurrentTribePopulationCount(questContext, tribe.GetId()));
            return CompareValues(QuestManager.GetState().QuestsProgresses.GetDeaths(quest.Asset.Data.ID, statusData, tribe.GetId()), deathsCount, conditionDescription.Operator);
        }
        protected override int GetConditionCurrentValue(PCConditionDescription conditionDescription, IConditionQuestContext questContext, PCQuest quest) {
            return 0;
        }
    }
}
