/*
 * Tests whether an actor's asset id equals the value before the operator, then compares that
 * boolean with the value after the operator.
 */
using PC.Actors;
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionActorHasID", menuName = "PC/Conditions/Actor/HasID")]
    public class PCConditionActorHasID : PCConditionActor
    {
        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        protected override ExtraContextType ExtraContextType => ExtraContextType.None;
        protected override bool CheckActorCondition(PCActorInstance actor, IConditionalDescription conditionalDescription)
        {
            string targetID = conditionalDescription.ValuesBeforeOperator[0];
            string targetValue = conditionalDescription.ValuesAfterOperator[0];

            // String == is an exact, case-sensitive ordinal match, so an id that differs only in
            // letter case gives false.
            return CompareValues(actor.GetAssetId() == targetID, targetValue);

        }
    }
}
