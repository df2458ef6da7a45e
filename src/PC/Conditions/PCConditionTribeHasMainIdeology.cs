/*
 * Checks the tribe's main ideology against the given id. Equal requires a match and any other
 * operator a mismatch. A tribe with no main ideology always fails.
 */
using PC.Citizens;
using UnityEngine;

namespace PC.Conditions {

	[CreateAssetMenu(fileName = "ConditionTribeHasMainIdeology", menuName = "PC/Conditions/Tribe/HasMainIdeology")]
	public class PCConditionTribeHasMainIdeology : PCConditionTribeIdeology {

		protected override bool CheckCondition( PCCitizenTribe tribe, string mainIdeologyId, EOperator @operator ) {
            
			PCCitizenIdeologyInstance mainIdeologyInstance = tribe.GetMainIdeology();

			return mainIdeologyInstance != null && ( mainIdeologyInstance.GetId() == mainIdeologyId ) == ( @operator == EOperator.Equal );
		}
	}
}
