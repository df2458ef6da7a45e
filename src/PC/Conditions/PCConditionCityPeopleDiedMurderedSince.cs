/*
 * Narrows the base city death condition to deaths whose cause id exactly equals MurderedStatusId;
 * any other cause id, null included, is rejected.
 */
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityPeopleDiedMurderedSince", menuName = "PC/Conditions/City/PeopleDiedMurderedSince")]
    public class PCConditionCityPeopleDiedMurderedSince : PCConditionCityPeopleDiedSince
    {
        private const string MurderedStatusId = "Crime_High";
        protected override bool IsDeathCauseCorrect(string deathCauseId)
        {
            return deathCauseId == MurderedStatusId;
        }
    }
}
