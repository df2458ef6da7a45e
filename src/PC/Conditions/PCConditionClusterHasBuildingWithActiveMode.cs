/*
 * Checks whether any building instance in the cluster has an active function whose ID equals the
 * given mode ID. That boolean is matched against the expected value.
 */
using System.Linq;
using UnityEngine;


namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionClusterHasBuildingWithActiveMode", menuName = "PC/Conditions/Cluster/HasBuildingWithActiveMode", order = 0)]
    public class PCConditionClusterHasBuildingWithActiveMode : PCConditionCluster
    {
        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckClusterCondition(PCCluster cluster, IConditionalDescription conditionalDescription,IConditionClusterContext context)
        {
            string modeId = conditionalDescription.ValuesBeforeOperator[0];
            // An empty cluster gives false from Any before the comparison.
            return CompareValues(cluster.ClusterBuildingManager.BuildingInstances.Any(building => building.ActiveFunction.Function.ID == modeId), conditionalDescription.ValuesAfterOperator[0]);
        }
    }
}
