/*
 * Compares, with the text after the operator, whether at least one cluster in the cluster
 * manager's state is contaminated by disease.
 */
using System.Linq;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityHasAnyClusterContaminated",
        menuName = "PC/Conditions/City/HasAnyClusterContaminated")]
    public class PCConditionCityHasAnyClusterContaminated : PCConditionCity
    {
        [Inject] private PCClusterManager ClusterManager;
        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            // Any yields false when there are no clusters, so a city without clusters reads as not
            // contaminated.
            return PCCondition.CompareValues(ClusterManager.GetState().Clusters.Any(cluster => cluster.ClusterDiseaseManager.IsContaminated),
                conditionDescription.ValuesAfterOperator[0]);
        }
    }
}
