/*
 * Kills citizens by an amount taken from the first description value, passed with the current
 * citizen count to the base helper for number-style amounts.
 */
using PC.Conditions;
using UnityEngine;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectTribeKillCitizens", menuName = "PC/Effects/Tribe/KillCitizens")]
    public class PCEffectTribeKillCitizens : PCEffectTribeKillBase
    {
        protected override int GetNumberOfCitizensToKill(PCEffectDescription effectDescription, int citizensCount)
        {
            return GetNumberOfCitizensWithNumberByDescription(effectDescription.Values[0], citizensCount);
        }
    }
}
