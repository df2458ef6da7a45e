/*
 * Checks whether a leader carries a named flag through the game manager's flags controller. The
 * flag name comes before the operator, and the boolean is matched against the expected value after
 * it.
 */
using PC.Citizens;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionLeaderHasFlag", menuName = "PC/Conditions/Leader/HasFlag", order = 0)]
    public class PCConditionLeaderHasFlag : PCConditionLeader
    {
        [Inject] private IGameManager IGameManager;
        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        
        protected override bool CheckLeaderCondition(
            PCCitizenLeader leader, 
            IConditionalDescription conditionalDescription)
        {
            string flagToCheck = conditionalDescription.ValuesBeforeOperator[0];
            string valueToCompare = conditionalDescription.ValuesAfterOperator[0];
            
            // The flags controller is fetched on every check rather than cached.
            return CompareValues(IGameManager.FlagsController().HasLeaderFlag(leader, flagToCheck), valueToCompare);
        }
    }
}
