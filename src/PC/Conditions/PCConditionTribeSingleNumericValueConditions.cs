/*
 * Conditions that each reduce a tribe to one number (citizen count, deaths this month, unrest,
 * cycles since arrival) for comparison by the shared single-numeric base. The citizen-count
 * condition sets autofill to allowed and fulfils itself by resizing the tribe until the comparison
 * holds.
 */
using PC.Citizens;
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionTribeHasCitizens", menuName = "PC/Conditions/Tribe/HasCitizens")]
    public class PCConditionTribeHasCitizens : PCConditionTribeSingleNumericValue
    {
        public override PCCondition.ConditionAutofillModeType AutofillMode => PCCondition.ConditionAutofillModeType.Allowed;
        protected override bool TryFullfillCondition(PCConditionDescription conditionDescription, IConditionContext context, PCCondition.EOperator eoperator)
        {
            // An unparsable threshold, or a context without tribe access, ends autofill with false
            // before anything changes.
            if (!TryParseToInt(conditionDescription.ValuesAfterOperator[0], out int valueToCompare) ||
                context is not IConditionTribeContext tribeContext)
            {
                return false;
            }

            var targetTribe = tribeContext.GetTribe(conditionDescription.TargetId);
            int missingQuantity = MissingQuantity(targetTribe.Citizens.Count, valueToCompare, eoperator);
            // Moves the count by the amount MissingQuantity reports, then rechecks against the
            // resulting count; the result is true only if nothing is missing any more, so a resize
            // that falls short reports false.
            targetTribe.TribeCitizensManager.SetCitizenCountTo(targetTribe.Citizens.Count + missingQuantity, out _, false, false);
            return MissingQuantity(targetTribe.Citizens.Count, valueToCompare, eoperator) == 0;
        }

        protected override float GetValueToCompare(PCCitizenTribe tribe)
        {
            // A missing tribe counts as zero citizens.
            return tribe ? tribe.Citizens.Count : 0;
        }
    }

    [CreateAssetMenuAttribute(fileName = "ConditionTribeHasDeaths", menuName = "PC/Conditions/Tribe/HasDeaths")]
    public class PCConditionTribeHasDeaths : PCConditionTribeSingleNumericValue
    {
        protected override float GetValueToCompare(PCCitizenTribe tribe)
        {
            // Reads the tribe's death count for the current month.
            return tribe.TribeCitizensManager.TotalCitizenDeathsInCurrentMonthCount;
        }
    }

    [CreateAssetMenu(fileName = "ConditionTribeHasUnrest", menuName = "PC/Conditions/Tribe/HasUnrest")]
    public class PCConditionTribeHasUnrest : PCConditionTribeSingleNumericValue
    {
        protected override float GetValueToCompare(PCCitizenTribe tribe)
        {
            return tribe.TribeUnrest.UnrestValue;
        }
    }

    [CreateAssetMenu(fileName = "ConditionTribeIsPresentFor", menuName = "PC/Conditions/Tribe/IsPresentFor")]
    public class PCConditionTribeIsPresentFor : PCConditionTribeSingleNumericValue
    {
        [Zenject.Inject] private PCTimeManager TimeManager;
        [Zenject.Inject] private PCDefaults Defaults;
        protected override float GetValueToCompare(PCCitizenTribe tribe)
        {
            if (!tribe)
            {
                return 0;
            }
            
            // Ticks since arrival are divided by ticks per cycle as floats, so 150 ticks at 100
            // per cycle gives 1.5 cycles. A missing tribe returns 0.
            int ticksSinceArrival = TimeManager.CurrentTick - tribe.TribeCitizensManager.ArriveTick;
            return (float)ticksSinceArrival / Defaults.BaseTicksPerCycle;
        }
    }
}
