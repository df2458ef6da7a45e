/*
 * Quest-target condition that passes once the amount of one resource gained during the quest
 * reaches a required count. The value before the operator is a resource ID, resolved through the
 * injected PCResourceManager. The value after the operator is the integer count. CheckCondition
 * gets the current amount by calling GetConditionCurrentValue, so both always agree on what is
 * counted.
 */
using PC.Quests;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Conditions {
	[CreateAssetMenu(fileName = "ConditionQuestingResourceGained ", menuName = "PC/Conditions/QuestingTarget/QuestingResourceGained")]
	public class PCConditionQuestingResourceGained : PCConditionQuestingTarget {
        [Inject] private PCResourceManager ResourceManager;
        protected override int RequiredNumberOfValuesBeforeOperator { get { return 1; } }
        protected override int RequiredNumberOfValuesAfterOperator { get { return 1; } }


        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionQuestContext questContext, PCQuest quest) {
            if (!TryParseToInt(conditionDescription.ValuesAfterOperator[0], out int resourceCount)) {
                Debug.LogError("Resource count is in incorrect format!");
                return false;
            }
            // This always uses >= and ignores the description's operator. For example, a required
            // count of 5 passes when 7 were gained and fails when 4 were.
            return GetConditionCurrentValue(conditionDescription, questContext, quest) >= resourceCount;
        }
        protected override int GetConditionCurrentValue(PCConditionDescription conditionDescription, IConditionQuestContext questContext, PCQuest quest) {
            PCResource resource = ResourceManager.GetResource(conditionDescription.ValuesBeforeOperator[0]);
            // An unknown resource ID counts as 0 gained, so the condition then passes only when
            // the required count is 0 or less.
            if (resource == null) {
                return 0;
            }
            return QuestManager.GetState().QuestsProgresses.GetGainedResource(quest.Asset.Data.ID, resource);
        }
    }
}
