/*
 * Tests whether a tech tree perk, looked up by ID in the tech tree state, is unlocked. The result
 * is compared with the expected value given after the operator.
 */
using PC.TechTree;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityTechTreeNodeUnlocked", menuName = "PC/Conditions/City/TechTreeNodeUnlocked", order = 0)]
    public class PCConditionCityTechTreeNodeUnlocked : PCConditionCity
    {
        [Inject] private PCTechTreeManager TechTreeManager;
        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        
        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            string perkId = conditionDescription.ValuesBeforeOperator[0];

            // An unknown perk ID is logged and gives false regardless of the expected value.
            if (!TechTreeManager.GetState().PerksById.TryGetValue(perkId, out var perk))
            {
                Debug.LogError("Could not find perk with Id: " + perkId);
                return false;
            }

            // Unlocked is the negation of IsLocked. The boolean is matched against the expected
            // text through the two-argument CompareValues overload.
            return CompareValues(!perk.IsLocked(), conditionDescription.ValuesAfterOperator[0]);
        }
    }
}
