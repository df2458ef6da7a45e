/*
 * Checks whether a quest id is in the quest state's failed set and compares that with the expected
 * bool after the operator.
 */
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityQuestFailed", menuName = "PC/Conditions/City/QuestFailed")]
    public class PCConditionCityQuestFailed : PCConditionCity
    {
        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            // Non-bool text is logged and fails the check.
            if (!bool.TryParse(conditionDescription.ValuesAfterOperator[0], out bool expected))
            {
                Debug.LogError($"bool value has incorrect format");
                return false;
            }

            var questID = conditionDescription.ValuesBeforeOperator[0];

            var failed = QuestManager.GetState().QuestsFailed.Contains(questID);

            // A succeeded quest counts as not failed, so expecting false passes for it.
            return expected == failed;
        }
    }
}
