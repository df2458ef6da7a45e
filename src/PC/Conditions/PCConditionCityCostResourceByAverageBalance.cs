/*
 * Behaves like the average-balance resource condition, except that the operator is forced to
 * GreaterOrEqual regardless of what the description specifies.
 */
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityCostResourceByAverageBalance", menuName = "PC/Conditions/City/CostResourceByAverageBalance")]
    public class PCConditionCityCostResourceByAverageBalance : PCConditionCityHasResourceByAverageBalance
    {
        protected override EOperator GetProperOperator(PCConditionDescription conditionDescription)
        {
            return EOperator.GreaterOrEqual;
        }
    }
}
