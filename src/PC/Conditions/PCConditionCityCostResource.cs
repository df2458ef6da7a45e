/*
 * Behaves like the resource condition, except that the operator is always GreaterOrEqual, whatever
 * the description holds.
 */
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityCostResource", menuName = "PC/Conditions/City/CostResource")]
    public class PCConditionCityCostResource : PCConditionCityHasResource
    {
        protected override EOperator GetProperOperator(PCConditionDescription conditionDescription)
        {
            return EOperator.GreaterOrEqual;
        }
    }
}
