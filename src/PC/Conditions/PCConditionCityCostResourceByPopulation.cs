/*
 * Behaves like the per-population resource condition, except that the operator is forced to
 * GreaterOrEqual regardless of what the description specifies.
 */
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityCostResourceByPopulation", menuName = "PC/Conditions/City/CostResourceByPopulation")]
    public class PCConditionCityCostResourceByPopulation : PCConditionCityHasResourceByPopulation
    {
        protected override EOperator GetProperOperator(PCConditionDescription conditionDescription)
        {
            return EOperator.GreaterOrEqual;
        }
    }
}
