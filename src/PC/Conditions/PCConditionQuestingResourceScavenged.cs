/*
 * Quest-target condition that passes once the amount of one resource scavenged during the quest,
 * as recorded by QuestManager for this quest's ID, reaches the integer after the operator. The
 * value before the operator is the resource ID. Unlike the gained and produced conditions,
 * CheckCondition reads the progress directly instead of calling GetConditionCurrentValue. The
 * comparison is always >=.
 */
using PC.Quests;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Conditions {
	[CreateAssetMenu(fileName = "ConditionQuestingResourceScavenged ", menuName = "PC/Conditions/QuestingTarget/QuestingResourceScavenged")]
	public class PCConditionQuestingResourceScavenged : PCConditionQuestingTarget {
        [Inject] private PCResourceManager ResourceManager;
        protected override int RequiredNumberOfValuesBeforeOperator { get { return 1; } }
        protected override int RequiredNumberOfValuesAfterOperator { get { return 1; } }


        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionQuestContext questContext, PCQuest quest) {
            PCResource resource = ResourceManager.GetResource(conditionDescription.ValuesBeforeOperator[0]);
            // An unknown resource fails the condition without logging. The count is not parsed in
            // that case.
            if (resource == null) {
                return false;
            }
            if (!TryParseToInt(conditionDescription.ValuesAfterOperator[0], out int resourceCount)) {
                Debug.LogError("Resource count is in incorrect format!");
                return false;
            }
            return QuestManager.GetState().QuestsProgresses.GetScavengedResource(quest.Asset.Data.ID, resource) >= resourceCount;
        }
        protected override int GetConditionCurrentValue(PCConditionDescription conditionDescription, IConditionQuestContext questContext, PCQuest quest) {
            PCResource resource = ResourceManager.GetResource(conditionDescription.ValuesBeforeOperator[0]);
            if (resource == null) {
                return 0;
            }
            // Both failure paths report 0, so a malformed count shows no progress even when some
            // of the resource was scavenged.
            if (!TryParseToInt(conditionDescription.ValuesAfterOperator[0], out int resourceCount)) {
                Debug.LogError("Resource count is in incorrect format!");
                return 0;
            }
            return QuestManager.GetState().QuestsProgresses.GetScavengedResource(quest.Asset.Data.ID, resource);
        }
    }
}
