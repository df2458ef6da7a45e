/*
 * A population-scaled resource check whose operator hook returns GreaterOrEqual, whatever operator
 * the description holds.
 */
using UnityEngine;

namespace PC.Conditions {

	[CreateAssetMenu(fileName = "ConditionTribeCostResourceByPopulation", menuName = "PC/Conditions/Tribe/CostResourceByPopulation")]
	public class PCConditionTribeCostResourceByPopulation : PCConditionTribeHasResourceByPopulation {

		protected override EOperator GetProperOperator( PCConditionDescription conditionDescription ) {
			return EOperator.GreaterOrEqual;
		}
	}
}
