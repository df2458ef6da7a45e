/*
 * Finds a cluster whose crime value compares true against the single integer after the operator,
 * and makes the first such cluster the event's location target. Clusters are scanned in the order
 * the cluster manager returns them.
 */
using PC.Buildings;
using PC.Citizens;
using PC.GameEvents;
using PC.Quests;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionLocationCityHasClusterWithCrime", menuName = "PC/Conditions/Location/CityHasClusterWithCrime")]
    public class PCConditionLocationCityHasClusterWithCrime : PCConditionLocation
    {
        // Injected
        [Inject] private PCClusterManager ClusterManager;
        
        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckLocationCondition(PCConditionDescription conditionDescription, PCGameEventInstance eventInstance)
        {
            if (!TryParseToInt(conditionDescription.ValuesAfterOperator[0], out var wantedValue))
            {
                Debug.LogError("Incorrect crime value format");
                return false;
            }
            
            foreach (var cluster in ClusterManager.GetClusters())
            {
                // Clusters whose crime has no consequences count as crime 0, so a condition such
                // as "<= 5" can pick them whatever their stored crime value.
                var crimeValue = cluster.ClusterCitizenManager.ClusterCrimeManager.CrimeHasConsequences ? cluster.ClusterCitizenManager.ClusterCrimeManager.CurrentCrimeValue : 0;
                // Integer comparison; the loop stops at the first match, so later qualifying
                // clusters are never chosen.
                if (CompareValues(crimeValue, wantedValue, conditionDescription.Operator))
                {
                    eventInstance.SetLocationTarget(cluster);
                    return true;
                }
            }
            
            return false;
        }
    }
}
