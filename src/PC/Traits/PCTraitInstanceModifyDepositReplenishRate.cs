/*
 * Applies deposit replenish-rate modifiers to building modes that have a range. The base
 * Initialize fills AffectedModes from the target IDs and then calls OnInitialize here. TraitAction
 * sends the modifiers to each mode's traits manager.
 */
using PC.Buildings;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Traits
{
    public class PCTraitInstanceModifyDepositReplenishRate : PCTraitInstanceModifyModeFeature
    {
        [SerializeField]
        private System.Collections.Generic.List<VMTuple<string, int>> _Modifiers = new();
        public System.Collections.Generic.List<VMTuple<string, int>> Modifiers
            => _Modifiers;
        [Inject]
        private PCBuildingModesManager BuildingModesManager;
        protected override void OnInitialize()
        {
            base.OnInitialize();
            // When no target resolved to a mode, every registered mode with a range and a traits
            // manager is used instead.
            if (AffectedModes.IsNullOrEmpty())
            {
                foreach (var kvp in BuildingModesManager.GetState().BuildingModesByID)
                {
                    var mode = kvp.Value;
                    if (!mode.HaveRange || mode.ModeTraitsManager == null)
                    {
                        continue;
                    }
                    AffectedModes.Add(mode);
                }
            }
            // Rebuilt on each call by pairing each string value with the int value at the same
            // index.
            _Modifiers.Clear();
            var index = 0;
            foreach (var id in StringValues)
            {
                _Modifiers.Add(new VMTuple<string, int>(id, IntValues[index]));
                index++;
            }
        }
        protected override void TraitAction(bool activate)
        {
            base.TraitAction(activate);
            var index = 0;
            foreach (var mode in AffectedModes)
            {
                if (mode.HaveRange)
                {
                    // With no target IDs, every ranged mode gets the whole modifier list.
                    // Otherwise the mode at position i gets only _Modifiers[i], so the second mode
                    // receives _Modifiers[1].
                    if (TargetIDs.IsNullOrEmpty())
                    {
                        _Modifiers.ForEach((modifier)
                            => mode.ModeTraitsManager.TraitModifyDepositReplenishRate(modifier, activate));
                    }
                    else
                    {
                        mode.ModeTraitsManager.TraitModifyDepositReplenishRate(_Modifiers[index], activate);
                    }
                }
                // Advanced for modes without a range too, so positions in AffectedModes and
                // _Modifiers stay aligned.
                index++;
            }
        }
    }
}
