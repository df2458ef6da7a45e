/*
 * Reports whether at least one cluster's crime value satisfies the condition's comparison with the
 * integer after the operator. A cluster whose crime has no consequences counts as crime 0.
 */
using System.Linq;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    /// <summary>
    /// Checks if any cluster has higher or lower crime value
    /// </summary>
    [CreateAssetMenu(fileName = "ConditionCityHasClusterWithCrime",
        menuName = "PC/Conditions/City/HasClusterWithCrime")]
    public class PCConditionCityHasClusterWithCrime : PCConditionCity
    {
        [Inject] private PCClusterManager ClusterManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            if (!TryParseToInt(conditionDescription.ValuesAfterOperator[0], out var crimeValue))
                return false;

            // Because those clusters count as 0, a "less than 5" condition is met by any such
            // cluster, whatever its stored crime value. With no clusters, the result is false.
            return ClusterManager.GetClusters().Any(cluster =>
                CompareValues(
                    cluster.ClusterCitizenManager.ClusterCrimeManager.CrimeHasConsequences
                        ? cluster.ClusterCitizenManager.ClusterCrimeManager.CurrentCrimeValue
                        : 0, crimeValue, conditionDescription, context,
                    PCCondition.EOperator.Undefined));
        }
    }
}
