/*
 * Compares the stock of one resource with a requirement that grows with tribe population. The
 * resource id comes before the operator. The requirement is the float after the operator times the
 * tribe's saved-or-current population, truncated to int. The same formula is rebuilt in the
 * standard check, the conditional-effect delegate, the required value, the resource cost and
 * TryFullfillCondition. The current value is the raw resource amount. Autofill is allowed.
 * TryFullfillCondition tops up the stock by the missing quantity through the resource manager's
 * debug add.
 */
using System;
using System.Collections.Generic;
using PC.Citizens;
using PC.Effects;
using UnityEngine;
using Zenject;

namespace PC.Conditions {

	[CreateAssetMenu(fileName = "ConditionTribeHasResourceByPopulation", menuName = "PC/Conditions/Tribe/HasResourceByPopulation")]
	public class PCConditionTribeHasResourceByPopulation : PCConditionTribe {

		/// <summary>
		/// Set by Zenject; every check, value, icon and log method reads it, so it must be injected
		/// before they run.
		/// </summary>
		[Inject]
		private PCResourceManager ResourceManager;

		
		protected override int RequiredNumberOfValuesBeforeOperator { get { return 1; } }
		protected override int RequiredNumberOfValuesAfterOperator { get { return 1; } }
		public override ConditionAutofillModeType AutofillMode => ConditionAutofillModeType.Allowed;

		protected override bool TryFullfillCondition( PCConditionDescription conditionDescription, IConditionContext context, EOperator eoperator ) {
			if ( context is IConditionTribeContext tribeContext ) {
				PCCitizenTribe tribe = tribeContext.GetTribe( conditionDescription.TargetId );

				// The stock is topped up only when the tribe exists, the scalar parses and the
				// resource id resolves; otherwise nothing is added and false is returned.
				if ( tribe is not null && tribe != null && TryParseToFloat( conditionDescription.ValuesAfterOperator[ 0 ], out float scalar )
				     && ResourceManager.TryGetResource( conditionDescription.ValuesBeforeOperator[ 0 ], out PCResource resource ) ) {
					// Example: a scalar of 0.5 and a population of 13 give (int)6.5, so 6 units
					// are required.
					int numberForLevel = ( int )( scalar * QuestManager.SavedOrCurrentTribePopulationCount( context, tribe.GetId() ) );
					// The operator passed in, not the one in the description, decides how much is
					// missing.
					int missingQuantity = MissingQuantity( ResourceManager.GetResourceAmount( conditionDescription.ValuesBeforeOperator[ 0 ] ), numberForLevel, eoperator);
					ResourceManager.AddResourcesForDebugPurpose( resource.GetId(), missingQuantity);
					return true;
				}
			}

			return false;
		}


		protected override bool CheckStandardCondition( PCConditionDescription conditionDescription, IConditionTribeContext tribeContext ) {

			PCCitizenTribe tribe = tribeContext.GetTribe( conditionDescription.TargetId );
			
			// A missing tribe or a scalar that does not parse fails the check.
			if ( tribe != null && TryParseToFloat( conditionDescription.ValuesAfterOperator[ 0 ], out float scalar ) ) {
				int numberForLevel = ( int )( scalar * QuestManager.SavedOrCurrentTribePopulationCount( tribeContext, tribe.GetId() ) );
				return CompareValues( ResourceManager.GetResourceAmount( conditionDescription.ValuesBeforeOperator[ 0 ] ), numberForLevel, conditionDescription.Operator );
			}

			return false;
		}

