/*
 * Adds only its own asset-menu entry and inherits all behaviour from the influence condition.
 */
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityCostInfluence", menuName = "PC/Conditions/City/CostInfluence")]
    public class PCConditionCityCostInfluence : PCConditionCityHasInfluence
    {
    }
}
