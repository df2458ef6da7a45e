/*
 * Checks whether any of the tribe's ideologies has the given id. Equal requires a match; any other
 * operator requires that none match.
 */
using System.Linq;
using PC.Citizens;
using UnityEngine;

namespace PC.Conditions {

	[CreateAssetMenu(fileName = "ConditionTribeHasIdeology", menuName = "PC/Conditions/Tribe/HasIdeology")]
	public class PCConditionTribeHasIdeology : PCConditionTribeIdeology {

		protected override bool CheckCondition( PCCitizenTribe tribe, string ideologyId, EOperator @operator ) =>
			tribe.GetIdeologies().Any( ideology => ideology.GetIdeology().GetId() == ideologyId ) == ( @operator == EOperator.Equal );
	}
}
