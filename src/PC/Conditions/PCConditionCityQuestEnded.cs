/*
 * Checks whether a quest has ended either way by looking it up in both the succeeded and failed
 * sets of the quest state.
 */
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityQuestEnded", menuName = "PC/Conditions/City/QuestEnded")]
    public class PCConditionCityQuestEnded : PCConditionCity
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

            var successed = QuestManager.GetState().QuestsSucceed.Contains(questID);
            var failed = QuestManager.GetState().QuestsFailed.Contains(questID);

            // True when the stored bool matches the ended state. Expecting false with the quest in
            // neither set gives true.
            return expected == (successed || failed);
        }
    }
}
