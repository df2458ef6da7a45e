/*
 * Compares the percentage of a cluster's citizens with a given status against a float threshold.
 * The status ID comes before the operator and the threshold after it. An unparsable threshold
 * gives false.
 */
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionClusterHasStatusPercentage", menuName = "PC/Conditions/Cluster/HasStatusPercentage", order = 0)]
    
    public class PCConditionClusterHasStatusPercentage : PCConditionCluster
    {
        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckClusterCondition(PCCluster cluster, IConditionalDescription conditionalDescription, IConditionClusterContext context)
        {
            if (!TryParseToFloat(conditionalDescription.ValuesAfterOperator[0], out float valueToCompareWith))
            {
                return false;
            }
            
            // The status ID is passed through as text. The citizen manager computes the
            // percentage.
            return CompareValues(cluster.ClusterCitizenManager.GetCitizensWithStatusPercentage(conditionalDescription.ValuesBeforeOperator[0]), valueToCompareWith, conditionalDescription as PCConditionDescription, context);
        }
    }
}
