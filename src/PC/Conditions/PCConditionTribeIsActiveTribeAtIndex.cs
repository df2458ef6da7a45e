/*
 * Passes when the tribe sits at a 1-based position in the citizen manager's list of active tribes.
 * The position is the value before the operator. The base class compares the result with the
 * boolean after it.
 */
using System.Linq;
using PC.Citizens;
using UnityEngine;

namespace PC.Conditions {

	[CreateAssetMenu(fileName = "ConditionTribeIsActiveTribeAtIndex", menuName = "PC/Conditions/Tribe/IsActiveTribeAtIndex")]
	public class PCConditionTribeIsActiveTribeAtIndex : PCConditionTribeStringBoolValues {

		protected override bool GetValueToCompare( PCCitizenTribe tribe, string indexString ) {
			var activeTribes = CitizenManager.GetActiveTribes();

			if ( !TryParseToInt( indexString, out int index ) ) {
				return false;
			}
			
			if ( index < 1 ) {
				Debug.LogError( "PCConditionTribeIsActiveTribeAtIndex:  index need to be greater than 0" );
				return false;
			}
			
			// Example: index 2 needs at least two active tribes and checks element [1].
			return activeTribes.Count() >= index && activeTribes[ index - 1 ] == tribe;
		}
	}
}
