/*
 * Makes the first cluster whose percentage of citizens with the status named before the operator
 * compares true against the float after it the event's location target. Clusters are scanned in
 * the order the cluster manager returns them.
 */
using PC.Citizens;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionLocationClusterHasStatusPercentage", menuName = "PC/Conditions/Location/ClusterHasStatusPercentage")]
    public class PCConditionLocationClusterHasStatusPercentage : PCConditionLocation
    {
        // Injected
        [Inject] private PCClusterManager ClusterManager;
        
        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        
        protected override bool CheckLocationCondition(PCConditionDescription conditionDescription, GameEvents.PCGameEventInstance eventInstance)
        {
            // TryParseToFloat logs its own error too, so a bad value is reported twice.
            if (!TryParseToFloat(conditionDescription.ValuesAfterOperator[0], out var wantedValue))
            {
                Debug.LogError("Incorrect percentage value format");
                return false;
            }
            
            foreach (var cluster in ClusterManager.GetClusters())
            {
                float value = cluster.ClusterCitizenManager.GetCitizensWithStatusPercentage(conditionDescription.ValuesBeforeOperator[0]);
                // Float comparison, so Equal and the "or equal" operators accept values within
                // Mathf.Approximately of the wanted percentage.
                if (CompareValues(value, wantedValue, conditionDescription.Operator))
                {
                    eventInstance.SetLocationTarget(cluster);
                    return true;
                }
            }
            
            return false;
        }
    }
}
