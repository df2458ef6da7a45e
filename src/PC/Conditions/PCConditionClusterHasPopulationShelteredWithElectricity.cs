/*
 * Compares the cluster's population that is sheltered with electricity against a float threshold
 * given after the operator. An unparsable threshold gives false.
 */
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionClusterHasPopulationShelteredWithElectricity", menuName = "PC/Conditions/Cluster/HasPopulationShelteredWithElectricity", order = 0)]
    
    public class PCConditionClusterHasPopulationShelteredWithElectricity : PCConditionCluster
    {
        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckClusterCondition(PCCluster cluster, IConditionalDescription conditionalDescription, IConditionClusterContext context)
        {
            if (!TryParseToFloat(conditionalDescription.ValuesAfterOperator[0], out float valueToCompareWith))
            {
                return false;
            }
            
            // The population figure is fetched from the cluster's citizen manager each time the
            // condition is checked.
            return CompareValues(cluster.ClusterCitizenManager.GetPopulationShelteredWithElectricity(), valueToCompareWith, conditionalDescription as PCConditionDescription, context);
        }
    }
}
