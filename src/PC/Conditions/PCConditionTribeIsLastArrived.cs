/*
 * Tribe condition that holds when the target tribe has arrived and no other active tribe has a
 * later arrival tick. It takes no values on either side of the operator. The standard check and
 * the conditional-effect check both run the same private test.
 */
using System;
using PC.Citizens;
using PC.Effects;
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionTribeIsLastArrived", menuName = "PC/Conditions/Tribe/IsLastArrived")]
    public class PCConditionTribeIsLastArrived : PCConditionTribe
    {
        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 0;
        
        protected override bool CheckStandardCondition(PCConditionDescription conditionDescription, IConditionTribeContext tribeContext)
        {
            var tribe = tribeContext.GetTribe(conditionDescription.TargetId);
            return CheckCondition(tribe);
        }
        protected override Func<PCCitizenTribe, bool> GetConditionalEffectCheck(PCEffectConditionalDescription effectConditionalDescription, IConditionTribeContext tribeContext)
        {
            // Returns the method group, so the effect description is not consulted; only the tribe
            // passed at evaluation time matters.
            return CheckCondition;
        }

        private bool CheckCondition(PCCitizenTribe tribe)
        {
            // A tribe that has not arrived is never last, whatever the ticks.
            if (!tribe.TribeCitizensManager.DidArrive)
            {
                return false;
            }
            
            bool isLastArrived = true;
            foreach (var otherTribe in CitizenManager.GetActiveTribes())
            {
                if (tribe == otherTribe)
                {
                    continue;
                }
                
                // Only a strictly later tick disqualifies: with ticks 100 and 250 only the tribe
                // at 250 passes, and two tribes both at 250 both pass.
                if (otherTribe.TribeCitizensManager.ArriveTick > tribe.TribeCitizensManager.ArriveTick)
                {
                    isLastArrived = false;
                    break;
                }
            }

            return isLastArrived;
        }
    }
}
