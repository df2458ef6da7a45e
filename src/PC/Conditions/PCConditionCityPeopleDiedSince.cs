/*
 * Counts citizen deaths within a time window ending now and compares the count with a required
 * number. The before-operator value gives the window length in seconds, and the after-operator
 * value gives the required count. IsDeathCauseCorrect filters each death by its cause.
 */
using UnityEngine;
using PC.Citizens;
using Zenject;
using System.Linq;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityPeopleDiedSince", menuName = "PC/Conditions/City/PeopleDiedSince")]
    public class PCConditionCityPeopleDiedSince : PCConditionCity
    {
        [Inject]
        private PCCitizenManager CitizenManager;
        [Inject]
        private PCTimeManager TimeManager;
        [Inject]
        private PCDefaults Defaults;

        protected override int RequiredNumberOfValuesBeforeOperator => 1;

        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            // If either value fails to parse as an integer, the condition is false.
            if (TryParseToInt(conditionDescription.ValuesBeforeOperator[0], out int secondsInPast) == false || TryParseToInt(conditionDescription.ValuesAfterOperator[0], out int requiredCount) == false)
            {
                return false;
            }

            // Seconds become ticks by dividing by the base tick frequency, and the window starts
            // that many ticks before the current tick. For example, current tick 1000 with a
            // 200-tick window counts deaths at tick 800 or later.
            float ticksInPast = secondsInPast / Defaults.BaseTickFrequency;
            float earliestPossibleTick = TimeManager.CurrentTick - ticksInPast;

            // A window reaching back before tick zero fails the condition rather than counting
            // every death.
            if (earliestPossibleTick < 0)
            {
                return false;
            }

            int deathCount = CitizenManager.GetState().CitizenDeathsOverTime.Count(death =>
                IsDeathCauseCorrect(death.DeathCauseId) &&
                death.DeathTimeInTicks >= earliestPossibleTick);

            return CompareValues(deathCount, requiredCount, conditionDescription, context);
        }

        /// <summary>
        /// Accepts every cause here; a subclass can override it to narrow which deaths are counted.
        /// </summary>
        protected virtual bool IsDeathCauseCorrect(string deathCauseId)
        {
            return true;
        }
    }
}
