/*
 * Sets a need on a share of a tribe's citizens by passing the third description value and the
 * citizen count to the base helper for percentage-style amounts.
 */
using UnityEngine;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectTribeSetNeedValue", menuName = "PC/Effects/Tribe/SetNeedValue")]
    public class PCEffectTribeSetNeedValue : PCEffectTribeSetNeedValueBase
    {
        protected override int GetNumberOfCitizensToSet(PCEffectDescription effectDescription, int citizensCount)
        {
            return GetNumberOfCitizensWithPercentageByDescription(effectDescription.Values[2], citizensCount);
        }
    }
}
