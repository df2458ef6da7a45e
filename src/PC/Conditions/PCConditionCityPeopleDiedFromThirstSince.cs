/*
 * Narrows the base city death condition to deaths whose cause id exactly equals ThirstStatusId;
 * any other cause id, null included, is rejected.
 */
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityPeopleDiedFromThirstSince", menuName = "PC/Conditions/City/PeopleDiedFromThirstSince")]
    public class PCConditionCityPeopleDiedFromThirstSince : PCConditionCityPeopleDiedSince
    {
        private const string ThirstStatusId = "Drink_2";
        protected override bool IsDeathCauseCorrect(string deathCauseId)
        {
            return deathCauseId == ThirstStatusId;
        }
    }
}
