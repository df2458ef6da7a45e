/*
 * Compares a tribe's average value for one need with an integer threshold. The need id comes
 * before the operator and the threshold after it. One averaging helper feeds the standard check,
 * the conditional-effect delegate and the current value shown for progress. The required value is
 * the parsed threshold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.Effects;
using UnityEngine;

namespace PC.Conditions {

	[CreateAssetMenu(fileName = "ConditionTribeHasAverageNeedValue", menuName = "PC/Conditions/Tribe/HasAverageNeedValue")]
	public class PCConditionTribeHasAverageNeedValue : PCConditionTribe {

		protected override int RequiredNumberOfValuesBeforeOperator { get { return 1; } }
		protected override int RequiredNumberOfValuesAfterOperator { get { return 1; } }

		public override void UpdateLogParameters( PCConditionDescription conditionDescription, IConditionContext context, Dictionary<string, string> parameters ) {
			base.UpdateLogParameters( conditionDescription, context, parameters );
			// Dictionary.Add throws on a duplicate key, so the base call must not have already
			// added "Need".
			parameters.Add("Need", conditionDescription.ValuesBeforeOperator[ 0 ]);
		}

		protected override bool CheckStandardCondition( PCConditionDescription conditionDescription, IConditionTribeContext tribeContext ) {
			
			// A threshold that does not parse fails the check instead of being treated as zero.
			if ( !TryParseToInt( conditionDescription.ValuesAfterOperator[ 0 ], out int value ) ) {
				return false;
			}

			PCCitizenTribe tribe = tribeContext.GetTribe( conditionDescription.TargetId );

			return CheckCondition( tribe, conditionDescription.ValuesBeforeOperator[ 0 ], value, conditionDescription.Operator );
		}

		protected override Func<PCCitizenTribe, bool> GetConditionalEffectCheck( PCEffectConditionalDescription effectConditionalDescription, IConditionTribeContext tribeContext ) {
			// The threshold is parsed once, when the delegate is built; if parsing fails, the
			// delegate rejects every tribe.
			if ( !TryParseToInt( effectConditionalDescription.ValuesAfterOperator[ 0 ], out int needValue ) ) {
				return tribe => false;
			}
			
			return tribe => CheckCondition( tribe, effectConditionalDescription.ValuesBeforeOperator[0], needValue, effectConditionalDescription.Operator );
		}

		private bool CheckCondition( PCCitizenTribe tribe, string needId, int needValue, EOperator @operator ) => CompareValues( GetActualNeedValue( tribe, needId ), needValue, @operator );

		public override int GetConditionCurrentValue( PCConditionDescription conditionDescription, IConditionContext context ) {
			// Contexts that carry no tribe information report 0.
			if ( context is not IConditionTribeContext tribeContext ) {
				return 0;
			}

			string needId = conditionDescription.ValuesBeforeOperator[ 0 ];
			PCCitizenTribe tribe = tribeContext.GetTribe( conditionDescription.TargetId );
			
			return GetActualNeedValue( tribe, needId );
		}

		private int GetActualNeedValue( PCCitizenTribe tribe, string needId ) {
			// The sum runs over the tribe's citizens and is divided by
			// GetTotalCitizensCount(true), then truncated. For example, values 40 and 45 over 2
			// citizens give 42.5, which becomes 42.
			return ( int )( ( float )tribe.Citizens.Sum( citizen => citizen.GetNeedValue( needId ) ) / ( float )tribe.TribeCitizensManager.GetTotalCitizensCount(true) );
		}

		public override int GetConditionRequiredValue( PCConditionDescription conditionDescription, IConditionContext context ) {
			// Falls back to 0 when the threshold cannot be parsed.
			return TryParseToInt( conditionDescription.ValuesAfterOperator[ 0 ], out int value ) ? value : 0;
		}

	}
}
