/*
 * Narrows the base city death condition to deaths whose cause id exactly equals HungerStatusId;
 * any other cause id, null included, is rejected.
 */
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityPeopleDiedFromHungerSince", menuName = "PC/Conditions/City/PeopleDiedFromHungerSince")]
    public class PCConditionCityPeopleDiedFromHungerSince : PCConditionCityPeopleDiedSince
    {
        private const string HungerStatusId = "Food_2";
        protected override bool IsDeathCauseCorrect(string deathCauseId)
        {
            return deathCauseId == HungerStatusId;
        }
    }
}
