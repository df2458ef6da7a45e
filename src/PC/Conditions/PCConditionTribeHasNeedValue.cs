/*
 * Passes when a large enough share of a tribe's counted citizens have an unlocked need whose value
 * meets a threshold under the description's operator. The need id comes before the operator. After
 * it come an integer need threshold and a float share, and the share is always compared with
 * GreaterOrEqual. The standard and conditional-effect paths share one private check. The current
 * and required values shown for progress are percentages, computed separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.Effects;
using UnityEngine;

namespace PC.Conditions {

	[CreateAssetMenu(fileName = "ConditionTribeHasNeedValue", menuName = "PC/Conditions/Tribe/HasNeedValue")]
	public class PCConditionTribeHasNeedValue : PCConditionTribe {

		protected override int RequiredNumberOfValuesBeforeOperator { get { return 1; } }
		protected override int RequiredNumberOfValuesAfterOperator { get { return 2; } }

		public override void UpdateLogParameters( PCConditionDescription conditionDescription, IConditionContext context, Dictionary<string, string> parameters ) {
			base.UpdateLogParameters( conditionDescription, context, parameters );
			parameters.Add("Need", conditionDescription.ValuesBeforeOperator[0]);
		}

		protected override bool CheckStandardCondition( PCConditionDescription conditionDescription, IConditionTribeContext tribeContext ) {
			
			// Both values after the operator must parse; if either one fails, the check fails.
			if ( !TryParseToInt( conditionDescription.ValuesAfterOperator[ 0 ], out int needValue )
			     || !TryParseToFloat( conditionDescription.ValuesAfterOperator[ 1 ], out float tribePercentage ) ) {
				return false;
			}

			PCCitizenTribe tribe = tribeContext.GetTribe( conditionDescription.TargetId );

			return CheckCondition( tribe, conditionDescription.ValuesBeforeOperator[ 0 ], needValue, tribePercentage, conditionDescription.Operator );
		}

		protected override Func<PCCitizenTribe, bool> GetConditionalEffectCheck( PCEffectConditionalDescription effectConditionalDescription, IConditionTribeContext tribeContext ) {
			
			// Both values are parsed once, when the delegate is built; if parsing fails, every
			// tribe is rejected.
			if ( !TryParseToInt( effectConditionalDescription.ValuesAfterOperator[ 0 ], out int needValue )
			     || !TryParseToFloat( effectConditionalDescription.ValuesAfterOperator[ 1 ], out float tribePercentage ) ) {
				return tribe => false;
			}
			
			return tribe => CheckCondition( tribe, effectConditionalDescription.ValuesBeforeOperator[0], needValue, tribePercentage, effectConditionalDescription.Operator );
		}

		private bool CheckCondition( PCCitizenTribe tribe, string needId, int needValue, float tribePercentage, EOperator eoperator ) {
			// Citizen that we include in counter are not in Scavenger's Camp, and is in City/Village
			
			int citizenWithSatisfiedCondition = tribe.Citizens.Count( citizen => CountCitizen( citizen ) && citizen.HasUnlockedNeed( needId ) && CompareValues( citizen.GetNeedValue( needId ), needValue, eoperator ) );
			int citizenCount = tribe.Citizens.Count( citizen => CountCitizen( citizen ) );
			// With no counted citizens the condition fails before any division happens.
			if ( citizenCount == 0 ) {
				return false;
			}

			// Example: 4 matching citizens out of 10 counted give 0.4. That passes a share of 0.4
			// but not a share of 0.5.
			return CompareValues( ( float )citizenWithSatisfiedCondition / ( float )citizenCount,
			                      tribePercentage, EOperator.GreaterOrEqual );
		}

		/// <summary>
		/// A citizen with no residence still counts, as long as it belongs to a cluster.
		/// </summary>
		private bool CountCitizen( PCCitizen citizen ) {
			return citizen.ClusterCitizenManager != null 
			       && citizen.ClusterCitizenManager.Cluster != null 
			       && ( citizen.Residence == null || citizen.Residence.RootFunction is not PCBuildingFunctionScavengerCamp );
		}

		public override int GetConditionCurrentValue( PCConditionDescription conditionDescription, IConditionContext context ) {
			if ( context is IConditionTribeContext tribeContext
			&& TryParseToInt( conditionDescription.ValuesAfterOperator[ 0 ], out int needValue ) ) {
				string needId = conditionDescription.ValuesBeforeOperator[0];
				PCCitizenTribe tribe = tribeContext.GetTribe( conditionDescription.TargetId );
				// This count skips the CountCitizen filter and divides by
				// GetTotalCitizensCount(true), so the shown percentage can differ from the share
				// the pass test uses.
				int citizenWithSatisfiedCondition = tribe.Citizens.Count( citizen => citizen.HasUnlockedNeed( needId ) && CompareValues( citizen.GetNeedValue( needId ), needValue, conditionDescription.Operator ) );
				// Example: 3 matching citizens out of a total of 12 give 0.25 * 100 = 25.
				return ( int )( ( float )citizenWithSatisfiedCondition / ( float )tribe.TribeCitizensManager.GetTotalCitizensCount( true ) * 100 );
			}

			return 0;
		}

		public override int GetConditionRequiredValue( PCConditionDescription conditionDescription, IConditionContext context ) {
			if ( !TryParseToFloat( conditionDescription.ValuesAfterOperator[ 1 ], out float value ) ) {
				value = 0;
			}

			// Puts the share on the same percentage scale as the current value: 0.25 becomes 25,
			// and a share that does not parse gives 0.
			return ( int )( value * 100f );
		}

	}
}
