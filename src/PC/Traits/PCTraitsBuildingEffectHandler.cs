/*
 * Per-building store of trait effects. It holds the building plus integer and float modifier
 * dictionaries keyed by building modifier type, and serializes them under short JSON names. Traits
 * call the TraitModify methods with true to apply a value and with false to take the same value
 * back out. The getters return neutral defaults for keys no trait has touched: 0 for integers and
 * 1 for floats. The influence query flattens the AffectedByTraits record inherited from the base
 * handler.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;

namespace PC.Traits
{
    public abstract class PCTraitsBuildingEffectHandler : PCTraitsHandler
    {
        /// <summary>
        /// The short names B, IM and FM are the JSON keys. Changing them stops JSON written with
        /// the old keys from mapping onto these properties.
        /// </summary>
        [field: SerializeField, JsonProperty(PropertyName = "B")]
        public PCBuilding Building { get; private set; }

        [field: SerializeField, JsonProperty(PropertyName = "IM")]
        public Dictionary<EBuildingModifiers, int> IntModifiers { get; private set; } = new Dictionary<EBuildingModifiers, int>();

        [field: SerializeField, JsonProperty(PropertyName = "FM")]
        public Dictionary<EBuildingModifiers, float> FloatModifiers { get; private set; } = new Dictionary<EBuildingModifiers, float>();

        protected virtual void SetBuilding(PCBuilding building)
        {
            this.Building = building;
        }

        public int GetIntModifier(EBuildingModifiers type)
        {
            // Returns 0 for an untouched key, which is neutral for an additive offset.
            return IntModifiers.TryGetValue(type, out var res) ? res : 0;
        }

        public float GetFloatModifier(EBuildingModifiers type, float defaultValue = 1f)
        {
            // Defaults to 1, which is neutral for a multiplier. Callers can pass a different
            // fallback.
            return FloatModifiers.TryGetValue(type, out var res) ? res : defaultValue;
        }

        /// <summary>
        /// Activation adds the value and deactivation subtracts it, so matched pairs cancel out.
        /// For example, starting from 0, adding 3, adding 2 and then removing 3 leaves 2 extra
        /// slots.
        /// </summary>
        public virtual void TraitModifyBuildingServiceCapacity(int value, bool isActivated)
        {
            if (!IntModifiers.ContainsKey(EBuildingModifiers.UsageSlots))
            {
                IntModifiers.Add(EBuildingModifiers.UsageSlots, 0);
            }
            IntModifiers[EBuildingModifiers.UsageSlots] += isActivated ? value : -value;
        }
        /// <summary>
        /// Uses the same add-on-activate, subtract-on-deactivate bookkeeping as the service
        /// capacity method, keyed by FunctionCapacity.
        /// </summary>
        public virtual void TraitModifyBuildingFunctionCapacity(int value, bool isActivated)
        {
            if (!IntModifiers.ContainsKey(EBuildingModifiers.FunctionCapacity))
            {
                IntModifiers.Add(EBuildingModifiers.FunctionCapacity, 0);
            }
            IntModifiers[EBuildingModifiers.FunctionCapacity] += isActivated ? value : -value;
        }

        public virtual void TraitModifyProductionRange(float value, bool isActivated)
        {
            if (!FloatModifiers.ContainsKey(EBuildingModifiers.ProductionRange))
            {
                // Seeded at 1f before the first combine. The value is read into a local and
                // written back, because a dictionary entry cannot be passed by ref.
                FloatModifiers.Add(EBuildingModifiers.ProductionRange, 1f);
            }
            var rangeModifier = FloatModifiers[EBuildingModifiers.ProductionRange];
            PCTraitsManager.AccumulateFloatModifier(ref rangeModifier, value, isActivated);
            FloatModifiers[EBuildingModifiers.ProductionRange] = rangeModifier;
        }

        public float GetTraitProductionRangeModifier()
        {
            // Clamps at 0, so a negative accumulated range is reported as 0. An untouched range
            // reports 1.
            return Mathf.Max(0f, GetFloatModifier(EBuildingModifiers.ProductionRange));
        }

        public virtual List<PCTraitInstance> InfluencedByTraits(bool exceptHiddenOrCurrentlyInactive = false)
        {
            // When the flag is true, only traits with IsHidden set are dropped. A trait stored
            // under several functional types appears once per list.
            return AffectedByTraits.SelectMany(t => t.Value).Where(t => !exceptHiddenOrCurrentlyInactive || !t.IsHidden).ToList();
        }
    }
}
