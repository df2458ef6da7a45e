/*
 * Adds the integer first value as experience to the target tribe; a value that does not parse as
 * an integer is logged and nothing is added.
 */
using System.ComponentModel.DataAnnotations;
using PC.Citizens;
using PC.Conditions;
using UnityEngine;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectTribeAddExperience", menuName = "PC/Effects/Tribe/AddExperience")]
    public class PCEffectTribeAddExperience : PCEffectTribe
    {
        protected override int RequiredNumberOfValues => 1;

        protected override void Execute(PCEffectDescription effectDescription, IConditionTribeContext context, PCCitizenTribe tribe)
        {
            if (!TryParseToInt(effectDescription.Values[0], out int valueToAdd))
            {
                Debug.LogError(nameof(PCEffectTribeAddExperience) + ": " + effectDescription.Values[0] + " value is not int");
                return;
            }

            tribe.TribeExperience.AddExperience(valueToAdd);
        }
    }
}
