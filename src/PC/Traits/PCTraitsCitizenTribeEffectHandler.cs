/*
 * Per-tribe accumulator of trait effects on citizens. It tracks float and integer modifiers by
 * tribe modifier type, granted statuses, net value-change offsets per need, and resource
 * consumption chance data per need. Traits call the Change and Modify methods with true to apply
 * and false to undo, and the getters fall back to neutral values when nothing is stored. Float
 * modifiers are seeded at 1 and combined through PCTraitsManager.AccumulateFloatModifier. Several
 * hooks have empty virtual bodies here and only take effect in subclasses that override them.
 */
using Newtonsoft.Json;
using PC.Citizens.Needs;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;

namespace PC.Traits
{
    public abstract class PCTraitsCitizenTribeEffectHandler : PCTraitsHandler
    {
        [field: SerializeField]
        public Dictionary<ECitizenTribeModifiers, float> FloatModifiers { get; private set; } = new Dictionary<ECitizenTribeModifiers, float>();

        [field: SerializeField]
        public Dictionary<ECitizenTribeModifiers, int> IntModifiers { get; private set; } = new Dictionary<ECitizenTribeModifiers, int>();

        [field: SerializeField]
        public List<PCCitizenStatusInstance> GrantStatuses { get; private set; } = new List<PCCitizenStatusInstance>();

        /// <summary>
        /// Maps a need id to the net integer offset contributed by the traits applied so far.
        /// </summary>
        [SerializeField]
        private Dictionary<string, int> ValueChangeModificatorsByNeedId = new Dictionary<string, int>();

        /// <summary>
        /// Holds one consumption data object per need id, created the first time a trait activates
        /// for that need.
        /// </summary>
        [SerializeField]
        protected Dictionary<string, PCCitizenResourcesConsumptionChanceData> ResourceConsumptionChanceByNeedID = new Dictionary<string, PCCitizenResourcesConsumptionChanceData>();


        public int GetIntModifier(ECitizenTribeModifiers type)
        {
            return IntModifiers.TryGetValue(type, out var res) ? res : 0;
        }

        public float GetFloatModifier(ECitizenTribeModifiers type, float defaultValue = 1f)
        {
            return FloatModifiers.TryGetValue(type, out var res) ? res : defaultValue;
        }

        public void ChangeScavengeSpeedModifier(float value, bool activate)
        {
            // The seed is required because AccumulateFloatModifier below reads the dictionary by
            // indexer and expects the key to exist.
            if (!FloatModifiers.ContainsKey(ECitizenTribeModifiers.ScavengeSpeed))
            {
                FloatModifiers.Add(ECitizenTribeModifiers.ScavengeSpeed, 1f);
            }
            AccumulateFloatModifier(ECitizenTribeModifiers.ScavengeSpeed, value, activate);
        }

        public void ChangeCarryingCapacityModifier(float value, bool activate)
        {
            // Seeds CarryingCapacity at 1f for the same reason as ScavengeSpeed before
            // accumulating.
            if (!FloatModifiers.ContainsKey(ECitizenTribeModifiers.CarryingCapacity))
            {
                FloatModifiers.Add(ECitizenTribeModifiers.CarryingCapacity, 1f);
            }
            AccumulateFloatModifier(ECitizenTribeModifiers.CarryingCapacity, value, activate);
        }

        /// <summary>
        /// Has no effect in this class. An override can pass its own dictionary to
        /// AccumulateTerrainModifiers.
        /// </summary>
        public virtual void ModifyLogisticPointsOnTerrain(Dictionary<PCTileDefinitionInstance, float> modifiers, bool activate)
        {
        }

        /// <summary>
        /// Folds each tile's value into currentModifiers. A missing tile gets a 1f seed only when
        /// activating.
        /// </summary>
        protected void AccumulateTerrainModifiers(IReadOnlyDictionary<PCTileDefinitionInstance, float> newModifiers, IDictionary<PCTileDefinitionInstance, float> currentModifiers, bool activate)
        {
            foreach (var modifier in newModifiers)
            {
                if (activate && !currentModifiers.ContainsKey(modifier.Key))
                {
                    currentModifiers.Add(modifier.Key, 1f);
                }

                var accumulatedModifier = currentModifiers[modifier.Key];
                PCTraitsManager.AccumulateFloatModifier(ref accumulatedModifier, modifier.Value, activate);
                currentModifiers[modifier.Key] = accumulatedModifier;
            }
        }

