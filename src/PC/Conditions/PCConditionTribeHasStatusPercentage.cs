/*
 * Compares the percentage of a tribe's citizens that have a status with a float written after the
 * operator, using the description's operator. The status id comes before the operator. The tribe's
 * citizen manager supplies the percentage. The standard check finds the tribe by target id. The
 * conditional-effect path parses the float once and applies the same comparison to each tribe it
 * is given.
 */
using System;
using PC.Citizens;
using PC.Effects;
using UnityEngine;

namespace PC.Conditions {

	[CreateAssetMenu(fileName = "ConditionTribeHasStatusPercentage", menuName = "PC/Conditions/Tribe/HasStatusPercentage")]
	public class PCConditionTribeHasStatusPercentage : PCConditionTribe {

		protected override int RequiredNumberOfValuesBeforeOperator { get { return 1; } }
		protected override int RequiredNumberOfValuesAfterOperator { get { return 1; } }

		protected override bool CheckStandardCondition( PCConditionDescription conditionDescription, IConditionTribeContext tribeContext ) {
			if ( TryParseToFloat( conditionDescription.ValuesAfterOperator[ 0 ], out float percentage ) ) {
				PCCitizenTribe tribe = tribeContext.GetTribe( conditionDescription.TargetId );
				return CompareValues( tribe.TribeCitizensManager.GetCitizensWithStatusPercentage( conditionDescription.ValuesBeforeOperator[ 0 ] ), percentage, conditionDescription.Operator );
			}

			// A percentage that does not parse fails the check.
			return false;
		}

		protected override Func<PCCitizenTribe, bool> GetConditionalEffectCheck( PCEffectConditionalDescription effectConditionalDescription, IConditionTribeContext tribeContext ) {
			if ( TryParseToFloat( effectConditionalDescription.ValuesAfterOperator[ 0 ], out float percentage ) ) {
				return tribe =>
					CompareValues(tribe.TribeCitizensManager.GetCitizensWithStatusPercentage( effectConditionalDescription.ValuesBeforeOperator[ 0 ] ), percentage, effectConditionalDescription.Operator );
			}

			// Parsing failed when the delegate was built, so every tribe is rejected.
			return tribe => false;
		}

	}
}
