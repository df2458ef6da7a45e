/*
 * Quest-target condition that passes once the total produced during the quest, summed over one or
 * more resources, reaches a required count. The value before the operator holds the resource IDs,
 * separated by commas. The value after it is the integer target. CheckCondition relies on
 * GetConditionCurrentValue for the sum and always compares with >=. UpdateLogParameters exposes
 * the resource's name to log text only when a single resource is named.
 */
using System.Collections.Generic;
using PC.Quests;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Conditions {
	[CreateAssetMenu(fileName = "ConditionQuestingResourceProduced", menuName = "PC/Conditions/QuestingTarget/QuestingResourceProduced")]
	public class PCConditionQuestingResourceProduced : PCConditionQuestingTarget {
        [Inject] private PCResourceManager ResourceManager;
        protected override int RequiredNumberOfValuesBeforeOperator { get { return 1; } }
        protected override int RequiredNumberOfValuesAfterOperator { get { return 1; } }


        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionQuestContext questContext, PCQuest quest) {
            if (!TryParseToInt(conditionDescription.ValuesAfterOperator[0], out int resourceCount)) {
                Debug.LogError("Resource count is in incorrect format!");
                return false;
            }
            return GetConditionCurrentValue(conditionDescription, questContext, quest) >= resourceCount;
        }
        protected override int GetConditionCurrentValue(PCConditionDescription conditionDescription, IConditionQuestContext questContext, PCQuest quest) {
            int callCounts = 0;

            // Split on commas without trimming, so "wood,stone" becomes two IDs. With 3 wood and 4
            // stone produced, the sum is 7.
            string[] resourceIds = conditionDescription.ValuesBeforeOperator[0].Split(',');
            for (int iResource = 0; iResource < resourceIds.Length; iResource++) {
                PCResource resource = ResourceManager.GetResource(resourceIds[iResource]);
                // An unknown ID is logged and adds nothing, so the remaining IDs still count
                // towards the sum.
                if (resource == null) {
                    Debug.LogError($"PCConditionQuestingResourceProduced: there is no resource with id: [{resourceIds[iResource]}]");
                    continue;
                }
                callCounts += QuestManager.GetState().QuestsProgresses.GetProducedResource(quest.Asset.Data.ID, resource);
            }
            return callCounts;
        }
        public override void UpdateLogParameters(PCConditionDescription conditionDescription,
        IConditionContext context, Dictionary<string, string> parameters) {
            // With several IDs no single name fits, so no "Resource" parameter is added at all.
            if (conditionDescription.ValuesBeforeOperator[0].Contains(",")) {
                return;
            }
            PCResource resource = ResourceManager.GetResource(conditionDescription.ValuesBeforeOperator[0]);
            if (resource == null) {
                Debug.LogError("PCConditionCityHasResource.UpdateLogParameters: Could not find required resource: " + conditionDescription.ValuesBeforeOperator[0]);
                return;
            }
            // Dictionary.Add throws if the "Resource" key is already present in the given
            // parameters.
            parameters.Add("Resource", resource.GetName);
        }
    }
}
