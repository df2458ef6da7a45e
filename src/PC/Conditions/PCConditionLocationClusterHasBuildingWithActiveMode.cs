/*
 * Sets the event's location target to the cluster of the first building in which the mode named by
 * the only value before the operator is active.
 */
using System.Linq;
using PC.Buildings;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionLocationClusterHasBuildingWithActiveMode", menuName = "PC/Conditions/Location/ClusterHasBuildingWithActiveMode")]
    public class PCConditionLocationClusterHasBuildingWithActiveMode : PCConditionLocation
    {
        // Injected
        [Inject] private PCBuildingModesManager BuildingModesManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 0;

        protected override bool CheckLocationCondition(PCConditionDescription conditionDescription,
            GameEvents.PCGameEventInstance eventInstance)
        {
            if (!BuildingModesManager.GetState().BuildingModesByID.TryGetValue(conditionDescription.ValuesBeforeOperator[0], out var buildingMode))
            {
                Debug.LogError($"There is no building mode with ID: {conditionDescription.ValuesBeforeOperator[0]}");
                return false;
            }

            var buildingInstance = buildingMode.BuildingInstancesWithActiveMode.FirstOrDefault();
            if (buildingInstance == null)
            {
                // A known mode that is active nowhere fails silently, unlike an unknown mode id,
                // which logs an error.
                return false;
            }
            
            eventInstance.SetLocationTarget(buildingInstance.ClusterInfo.Cluster);
            return true;
        }
    }
}
