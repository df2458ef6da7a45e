/*
 * Passes when CanAssimilateTribe, called on the citizen manager's state with the target tribe and
 * then the second tribe, gives the same result as the boolean written after the operator.
 */
using PC.Citizens;
using UnityEngine;

namespace PC.Conditions {

	[CreateAssetMenu(fileName = "ConditionTribeCanBeAssimilatedBy", menuName = "PC/Conditions/Tribe/CanBeAssimilatedBy")]
	public class PCConditionTribeCanBeAssimilatedBy : PCConditionTribeSecondTribe {

		protected override int RequiredNumberOfValuesAfterOperator { get { return 1; } }

		protected override bool CheckCondition( PCCitizenTribe targetTribe, PCCitizenTribe secondTribe, IConditionalDescription conditionalDescription ) {
			// Text that bool.TryParse cannot read, such as "yes" or "1", fails the condition
			// instead of being compared.
			if ( !bool.TryParse( conditionalDescription.ValuesAfterOperator[ 0 ], out bool expectedResult ) ) {
                return false;
            }

            return CitizenManager.GetState().CanAssimilateTribe( targetTribe, secondTribe ) == expectedResult;
		}
	}
}
