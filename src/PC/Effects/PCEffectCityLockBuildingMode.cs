/*
 * Locks one mode of a building through an event. The values are a building id, a building-mode id
 * and a minimal distance, which pick the matching building instance closest to the warehouse. That
 * instance's function for the mode is then event-locked.
 */
using System.Linq;
using PC.Conditions;
using PC.GameEvents;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityLockBuildingMode", menuName = "PC/Effects/City/LockBuildingMode")]
    public class PCEffectCityLockBuildingMode : PCEffectCity
    {
        [Inject] private PCBuildingManager BuildingManager;
        
        protected override int RequiredNumberOfValues => 3;

        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            // The distance is parsed first, so a malformed value stops the effect before any
            // building is searched.
            if (!int.TryParse(effectDescription.Values[2], out int minimalDistance))
            {
                Debug.LogError("Minimal distance is incorrect format");
                return;
            }

            PCBuildingInstance instance =
                GetBuildingClosestToWarehouse(BuildingManager, effectDescription.Values[0], minimalDistance);
            if (!instance)
            {
                return;
            }

            // Only the first function whose mode id matches is locked; if none matches, the
            // instance is left unchanged.
            PCBuildingFunctionAbstract targetFunction = instance.Functions.FirstOrDefault(f =>
                f.Function.RelatedBuildingMode.Asset.Data.ID == effectDescription.Values[1]);
            
            if (targetFunction != null)
            {
                targetFunction.ChangeEventLockState(true);
            }
        }
    }
}
