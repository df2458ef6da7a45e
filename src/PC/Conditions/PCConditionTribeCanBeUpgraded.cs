/*
 * Passes when the tribe's experience reports that it can level up. The standard check finds the
 * tribe by the description's target id. The conditional-effect path returns the same private check
 * as a delegate, to be applied later to whatever tribe it is given. No values are read before or
 * after the operator.
 */
using System;
using PC.Citizens;
using PC.Effects;
using UnityEngine;

namespace PC.Conditions {

	[CreateAssetMenu(fileName = "ConditionTribeCanBeUpgraded", menuName = "PC/Conditions/Tribe/CanBeUpgraded")]
	public class PCConditionTribeCanBeUpgraded : PCConditionTribe {

		protected override int RequiredNumberOfValuesBeforeOperator { get { return 0; } }
		protected override int RequiredNumberOfValuesAfterOperator { get { return 0; } }

		protected override bool CheckStandardCondition( PCConditionDescription conditionDescription, IConditionTribeContext tribeContext ) {
			PCCitizenTribe tribe = tribeContext.GetTribe( conditionDescription.TargetId );
			return CheckCondition( tribe );
		}

		protected override Func<PCCitizenTribe, bool> GetConditionalEffectCheck( PCEffectConditionalDescription effectConditionalDescription, IConditionTribeContext tribeContext ) {
			return CheckCondition;
		}

		private bool CheckCondition( PCCitizenTribe tribe ) => tribe.TribeExperience.CanLevelUp;

	}
}
