/*
 * Base for tribe ideology checks. It takes no value before the operator and one ideology id after
 * it, which it adds to the log parameters as "Ideology". Both the standard check and the
 * conditional-effect delegate lead into one abstract CheckCondition that receives the tribe, the
 * id and the operator. All of its overrides are sealed, so subclasses supply only that comparison.
 */
using System;
using System.Collections.Generic;
using PC.Citizens;
using PC.Effects;

namespace PC.Conditions {

	public abstract class PCConditionTribeIdeology : PCConditionTribe {
		protected override int RequiredNumberOfValuesBeforeOperator { get { return 0; } }
		protected override int RequiredNumberOfValuesAfterOperator { get { return 1; } }

		public sealed override void UpdateLogParameters( PCConditionDescription conditionDescription, IConditionContext context, Dictionary<string, string> parameters ) {
			base.UpdateLogParameters( conditionDescription, context, parameters );
			parameters.Add("Ideology", conditionDescription.ValuesAfterOperator[0]);
		}

		protected sealed override bool CheckStandardCondition( PCConditionDescription conditionDescription, IConditionTribeContext tribeContext ) {
			PCCitizenTribe tribe = tribeContext.GetTribe( conditionDescription.TargetId );
			return CheckCondition( tribe, conditionDescription.ValuesAfterOperator[ 0 ], conditionDescription.Operator );
		}

		protected sealed override Func<PCCitizenTribe, bool> GetConditionalEffectCheck( PCEffectConditionalDescription effectConditionalDescription, IConditionTribeContext tribeContext ) {
			// The id and the operator are read from the description each time the delegate runs,
			// not stored when it is built.
			return tribe => CheckCondition( tribe, effectConditionalDescription.ValuesAfterOperator[ 0 ], effectConditionalDescription.Operator );
		}

		protected abstract bool CheckCondition( PCCitizenTribe tribe, string ideologyId, EOperator @operator );

	}
}
