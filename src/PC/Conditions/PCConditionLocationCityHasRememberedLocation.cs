/*
 * Sets the event's location target to a location remembered under the id given as the only value
 * before the operator, and fails with an error when nothing is stored under it.
 */
using PC.GameEvents;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionLocationCityHasRememberedLocation", menuName = "PC/Conditions/Location/CityHasRememberedLocation")]
    public class PCConditionLocationCityHasRememberedLocation : PCConditionLocation
    {
        // Injected
        [Inject] private PCGameEventsManager GameEventsManager;
        
        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 0;
        
        protected override bool CheckLocationCondition(PCConditionDescription conditionDescription, PCGameEventInstance eventInstance)
        {
            if (!GameEventsManager.GetState().TimeoutsController.TryGetRememberedLocation(conditionDescription.ValuesBeforeOperator[0], out object remememberedLocation))
            {
                Debug.LogError($"There is no remembered location with ID: {conditionDescription.ValuesBeforeOperator[0]}");
                return false;
            }

            // The remembered object is passed on as is, whatever its type.
            eventInstance.SetLocationTarget(remememberedLocation);
            return true;
        }
    }
}
