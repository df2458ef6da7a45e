/*
 * Reports whether at least one cluster's disease-spreading chance satisfies the comparison with
 * the integer after the operator. The check stops at the first cluster that matches.
 */
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    /// <summary>
    /// Determines if any cluster has the least X% chance for getting ill
    /// </summary>
    [CreateAssetMenu(fileName = "ConditionCityHasDiseaseChance",
        menuName = "PC/Conditions/City/HasDiseaseChance")]
    public class PCConditionCityHasDiseaseChance : PCConditionCity
    {
        [Inject] private PCClusterManager ClusterManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            if (TryParseToInt(conditionDescription.ValuesAfterOperator[0], out var value))
            {
                foreach (var cluster in ClusterManager.GetState().Clusters)
                {
                    // Both sides are cast to float so that the float overload is used. A parse
                    // failure, or no cluster matching, falls through to false.
                    if (CompareValues((float)cluster.ClusterDiseaseManager.DiseaseSpreadingChance, (float)value, conditionDescription, context))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
