/*
 * Base for tribe checks that compare a number computed by the subclass with an integer written
 * after the operator. The subclass receives the full array of values before the operator. The
 * integer is parsed with int.TryParse itself rather than the shared parse helper. If parsing
 * fails, the standard check fails and the delegate rejects every tribe. Otherwise both paths
 * compare using the description's operator.
 */
using System;
using PC.Citizens;
using PC.Effects;

namespace PC.Conditions {
	
	public abstract class PCConditionTribeStringIntValues : PCConditionTribe {

		protected override int RequiredNumberOfValuesBeforeOperator { get { return 1; } }
		protected override int RequiredNumberOfValuesAfterOperator { get { return 1; } }

		protected sealed override bool CheckStandardCondition( PCConditionDescription conditionDescription, IConditionTribeContext tribeContext ) {
			if ( int.TryParse( conditionDescription.ValuesAfterOperator[ 0 ], out int intValue ) ) {
				PCCitizenTribe tribe = tribeContext.GetTribe( conditionDescription.TargetId );
				// The whole before-operator array is passed on, so a subclass can read more than
				// one entry.
				return CheckCondition( tribe, conditionDescription.ValuesBeforeOperator, intValue, conditionDescription.Operator );
			}

			return false;
		}

		protected sealed override Func<PCCitizenTribe, bool> GetConditionalEffectCheck( PCEffectConditionalDescription effectConditionalDescription, IConditionTribeContext tribeContext ) {
			if ( int.TryParse( effectConditionalDescription.ValuesAfterOperator[ 0 ], out int intValue ) ) {
				return tribe => CheckCondition( tribe, effectConditionalDescription.ValuesBeforeOperator, intValue, effectConditionalDescription.Operator );
			}

			return tribe => false;
		}

		private bool CheckCondition( PCCitizenTribe tribe, string[] stringValues, int intValue, EOperator @operator ) {
			return CompareValues( GetValueToCompare( tribe, stringValues ), intValue, @operator );
		}

		protected abstract float GetValueToCompare( PCCitizenTribe tribe, string[] stringValues );
	}
}
