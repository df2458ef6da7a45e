/*
 * Checks an actor's age against a number: the one value after the operator is parsed as an int and
 * passed, with actor.Age and the description's operator, to CompareValues.
 */
using PC.Actors;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionActorHasAge", menuName = "PC/Conditions/Actor/HasAge")]
    public class PCConditionActorHasAge : PCConditionActor
    {
        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        protected override ExtraContextType ExtraContextType => ExtraContextType.None;
        
        [Inject]
        private IGameManager IGameManager;
        
        protected override bool CheckActorCondition(PCActorInstance actor, IConditionalDescription conditionalDescription)
        {
            // A value that does not parse makes the condition false before any comparison runs,
            // whatever the operator is.
            if (!TryParseToInt(conditionalDescription.ValuesAfterOperator[0], out int targetAge))
            {
                return false;
            }
            
            return CompareValues(actor.Age,  targetAge, conditionalDescription.Operator);
        }

    }
}
