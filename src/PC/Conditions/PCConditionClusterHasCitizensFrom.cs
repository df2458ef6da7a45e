/*
 * Counts the cluster's citizens belonging to a target tribe and compares the count with an
 * integer. The tribe is supplied as extra context rather than parsed in this method.
 */
using PC.Citizens;
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "PCConditionClusterHasCitizensFrom", menuName = "PC/Conditions/Cluster/HasCitizensFrom", order = 0)]

    public class PCConditionClusterHasCitizensFrom : PCConditionCluster
    {
        protected override int RequiredNumberOfValuesBeforeOperator => 2;
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        
        /// <summary>
        /// Requests a tribe as extra context, so the base class calls CheckClusterAndTribeCondition
        /// with that tribe instead of the plain cluster check.
        /// </summary>
        protected override ExtraContextType ExtraContextType => ExtraContextType.Tribe;
        
        protected override bool CheckClusterAndTribeCondition(PCCluster cluster, PCCitizenTribe targetTribe, IConditionalDescription conditionalDescription)
        {
            if (!TryParseToInt(conditionalDescription.ValuesAfterOperator[0], out int valueToCompareWith)) 
            {
                Debug.LogError(nameof(PCConditionClusterHasCitizensFrom));
            }
            
            int citizensFromTribeCount = 0;
            
            foreach (PCCitizen citizen in cluster.ClusterCitizenManager.Citizens)
            {
                // Membership is by reference equality on the tribe object, not by comparing IDs.
                if (citizen.Tribe == targetTribe)
                {
                    citizensFromTribeCount++;
                }
            }

            return CompareValues(citizensFromTribeCount, valueToCompareWith, conditionalDescription.Operator);
        }
    }
}
