/*
 * Moves a point of interest to the front of the queue. The single value is looked up in the PoI
 * state's id map, and the instance found is added at the queue's beginning.
 */
using PC.Buildings;
using PC.Conditions;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityEnqueuePoI", menuName = "PC/Effects/City/EnqueuePoI")]
    public class PCEffectCityEnqueuePoI : PCEffectCity
    {
        [Inject] private PCPointOfInterestManager PointOfInterestManager;

        protected override int RequiredNumberOfValues => 1;

        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            // An unknown id is logged as an error and leaves the queue unchanged.
            if (!PointOfInterestManager.GetState().PointsOfInterestByID.
                TryGetValue(effectDescription.Values[0], out PCPointOfInterestDataInstance pointInstance))
            {
                Debug.LogError($"PoI: [{effectDescription.Values[0]}] not found");
                return;
            }
            
            PointOfInterestManager.GetState().AddPointToQueueBeginning(pointInstance);
        }
    }
}
