/*
 * Checks whether a leader has a trait with a given ID, matching the boolean against the expected
 * value after the operator.
 */
using PC.Citizens;
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionLeaderHasTrait", menuName = "PC/Conditions/Leader/HasTrait", order = 0)]
    public class PCConditionLeaderHasTrait : PCConditionLeader
    {
        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        
        protected override bool CheckLeaderCondition(
            PCCitizenLeader leader, 
            IConditionalDescription conditionalDescription)
        {
            string traitId = conditionalDescription.ValuesBeforeOperator[0];
            string valueToCompare = conditionalDescription.ValuesAfterOperator[0];
            // Exists scans the leader's trait list for any trait with a matching ID.
            bool trailExists = leader.GetTraits().Exists(trait => trait.ID == traitId);
            return CompareValues(trailExists, valueToCompare);
        }
    }
}
