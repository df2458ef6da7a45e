/*
 * Tests whether the tribe id of the actor's Leader equals the id of the tribe handed to the
 * actor-and-tribe check, then compares that boolean with the one value after the operator.
 */
using PC.Actors;
using PC.Citizens;
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionActorIsLeaderOfTribe", menuName = "PC/Conditions/Actor/IsLeaderOfTribe")]
    public class PCConditionActorIsLeaderOfTribe : PCConditionActor
    {
        protected override int RequiredNumberOfValuesBeforeOperator => 2;
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        protected override ExtraContextType ExtraContextType => ExtraContextType.Tribe;

        protected override bool CheckActorAndTribeCondition(PCActorInstance actor, PCCitizenTribe targetTribe, IConditionalDescription conditionalDescription)
        {
            // The null checks short-circuit, so an actor with no Leader, or a Leader with no
            // Tribe, counts as not matching instead of throwing.
            return CompareValues(
                actor.Leader != null
                && actor .Leader.Tribe != null 
                && actor.Leader.Tribe.GetId() == targetTribe.GetId(),
                conditionalDescription.ValuesAfterOperator[0]);
        }

    }
}
