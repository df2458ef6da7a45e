/*
 * Kills a share of a tribe's citizens by passing the first description value and the current
 * citizen count to the base helper for percentage-style amounts.
 */
using PC.Conditions;
using UnityEngine;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectTribeKill", menuName = "PC/Effects/Tribe/Kill")]
    public class PCEffectTribeKill : PCEffectTribeKillBase
    {
        protected override int GetNumberOfCitizensToKill(PCEffectDescription effectDescription, int citizensCount)
        {
            return GetNumberOfCitizensWithPercentageByDescription(effectDescription.Values[0], citizensCount);
        }
    }
}
