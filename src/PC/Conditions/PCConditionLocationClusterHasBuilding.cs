/*
 * Sets the event's location target to the cluster of the first instance of the building named by
 * the only value before the operator.
 */
using System.Linq;
using PC.Buildings;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionLocationClusterHasBuilding", menuName = "PC/Conditions/Location/ClusterHasBuilding")]
    public class PCConditionLocationClusterHasBuilding : PCConditionLocation
    {
        // Injected
        [Inject] private PCBuildingManager BuildingManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 0;

        protected override bool CheckLocationCondition(PCConditionDescription conditionDescription,
            GameEvents.PCGameEventInstance eventInstance)
        {
            if (!BuildingManager.TryGetBuilding(conditionDescription.ValuesBeforeOperator[0], out var building))
            {
                Debug.LogError($"There is no building with ID: {conditionDescription.ValuesBeforeOperator[0]}");
                return false;
            }

            var buildingInstance = building.BuildingInstances.FirstOrDefault();
            // A known building with no instances fails silently, unlike an unknown id, which logs
            // an error.
            if (buildingInstance == null)
            {
                return false;
            }
            
            eventInstance.SetLocationTarget(buildingInstance.ClusterInfo.Cluster);
            return true;
        }
    }
}
