/*
 * Compares, with the text after the operator, whether any building instance listed under any
 * cluster has the active function whose ID is given before the operator.
 */
using System.Linq;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    /// <summary>
    /// Returns if there exist at least one building, that has specified function active
    /// </summary>
    [CreateAssetMenu(fileName = "ConditionCityHasBuildingWithActiveMode",
        menuName = "PC/Conditions/City/HasBuildingWithActiveMode")]
    public class PCConditionCityHasBuildingWithActiveMode : PCConditionCity
    {
        [Inject] private PCClusterManager ClusterManager;
        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            string modeId = conditionDescription.ValuesBeforeOperator[0];
            // Only instances in the clusters' building lists are examined, and the result is false
            // when there are no clusters; the null checks skip buildings without an active
            // function.
            return CompareValues(ClusterManager.GetClusters().Any(cluster => cluster.ClusterBuildingManager.BuildingInstances.Any(building =>
                building.ActiveFunction != null && building.ActiveFunction.Function != null &&
                building.ActiveFunction.Function.ID == modeId)), conditionDescription.ValuesAfterOperator[0]);
        }
    }
}
