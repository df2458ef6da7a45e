/*
 * Closes instances of one building type for a time. Value 0 is the building id, value 1 the
 * duration, value 2 the reason stored in the closure data, and optional value 3 caps how many
 * instances close. Instances are closed in the order BuildingInstances yields them until the cap
 * is reached.
 */
using System;
using System.Linq;
using PC.Buildings;
using PC.Conditions;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityCloseBuilding", menuName = "PC/Effects/City/CloseBuilding")]
    public class PCEffectCityCloseBuilding : PCEffectCity
    {
        [Inject] PCBuildingManager BuildingManager;

        protected override int RequiredNumberOfValues => 3; // building, duration, reason
        protected override int MaxAllowedNumberOfValues => 4; // + count

        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            if (!BuildingManager.TryGetBuilding(effectDescription.Values[0], out PCBuilding building))
            {
                Debug.LogError($"There is no building with ID: {effectDescription.Values[0]}");
                return;
            }
            
            // -1 stands for "no limit" and is kept when there is no fourth value.
            int countOfBuildingsToClose = -1;
            if (effectDescription.Values.Count() >= 4)
            {
                TryParseToInt(effectDescription.Values[3],out countOfBuildingsToClose);
            }

            // An explicit -1 also means all instances.
            if (countOfBuildingsToClose == -1)
            {
                countOfBuildingsToClose = int.MaxValue;
            }
            
            // there is a limit for the count of buildings instances to close.
            countOfBuildingsToClose = Math.Min(countOfBuildingsToClose, building.BuildingInstances.Count());

            // Nothing is closed when the building has no instances or the cap is 0; a negative cap
            // other than -1 also ends here, since Math.Min keeps it negative.
            if (countOfBuildingsToClose <= 0)
            {
                return;
            }

            foreach (PCBuildingInstance buildingInstance in building.BuildingInstances)
            {
                if (buildingInstance == null)
                {
                    // A null instance ends the whole loop, so any later instances stay open.
                    return;
                }

                float duration;
                if (!TryParseToFloat(effectDescription.Values[1],out duration))
                {
                    Debug.LogError("Duration in wrong format");
                    return;
                }
                // Negative durations pass -1; otherwise the duration is divided by 0.1 and
                // rounded, e.g. 2.5 gives 25 ticks and 0.04 gives 0.
                int durationInTimeTicks = duration < 0 ? -1 : Mathf.RoundToInt(duration / 0.1f);
                
                buildingInstance.CreateRelatedClosureData(durationInTimeTicks, effectDescription.Values[2], PCBuildingClosureData.ESource.Effect);
                
                // Counts down after each closure, e.g. a cap of 2 closes the first two instances
                // and returns.
                countOfBuildingsToClose--;
                if (countOfBuildingsToClose <= 0)
                {
                    return;
                }
            }
        }
    }
}
