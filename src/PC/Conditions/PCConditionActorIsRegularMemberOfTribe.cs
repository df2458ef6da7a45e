/*
 * Tests whether the target tribe's id is among the actor's AvailableTribeAffiliations while the
 * actor's Leader is not tied to that same tribe. That boolean is then compared with the one value
 * after the operator.
 */
using System;
using System.Linq;
using PC.Actors;
using PC.Citizens;
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionActorIsRegularMemberOfTribe", menuName = "PC/Conditions/Actor/IsRegularMemberOfTribe")]
    public class PCConditionActorIsRegularMemberOfTribe : PCConditionActor
    {
        protected override int RequiredNumberOfValuesBeforeOperator => 2;
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        protected override ExtraContextType ExtraContextType => ExtraContextType.Tribe;

        protected override bool CheckActorAndTribeCondition(PCActorInstance actor, PCCitizenTribe targetTribe, IConditionalDescription conditionalDescription)
        {
            // Example: affiliations that hold tribe T with Leader.Tribe also T give false; with a
            // null Leader, only the affiliation check decides.
            return CompareValues(
                !(actor.Leader != null
                && actor.Leader.Tribe != null 
                && actor.Leader.Tribe.GetId() == targetTribe.GetId())
            && actor.AvailableTribeAffiliations.Contains(targetTribe.GetId())
                , conditionalDescription.ValuesAfterOperator[0]);
        }

    }
}
