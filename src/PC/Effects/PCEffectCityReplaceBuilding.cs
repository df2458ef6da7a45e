/*
 * Swaps one placed building for another through an event. The values are the target building id,
 * the replacement id and a minimal distance. Both buildings must have the same size and the same
 * tile groups in the same order. Only then is the target instance closest to the warehouse
 * replaced, and a returned construction command is finished instantly.
 */
using System.Linq;
using PC.Conditions;
using PC.TerrainGrid;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityReplaceBuilding", menuName = "PC/Effects/City/ReplaceBuilding")]
    public class PCEffectCityReplaceBuilding : PCEffectCity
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

            if (!TryGetBuilding(BuildingManager, effectDescription.Values[0], out PCBuilding targetBuilding) ||
                !TryGetBuilding(BuildingManager, effectDescription.Values[1], out PCBuilding replacementBuilding))
            {
                return;
            }

            // Every footprint check runs before any instance is looked up, so a mismatch leaves
            // the world untouched.
            if (targetBuilding.GetSize() != replacementBuilding.GetSize())
            {
                Debug.LogError("Buildings have different sizes");
                return;
            }

            if (targetBuilding.TilesGroups.Count != replacementBuilding.TilesGroups.Count)
            {
                Debug.LogError("Buildings have different footprints");
                return;
            }

            // Groups are compared index by index, so the same groups in a different order count as
            // a different footprint.
            for (int i = 0; i < targetBuilding.TilesGroups.Count; i++)
            {
                if (targetBuilding.TilesGroups[i] != replacementBuilding.TilesGroups[i])
                {
                    Debug.LogError("Buildings have different footprints");
                    return;
                }
            }

            //instance
            PCBuildingInstance instance =
                GetBuildingClosestToWarehouse(BuildingManager, targetBuilding, minimalDistance);
            if (!instance)
            {
                return;
            }

            //replace
            PCConstructionProductionCycleCommand command = PCTerrainGridController.Instance.WorldObjectController
                .ReplaceBuildingToNewOne(instance, replacementBuilding) as PCConstructionProductionCycleCommand;
            // ReplaceBuildingToNewOne's result is cast with as; anything other than a construction
            // production cycle command is left to run as returned.
            if (command != null)
            {
                command.InstantlyFinishBuilding();
            }
        }

        
    }
}
