/*
 * Base for tribe conditions that compare the target tribe with a second tribe. The second tribe's
 * id is read as an additional Tribe id from the description. It requires two values before the
 * operator and declares Tribe as its extra context type. Both the standard check and the
 * conditional-effect check look up the second tribe and pass it on to the abstract CheckCondition,
 * the only part subclasses supply. If the additional id is missing, both checks return false.
 */
using PC.Citizens;
using PC.Effects;
using System;
using System.Collections.Generic;
using PC.Conditions;

public abstract class PCConditionTribeSecondTribe : PCConditionTribe
{
    protected override int RequiredNumberOfValuesBeforeOperator => 2;
    protected override ExtraContextType ExtraContextType => ExtraContextType.Tribe;

    public override void UpdateLogParameters(PCConditionDescription conditionDescription, IConditionContext context,
        Dictionary<string, string> parameters)
    {
        // Log parameters are added only when the context is a tribe context and the description
        // carries a second tribe id.
        if (TryCastToTribeContext(context, out var tribeContext) &&
             TryGetAdditionalId(conditionDescription, PCCondition.ETarget.Tribe, out var secondTribeId))
        {
            PCCitizenTribe tribe = tribeContext.GetTribe(conditionDescription.TargetId);
            PCCitizenTribe secondTribe = tribeContext.GetTribe(secondTribeId);

            // Each name is added only when its tribe resolves, so a log can hold one, both or
            // neither of Tribe1 and Tribe2.
            if (tribe)
            {
                parameters.Add("Tribe1", tribe.GetName());
            }

            if (secondTribe)
            {
                parameters.Add("Tribe2", secondTribe.GetName());
            }
        }
    }

    protected sealed override bool CheckStandardCondition(PCConditionDescription conditionDescription,
        IConditionTribeContext tribeContext)
    {
        if (!TryGetAdditionalId(conditionDescription, PCCondition.ETarget.Tribe, out var secondTribeId))
        {
            return false;
        }

        // If either id is unknown to the context, the tribe passed to CheckCondition may be null,
        // so implementations must cope with that.
        PCCitizenTribe targetTribe = tribeContext.GetTribe(conditionDescription.TargetId);
        PCCitizenTribe secondTribe = tribeContext.GetTribe(secondTribeId);

        return CheckCondition(targetTribe, secondTribe, conditionDescription);
    }

    protected sealed override Func<PCCitizenTribe, bool> GetConditionalEffectCheck(
        PCEffectConditionalDescription effectConditionalDescription, IConditionTribeContext tribeContext)
    {
        if (!TryGetAdditionalId(effectConditionalDescription, PCCondition.ETarget.Tribe, out var secondTribeId))
        {
            // Without a second id, the returned check rejects every tribe it is given.
            return tribe => false;
        }

        // The second tribe is looked up once here, and the returned function reuses it for every
        // tribe it tests.
        PCCitizenTribe secondTribe = tribeContext.GetTribe(secondTribeId);

        return tribe =>
            CheckCondition(tribe, secondTribe, effectConditionalDescription);
    }

    protected abstract bool CheckCondition(PCCitizenTribe targetTribe, PCCitizenTribe secondTribe,
        IConditionalDescription conditionalDescription);
}
