/*
 * Compares the number of clusters in the city with the integer after the operator.
 */
using System.Linq;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    /// <summary>
    /// Returns the count of clusters in the city
    /// </summary>
    [CreateAssetMenu(fileName = "ConditionCityHasDistricts",
        menuName = "PC/Conditions/City/HasDistricts")]
    public class PCConditionCityHasDistricts : PCConditionCity
    {
        [Inject] private PCClusterManager ClusterManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            if (!TryParseToInt(conditionDescription.ValuesAfterOperator[0], out var value))
            {
                return false;
            }

            // Count enumerates the clusters that GetClusters returns, so no clusters gives 0.
            var clusterCount = ClusterManager.GetClusters().Count();
            return CompareValues(clusterCount, value, conditionDescription, context, PCCondition.EOperator.Undefined);
        }
    }
}
