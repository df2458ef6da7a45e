/*
 * Tests whether an actor carries a named flag. The flag name is the one value before the operator,
 * and the lookup goes through the injected game manager's flags controller. The resulting boolean
 * is then compared with the one value after the operator.
 */
using PC.Actors;
using PC.Citizens;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionActorHasFlag", menuName = "PC/Conditions/Actor/HasFlag")]
    public class PCConditionActorHasFlag : PCConditionActor
    {
        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        protected override ExtraContextType ExtraContextType => ExtraContextType.None;

        [Inject]
        private IGameManager IGameManager;
        protected override bool CheckActorCondition(PCActorInstance actor, IConditionalDescription conditionalDescription)
        {

            var flagTarget = conditionalDescription.ValuesBeforeOperator[0];
            string targetValue = conditionalDescription.ValuesAfterOperator[0];

            return CompareValues(IGameManager.FlagsController().HasActorFlag(actor, flagTarget), targetValue);
        }
    }
}
