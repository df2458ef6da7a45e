/*
 * Narrows the base city death condition to deaths whose cause id exactly matches either entry of
 * IllnessStatusIds; any id outside that array, null included, is rejected.
 */
using System.Linq;
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityPeopleDiedFromIllnessSince", menuName = "PC/Conditions/City/PeopleDiedFromIllnessSince")]
    public class PCConditionCityPeopleDiedFromIllnessSince : PCConditionCityPeopleDiedSince
    {
        private static string[] IllnessStatusIds = { "Disease_2", "Disease_Poisoning_2" };
        protected override bool IsDeathCauseCorrect(string deathCauseId)
        {
            return IllnessStatusIds.Contains(deathCauseId);
        }
    }
}
