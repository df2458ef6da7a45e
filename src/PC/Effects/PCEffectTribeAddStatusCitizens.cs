/*
 * Status effect whose optional second value is an absolute number of citizens, read by the base's
 * number helper; with only the status ID, every citizen is chosen.
 */
using PC.Conditions;
using UnityEngine;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectTribeAddStatusCitizens", menuName = "PC/Effects/Tribe/AddStatusCitizens")]
    public class PCEffectTribeAddStatusCitizens : PCEffectTribeAddStatusBase
    {
        protected override int GetNumberOfCitizensToAddStatus(PCEffectDescription effectDescription, int citizensCount)
        {
            if (effectDescription.Values.Count <= 1)
            {
                return citizensCount;
            }

            return GetNumberOfCitizensWithNumberByDescription(effectDescription.Values[1], citizensCount);
        }
    }
}
