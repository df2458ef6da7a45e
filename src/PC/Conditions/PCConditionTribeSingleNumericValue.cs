/*
 * Base for tribe checks that compare one number per tribe with an integer written after the
 * operator. The integer is parsed first. The subclass's value for the tribe is then compared with
 * it using the description's operator. Both check paths are sealed and share one private
 * comparison, so subclasses only supply the float to compare.
 */
using System;
using PC.Citizens;
using PC.Effects;
using UnityEngine;

namespace PC.Conditions {
	public abstract class PCConditionTribeSingleNumericValue : PCConditionTribe {

		protected override int RequiredNumberOfValuesBeforeOperator { get { return 0; } }
		protected override int RequiredNumberOfValuesAfterOperator { get { return 1; } }

		protected sealed override bool CheckStandardCondition( PCConditionDescription conditionDescription, IConditionTribeContext tribeContext ) {
			if ( TryParseToInt( conditionDescription.ValuesAfterOperator[ 0 ], out int value ) ) {
				PCCitizenTribe tribe = tribeContext.GetTribe( conditionDescription.TargetId );

				if ( tribe == null ) {
					// A missing tribe is only logged; the check still goes on and passes null to
					// GetValueToCompare.
					Debug.LogError( "There is no context tribe with id: " + conditionDescription.TargetId );
				}
				return CheckCondition( tribe, value, conditionDescription.Operator );
			}
			
			return false;
		}

		protected sealed override Func<PCCitizenTribe, bool> GetConditionalEffectCheck( PCEffectConditionalDescription effectConditionalDescription, IConditionTribeContext tribeContext ) {
			if ( TryParseToInt( effectConditionalDescription.ValuesAfterOperator[ 0 ], out int value ) ) {
				return tribe => CheckCondition( tribe, value, effectConditionalDescription.Operator );
			}

			// Parsing failed, so every tribe is rejected.
			return tribe => false;
		}

		private bool CheckCondition( PCCitizenTribe tribe, int intValue, EOperator @operator ) {
			return CompareValues( GetValueToCompare( tribe ), intValue, @operator );
		}
		
		protected abstract float GetValueToCompare( PCCitizenTribe tribe );

	}
}