		protected override Func<PCCitizenTribe, bool> GetConditionalEffectCheck( PCEffectConditionalDescription effectConditionalDescription, IConditionTribeContext tribeContext ) {
			// The scalar is parsed once; each tribe is then checked against its own population.
			if ( TryParseToFloat( effectConditionalDescription.ValuesAfterOperator[ 0 ], out float scalar ) ) {
				return tribe => {
					int numberForLevel = ( int )( scalar * QuestManager.SavedOrCurrentTribePopulationCount( tribeContext, tribe.GetId() ) );
					// The resource amount is the same for every tribe; only the required number
					// depends on the tribe's population.
					return CompareValues( ResourceManager.GetResourceAmount( effectConditionalDescription.ValuesBeforeOperator[ 0 ] ), numberForLevel, effectConditionalDescription.Operator );
				};
			}

			// A scalar that does not parse yields a delegate that rejects every tribe.
			return tribe => false;
		}

		public override int GetConditionCurrentValue( PCConditionDescription conditionDescription, IConditionContext context ) {
			// Depends only on the resource id, not on the context or the tribe.
			return ResourceManager.GetResourceAmount( conditionDescription.ValuesBeforeOperator[ 0 ] );
		}
		
		public override int GetConditionRequiredValue( PCConditionDescription conditionDescription, IConditionContext context ) {
			if ( !TryParseToFloat( conditionDescription.ValuesAfterOperator[ 0 ], out float scalar ) ) {
				return 0;
			}

			if ( context is not IConditionTribeContext tribeContext ) {
				return 0;
			}
			
			PCCitizenTribe tribe = tribeContext.GetTribe( conditionDescription.TargetId );

			if ( tribe == null ) {
				return 0;
			}
			
			// Uses the same formula as the check, so the shown target matches the number
			// CompareValues tests against.
			int numberForLevel = ( int )( scalar * QuestManager.SavedOrCurrentTribePopulationCount( context, tribe.GetId() ) );
			return numberForLevel;
		}
		
		public override UnityEngine.Sprite GetConditionIcon( PCConditionDescription conditionDescription ) {
			// The icon comes from the resource asset looked up by the id before the operator.
			return ResourceManager.GetResourceAssetById( conditionDescription.ValuesBeforeOperator[ 0 ] ).GetIcon;
		}
		
		public override void UpdateLogParameters( PCConditionDescription conditionDescription, IConditionContext context, Dictionary<string, string> parameters ) {
			// Unlike the sibling conditions, this does not call the base method; it adds only the
			// resource name.
			PCResource resource = ResourceManager.GetResource( conditionDescription.ValuesBeforeOperator[0] );

			if ( resource == null ) {
				// An unknown resource id logs an error and leaves the parameters unchanged.
				Debug.LogError( "PCConditionTribeHasResourceByPopulation.UpdateLogParameters: Could not find required resource: " + conditionDescription.ValuesBeforeOperator[ 0 ] );
				return;
			}
			
			parameters.Add("Resource", resource.GetName);
		}
		
		/// <summary>
		/// Always reports the resource id. The amount is the population-scaled requirement, or 0 if
		/// parsing, the context type or the tribe lookup fails.
		/// </summary>
		public override ValueTuple<string, int> GetResourceCost( PCConditionDescription conditionDescription, IConditionContext context ) {
			if ( !TryParseToFloat( conditionDescription.ValuesAfterOperator[ 0 ], out float scalar )
			     || context is not IConditionTribeContext tribeContext ) {
				return new( conditionDescription.ValuesBeforeOperator[ 0 ], 0 );
			}

			PCCitizenTribe tribe = tribeContext.GetTribe( conditionDescription.TargetId );

			if ( tribe == null ) {
				return new( conditionDescription.ValuesBeforeOperator[ 0 ], 0 );
			}
			
			int numberForLevel = ( int )( scalar * QuestManager.SavedOrCurrentTribePopulationCount( context, tribe.GetId() ) );
			return new( conditionDescription.ValuesBeforeOperator[ 0 ], numberForLevel );
		}

		/// <summary>
		/// Hook that subclasses override to replace the description's operator; here the operator
		/// is passed through unchanged.
		/// </summary>
		protected virtual EOperator GetProperOperator( PCConditionDescription conditionDescription ) {
			return conditionDescription.Operator;
		}

	}
}
