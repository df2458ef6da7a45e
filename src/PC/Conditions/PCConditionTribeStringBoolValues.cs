/*
 * Base for tribe checks in which a subclass turns the value before the operator into a boolean for
 * the tribe. That boolean is compared with the text after the operator through CompareValues. The
 * description's operator is never passed along. Both paths are sealed and read their values from
 * the description on every call.
 */
using System;
using PC.Citizens;
using PC.Effects;

namespace PC.Conditions {
	
	public abstract class PCConditionTribeStringBoolValues : PCConditionTribe {

		protected override int RequiredNumberOfValuesBeforeOperator { get { return 1; } }
		protected override int RequiredNumberOfValuesAfterOperator { get { return 1; } }

		protected sealed override bool CheckStandardCondition( PCConditionDescription conditionDescription, IConditionTribeContext tribeContext ) {
			PCCitizenTribe tribe = tribeContext.GetTribe( conditionDescription.TargetId );
			return CheckCondition( tribe, conditionDescription.ValuesBeforeOperator[ 0 ], conditionDescription.ValuesAfterOperator[ 0 ] );
		}

		protected sealed override Func<PCCitizenTribe, bool> GetConditionalEffectCheck( PCEffectConditionalDescription effectConditionalDescription, IConditionTribeContext tribeContext ) {
			return tribe => CheckCondition( tribe, effectConditionalDescription.ValuesBeforeOperator[ 0 ], effectConditionalDescription.ValuesAfterOperator[ 0 ] );
		}

		/// <summary>
		/// How the text after the operator is read as a boolean is left to the CompareValues
		/// overload that takes a bool and a string.
		/// </summary>
		private bool CheckCondition(PCCitizenTribe tribe, string stringValue, string logicValue) => CompareValues( GetValueToCompare( tribe, stringValue ), logicValue );

		protected abstract bool GetValueToCompare(PCCitizenTribe tribe, string stringValue);
		
	}
}
