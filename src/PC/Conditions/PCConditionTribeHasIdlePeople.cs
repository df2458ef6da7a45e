/*
 * Compares the tribe's idle citizen count with the integer threshold handled by the
 * single-numeric-value base class.
 */
using PC.Citizens;
using UnityEngine;

namespace PC.Conditions {

	[CreateAssetMenu(fileName = "ConditionTribeHasIdlePeople", menuName = "PC/Conditions/Tribe/HasIdlePeople")]
	public class PCConditionTribeHasIdlePeople : PCConditionTribeSingleNumericValue {

		protected override float GetValueToCompare( PCCitizenTribe tribe ) => tribe.CitizenCountIdle;
	}
}
