/*
 * Compares the value after the operator with whether the game events' timeouts controller holds a
 * remembered location for the key given before the operator. Only the success of
 * TryGetRememberedLocation matters; the location itself is discarded.
 */
using Zenject;
using PC.GameEvents;

namespace PC.Conditions
{
    [UnityEngine.CreateAssetMenu(fileName = "ConditionCityHasRememberedLocation", menuName = "PC/Conditions/City/HasRememberedLocation")]
    public class PCConditionCityHasRememberedLocation : PCConditionCity
    {
        [Inject] private PCGameEventsManager GameEventsManager;
        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context) 
        {
            return CompareValues(GameEventsManager.GetState().TimeoutsController.TryGetRememberedLocation(conditionDescription.ValuesBeforeOperator[0], out _), conditionDescription.ValuesAfterOperator[0]);
        }
    }
}