        /// <summary>
        /// Activation creates the entry at 0 and adds the value. Deactivation subtracts only when
        /// the entry exists, so an unknown need id is ignored. For example, +5, then +2, then -5
        /// leaves 2.
        /// </summary>
        public virtual void ModifyNeedValueChange(bool activate, string needId, int value)
        {
            if(activate)
            {
                if (!ValueChangeModificatorsByNeedId.ContainsKey(needId))
                {
                    ValueChangeModificatorsByNeedId.Add(needId, 0);
                }
                ValueChangeModificatorsByNeedId[needId] += value;
            }
            else
            {
                if (!ValueChangeModificatorsByNeedId.ContainsKey(needId))
                {
                    return;
                }
                ValueChangeModificatorsByNeedId[needId] -= value;
            }
        }

        public int GetNeedValueChangeModificatorById(string needID)
        {
            // Returns 0 for a need that no trait has modified.
            return ValueChangeModificatorsByNeedId.TryGetValue(needID, out var value) ? value : 0;
        }

        /// <summary>
        /// Has no effect in this class; subclasses decide how granted statuses change.
        /// </summary>
        public virtual void RefreshGrantStatuses(PCCitizenStatusInstance statusInstance, bool activate, PCTraitInstance traitInstance)
        {
        }

        public bool HasGrantStatusWithId(string statusId)
        {
            // Linear scan that compares each status's GetId with the given id.
            return GrantStatuses.Any(s => s.GetId() == statusId);
        }

        /// <summary>
        /// Same additive pattern: the entry is seeded at 0, the value is added on activate and
        /// subtracted on deactivate.
        /// </summary>
        public virtual void ChangeDiseaseProgressRateModificator(int value, bool activate)
        {
            if (!IntModifiers.ContainsKey(ECitizenTribeModifiers.DiseaseProgressRate))
            {
                IntModifiers.Add(ECitizenTribeModifiers.DiseaseProgressRate, 0);
            }
            IntModifiers[ECitizenTribeModifiers.DiseaseProgressRate] += (activate ? value : -value);
        }

        public virtual void ModifyNeedResourceChance(bool activate, string[] needsID, Dictionary<string, int> resourcesId, float[] chances)
        {
            AccumulateResourceConsumption(activate, needsID, resourcesId, chances);
        }

        /// <summary>
        /// The three inputs are paired by position, matching the i-th entry of resourcesSet's
        /// enumeration with needsID[i] and chances[i]. Any mismatch in lengths makes the whole call
        /// do nothing.
        /// </summary>
        private void AccumulateResourceConsumption(bool activate, string[] needsID, Dictionary<string, int> resourcesSet, float[] chances)
        {
            if (needsID.Length != resourcesSet.Count() || needsID.Length != chances.Length)
            {
                return;
            }

            var i = 0;
            foreach (var resource in resourcesSet)
            {
                if (activate)
                {
                    PCCitizenResourcesConsumptionChanceData data;
                    if (!ResourceConsumptionChanceByNeedID.ContainsKey(needsID[i]))
                    {
                        // Created through GenericFactory with this handler passed in, then stored
                        // so later calls for the same need reuse it.
                        data = GenericFactory.Create<PCCitizenResourcesConsumptionChanceData>(this);
                        ResourceConsumptionChanceByNeedID.Add(needsID[i], data);
                    }
                    else
                    {
                        data = ResourceConsumptionChanceByNeedID[needsID[i]];
                    }

                    data.Add(resource.Key, resource.Value, chances[i]);
                }
                else
                {
                    // On deactivation, needs that have no data are skipped instead of creating an
                    // entry.
                    if (ResourceConsumptionChanceByNeedID.TryGetValue(needsID[i], out var data))
                    {
                        data.Remove(resource.Key, resource.Value, chances[i]);
                    }
                }
                i++;
            }
        }

        public PCCitizenResourcesConsumptionChanceData GetResourceConsumptionDataByNeedID(string needID)
        {
            // Returns null for a need with no recorded data.
            return ResourceConsumptionChanceByNeedID.TryGetValue(needID, out var data) ? data : null;
        }

        /// <summary>
        /// Reads the entry by indexer, so the caller must already have seeded the key, as both
        /// Change methods above do.
        /// </summary>
        protected void AccumulateFloatModifier(ECitizenTribeModifiers modifierType, float value, bool isActivated)
        {
            var currentValue = FloatModifiers[modifierType];
            PCTraitsManager.AccumulateFloatModifier(ref currentValue, value, isActivated);

            FloatModifiers[modifierType] = currentValue;
        }
    }
}
