/*
 * Event-unlocks one mode of a building. The values are a building id, a building-mode id and a
 * minimal distance, which pick the matching instance closest to the warehouse; its function for
 * that mode is then unlocked. It mirrors the lock effect, passing false in place of true.
 */
using System.Linq;
using PC.Conditions;
using PC.GameEvents;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityUnlockBuildingMode", menuName = "PC/Effects/City/UnlockBuildingMode")]
    public class PCEffectCityUnlockBuildingMode : PCEffectCity
    {
        [Inject] private PCBuildingManager BuildingManager;
        
        protected override int RequiredNumberOfValues => 3;

        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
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

            // Only the first matching function changes; an instance without one is left as it is.
            PCBuildingFunctionAbstract targetFunction = instance.Functions.FirstOrDefault(f =>
                f.Function.RelatedBuildingMode.Asset.Data.ID == effectDescription.Values[1]);
            
            if (targetFunction != null)
            {
                targetFunction.ChangeEventLockState(false);
            }
        }
    }
}
