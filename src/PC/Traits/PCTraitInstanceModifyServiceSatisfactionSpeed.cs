/*
 * Pairs each string value with the float value at the same index as a service satisfaction speed
 * modifier, then applies the modifier at each mode's position to that mode.
 */
using System.Collections.Generic;
using PC.Buildings;
using UnityEngine;
using IXRANEX;

namespace PC.Traits
{
    public class PCTraitInstanceModifyServiceSatisfactionSpeed : PCTraitInstanceModifyModeFeature
    {
        [field: SerializeField]
        public List<VMTuple<string, float>> Modifiers { get; private set; } = new();
        protected override void OnInitialize()
        {
            base.OnInitialize();
            var index = 0;
            foreach (var id in StringValues)
            {
                var modifier = FloatValues[index];
                if (modifier < 0)
                {
                    Debug.LogWarning($"[{Name}]: The use of a negative number as a modifier is not allowed in this trait type [{FunctionalType}]");
                }
                // Negative values are logged and replaced by 1, so -0.5 becomes 1 while 1.5 stays
                // 1.5.
                Modifiers.Add(new VMTuple<string, float>(id, Mathf.Abs(modifier < 0 ? 1 : modifier)));
                index++;
            }
        }

        protected override void TraitAction(bool activate)
        {
            base.TraitAction(activate);
            var index = 0;
            foreach (var mode in AffectedModes)
            {
                // The mode at position i gets Modifiers[i].
                mode.ModeTraitsManager.TraitModifyServiceSatisfactionSpeed(Modifiers[index], activate);
                index++;
            }
        }
    }
}
