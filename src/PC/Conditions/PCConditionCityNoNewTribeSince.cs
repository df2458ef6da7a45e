/*
 * Checks how long it has been since a tribe was last unlocked, converting the hours after the
 * operator into ticks before comparing.
 */
using PC.Citizens;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityNoNewTribeSince", menuName = "PC/Conditions/City/NoNewTribeSince")]
    public class PCConditionCityNoNewTribeSince : PCConditionCity
    {
        [Inject]
        private PCCitizenManager CitizenManager = null;

        [Inject]
        private ITimeManager TimeManager = null;

        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            if (!int.TryParse(conditionDescription.ValuesAfterOperator[0], out int hours))
            {
                Debug.LogError($"int value has incorrect format");
                return false;
            }

            // Hours become ticks at ten per hour. For 3 hours, the float division gives roughly 30
            // and RoundToInt makes it exactly 30.
            int hoursAsTicksToRealtimeAsDef = Mathf.RoundToInt(hours / 0.1f);

            // Elapsed ticks since the last unlock time stored in the citizen manager state.
            int tick = TimeManager.CurrentTick - CitizenManager.GetState().LastTribeUnlockedTime;

            return CompareValues(tick, hoursAsTicksToRealtimeAsDef, conditionDescription, context);
        }
    }
}
