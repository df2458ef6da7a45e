/*
 * Tests an actor's sex: the value before the operator is parsed by TryParseToSex and matched
 * against actor.Sex, and that boolean is compared with the value after the operator.
 */
using PC.Actors;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionActorHasSex", menuName = "PC/Conditions/Actor/HasSex")]
    public class PCConditionActorHasSex : PCConditionActor
    {
        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        protected override ExtraContextType ExtraContextType => ExtraContextType.None;
        
        [Inject]
        private IGameManager IGameManager;
        
        protected override bool CheckActorCondition(PCActorInstance actor, IConditionalDescription conditionalDescription)
        {
            // An unparsable sex value makes the condition false before the expected value after
            // the operator is even read.
            if (!TryParseToSex(conditionalDescription.ValuesBeforeOperator[0], out var sex))
            {
                return false;
            }
            var targetValue = conditionalDescription.ValuesAfterOperator[0];

            return CompareValues(actor.Sex == sex, targetValue);
        }

    }
}
