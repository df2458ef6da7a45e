/*
 * Tribe-pair condition that tests whether some cluster holds citizens of both tribes and matches
 * that boolean against the configured value.
 */
using System.Linq;
using PC.Citizens;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionTribeSharesDistrict", menuName = "PC/Conditions/Tribe/SharesDistrict")]
    public class PCConditionTribeSharesDistrict : PCConditionTribeSecondTribe
    {
        /// <summary>
        /// Injected by Zenject and used only to read the current list of clusters.
        /// </summary>
        [Inject] private IClusterManager ClusterManager;
        
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        protected override bool CheckCondition(Citizens.PCCitizenTribe targetTribe, Citizens.PCCitizenTribe secondTribe, IConditionalDescription conditionalDescription)
        {
            // Both tribes must appear in the same cluster, so citizens spread over different
            // clusters do not count. With no clusters the result is false. With the same tribe on
            // both sides, any cluster holding one of its citizens is enough.
            bool anyClusterIsSharedByTargetTribeAndSecondTribe = ClusterManager.GetState().Clusters.Any(
                cluster =>
                    cluster.ClusterCitizenManager.Citizens.Any(citizen => citizen.Tribe == targetTribe)
                    && cluster.ClusterCitizenManager.Citizens.Any(citizen => citizen.Tribe == secondTribe));
            
            return CompareValues(anyClusterIsSharedByTargetTribeAndSecondTribe, conditionalDescription.ValuesAfterOperator[0]);
        }
    }
}
