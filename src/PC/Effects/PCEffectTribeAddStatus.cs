/*
 * Status effect whose optional second value is a percentage of the tribe's citizens, counted by
 * the base's percentage helper; with only the status ID, every citizen is chosen.
 */
using System.ComponentModel.DataAnnotations;
using PC.Citizens;
using PC.Conditions;
using PC.Citizens.Needs;
using UnityEngine;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectTribeAddStatus", menuName = "PC/Effects/Tribe/AddStatus")]
    public class PCEffectTribeAddStatus : PCEffectTribeAddStatusBase
    {
        protected override int GetNumberOfCitizensToAddStatus(PCEffectDescription effectDescription, int citizensCount)
        {
            if (effectDescription.Values.Count <= 1)
            {
                return citizensCount;
            }

            return GetNumberOfCitizensWithPercentageByDescription(effectDescription.Values[1], citizensCount);
        }
    }
}
