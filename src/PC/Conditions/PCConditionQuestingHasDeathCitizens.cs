/*
 * Quest-target condition that compares the number of citizen deaths recorded in QuestManager's
 * quest progress for this quest's ID with an integer read from the only value after the operator.
 * The comparison uses the description's own operator. No value before the operator is required. A
 * count that will not parse logs an error and makes the condition fail.
 */
using PC.Quests;
using UnityEngine;
using IXRANEX;

namespace PC.Conditions {
    [CreateAssetMenu(fileName = "ConditionQuestingHasDeathCitizens", menuName = "PC/Conditions/QuestingTarget/QuestingHasDeathCitizens")]
    public class PCConditionQuestingHasDeathCitizens : PCConditionQuestingTarget {
        protected override int RequiredNumberOfValuesBeforeOperator { get { return 0; } }
        protected override int RequiredNumberOfValuesAfterOperator { get { return 1; } }


        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionQuestContext questContext, PCQuest quest) {
            if (!TryParseToInt(conditionDescription.ValuesAfterOperator[0], out int deathsCount)) {
                Debug.LogError("PCConditionQuestingHasDeathCitizens: Deaths count is in incorrect format!");
                return false;
            }
            return CompareValues(QuestManager.GetState().QuestsProgresses.GetDeaths(quest.Asset.Data.ID), deathsCount, conditionDescription.Operator);
        }
        protected override int GetConditionCurrentValue(PCConditionDescription conditionDescription, IConditionQuestContext questContext, PCQuest quest) {
            // The reported current value stays 0 no matter how many deaths are recorded.
            return 0;
        }
    }
}
