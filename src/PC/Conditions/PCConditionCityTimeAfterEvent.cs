/*
 * Checks how long ago an event with a given ID happened, expressed in weeks. It takes the event
 * history's tick count, scales it by 0.1, and compares the rounded result with the integer after
 * the operator. It is false if the event never happened or the number fails to parse.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityTimeAfterEvent", menuName = "PC/Conditions/City/TimeAfterEvent", order = 0)]
    public class PCConditionCityTimeAfterEvent : PCConditionCity
    {
        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        
        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            // Equality operators are reported as an error but not rejected. Evaluation continues
            // with them.
            if (conditionDescription.Operator is PCCondition.EOperator.Equal or PCCondition.EOperator.Unequal)
            {
                Debug.LogError("do not use = or != oeprator with condition TimeAfterEvent. It is not allowed because it is easy to make a mistake: designer can assume that condition is check every single tick.");
            }

            if (EventsManager.GetState().WasEventWithId(conditionDescription.ValuesBeforeOperator[0], out int historyTicksCount) && 
                TryParseToInt(conditionDescription.ValuesAfterOperator[0], out int totalWeeksCount))
            {
                // Mathf.RoundToInt rounds halves to the even integer. For example, 37 ticks give
                // 3.7, which rounds to 4, while 25 ticks give 2.5, which rounds to 2.
                int checkedWeeksCount = Mathf.RoundToInt(historyTicksCount * 0.1f);
                
                return CompareValues(checkedWeeksCount, totalWeeksCount, conditionDescription, context);
            }
            
            return false;
        }
    }
}
