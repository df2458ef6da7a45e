/*
 * Holds a tribe's trait-driven modifiers and pushes them out to the tribe's citizens, relations,
 * unrest and status managers. Each Modify or Change method takes an activate flag and applies a
 * change on true or withdraws the same change on false, so a trait must call it with the same
 * arguments both ways. Several string sets are kept twice: a serialized list that may hold the
 * same id more than once, and a JsonIgnore set rebuilt from that list after every change and in
 * OnGameLoaded. The modified-resource cache is also JsonIgnore and is rebuilt in OnGameLoaded from
 * the serialized trait list. Initialize must run first, because almost every method reads the
 * tribe it stores.
 */
using Newtonsoft.Json;
using PC.Citizens;
using PC.Citizens.Needs;
using PC.GameEvents;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using Sirenix.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zenject;

namespace PC.Traits
{
    /// <summary>
    /// Represents logic behind tribe traits.
    /// </summary>
    public class PCTraitsManagerTribe : PCTraitsCitizenTribeEffectHandler
    {
        public event Action EventNonSerializedInfluenceGainChanged;

        [field: UnityEngine.SerializeField]
        public Dictionary<ECitizenTribeModifiers, float[]> FloatArrayModifiers { get; private set; } = new Dictionary<ECitizenTribeModifiers, float[]>();

        [field: UnityEngine.SerializeField]
        public Dictionary<PCTileDefinitionInstance, float> TerrainModifiers { get; } = new Dictionary<PCTileDefinitionInstance, float>();

        [UnityEngine.SerializeField]
        private List<string> _BlockedInBuildings = new List<string>();

        [JsonIgnore]
        public IReadOnlyCollection<string> BlockedInBuildings = new HashSet<string>();

        [UnityEngine.SerializeField]
        private List<string> _HighPriorityNeedResources = new List<string>();

        [JsonIgnore]
        public IReadOnlyCollection<string> HighPriorityNeedResources = new HashSet<string>();

        [UnityEngine.SerializeField]
        private List<string> _FulfillmentLocks = new List<string>();

        [JsonIgnore]
        public IReadOnlyCollection<string> FulfillmentLocks = new HashSet<string>();

        [field: UnityEngine.SerializeField]
        public Dictionary<string, float> NeedChangeModifierByFulfillmentId { get; private set; } = new Dictionary<string, float>();

        /// <summary>
        /// Per status id, an offset added to and a multiplier applied to that status's unrest
        /// effect, where a new entry starts at (0, 1).
        /// </summary>
        [UnityEngine.SerializeField]
        private Dictionary<string, (int Offset, float Multiplier)> UnrestModificatorsByStatusID = new Dictionary<string, (int Offset, float Multiplier)>();

        [field: UnityEngine.SerializeField]
        public List<PCTraitInstanceModifyNeedResourceAmount> ModifyNeedResourceAmountTraits { get; private set; } = new List<PCTraitInstanceModifyNeedResourceAmount>();

        [JsonIgnore]
        public Dictionary<string, float> CachedCollectionOfModifiedResources = new Dictionary<string, float>();

        [Inject]
        private ITraitsManager TraitsManager;

        [Inject]
        private PCCitizenManager CitizenManager;

        [Inject]
        private PCDefaults Defaults;

        [SerializeField]
        private PCCitizenTribe Tribe;

        public List<PCTraitInstance> OwnTraits
        {
            get
            {
                // Falls back to a fresh empty list when the tribe has no entry, so items added to
                // that result are not kept.
                return TraitsManager.TraitsHolder.TribesTraits.TryGetValue(Tribe, out var traits)
                    ? traits
                    : new List<PCTraitInstance>();
            }
        }

        [field: SerializeField]
        public Dictionary<int, int> Test { get; private set; } = new Dictionary<int, int>();

        internal void Initialize(PCCitizenTribe tribe)
        {
            Tribe = tribe;

            // Traits are registered but not activated here, and ActivateTraits activates them
            // later together with the tribe leader's traits.
            foreach (var traitId in Tribe.TraitsList)
            {
                AddTrait(traitId, false);
            }
        }

        public void ActivateTraits()
        {
            TraitsManager.ActivateTraits(OwnTraits);

            if (Tribe.TribeLeader)
            {
                Tribe.TribeLeader.ActivateTraits();
            }
        }

        public void DeactivateTraits()
        {
            TraitsManager.DeactivateTraits(OwnTraits);

            if (Tribe.TribeLeader)
            {
                Tribe.TribeLeader.DeactivateTraits();
            }
        }

        public PCTraitInstance AddTrait(string traitId, bool shouldBeActivated = false)
        {
            return TraitsManager.TraitsHolder.AddTribeTrait(Tribe, traitId, shouldBeActivated);
        }

        public PCTraitInstance RemoveTrait(string traitId)
        {
            return TraitsManager.TraitsHolder.RemoveTribeTrait(Tribe, traitId);
        }

        public void UpdateTribeTraitsInCitizens(List<PCCitizen> pool, bool activation)
        {
            // Grants every non-tribe-wide status to, or takes it from, each citizen in the pool,
            // with Distinct keeping a status listed twice from being applied twice.
            if (!GrantStatuses.IsNullOrEmpty())
            {
                foreach (var status in GrantStatuses.Distinct())
                {
                    if (status.IsTribeWide)
                    {
                        // Tribe-wide statuses are held by the tribe itself, so they are skipped
                        // here.
                        continue;
                    }

                    if (activation == true)
                    {
                        pool.ForEach(citizen =>
                        {
                            citizen.AddStatus(status.GetId(), -1, true);
                        });
                    }
                    else
                    {
                        pool.ForEach(citizen =>
                        {
                            citizen.RemoveStatus(status.GetId());
                        });
                    }
                }
            }

            // When activating for a pool as large as the whole tribe, terrain and
            // resource-consumption modifiers are skipped. Only the counts are compared, not which
            // citizens are in the pool.
            if (activation && Tribe.Citizens.Count() == pool.Count())
            {
                return;
            }

            if (!TerrainModifiers.IsNullOrEmpty())
            {
                ApplyTerrainModifiersToCitizenPool(pool, TerrainModifiers, activation);
            }

            if (ResourceConsumptionChanceByNeedID != null)
            {
                pool.ForEach(c => c.CitizenTraitsManager.AccumulateResourceConsumption(ResourceConsumptionChanceByNeedID, activation));
            }
        }

        public HashSet<PCTraitInstance> GetAllInfluencingTraitsInTribeAndItsCitizensByType(PCDataTraitsTuple.EFunctionalType functionalType, bool exceptHidden)
        {
            // Collecting into a set means a trait that affects both the tribe and one or more
            // citizens is returned once.
            var allTraits = new HashSet<PCTraitInstance>(GetAffectingTraitsByFunctionalType(functionalType, exceptHidden));
            allTraits.AddRange(Tribe.Citizens.SelectMany(c => c.CitizenTraitsManager.GetAffectingTraitsByFunctionalType(functionalType, exceptHidden)));
            return allTraits;
        }

        public override void RefreshGrantStatuses(PCCitizenStatusInstance statusInstance, bool activate, PCTraitInstance traitInstance)
        {
            base.RefreshGrantStatuses(statusInstance, activate, traitInstance);
            if (activate)
            {
                GrantStatuses.Add(statusInstance);
                // Tribe-wide statuses are held by the tribe's status manager with the granting
                // trait attached, and the others are given to each citizen.
                if (statusInstance.IsTribeWide)
                {
                    Tribe.TribeStatusManager.AddTribeStatus(statusInstance.GetId(), -1, traitInstance);
                }
                else
                {
                    Tribe.Citizens.ForEach(citizen =>
                    {
                        citizen.AddStatus(statusInstance.GetId(), -1, true);
                    });
                }
            }
            else if (GrantStatuses.Contains(statusInstance))
            {
                GrantStatuses.Remove(statusInstance);
                if (statusInstance.IsTribeWide)
                {
                    Tribe.TribeStatusManager.RemoveTribeStatus(statusInstance.GetId(), traitInstance);
                }
                else if (!HasGrantStatusWithId(statusInstance.GetId()))
                {
                    Tribe.Citizens.ForEach(citizen =>
                    {
                        citizen.RemoveStatus(statusInstance.GetId());
                    });
                }
            }
        }

        public void ModifyUnrestIncrease(float value, bool activate)
        {
            // Seeds the modifier with 1 before the first accumulation, then asks the tribe's
            // unrest to recalculate.
            if (!FloatModifiers.ContainsKey(ECitizenTribeModifiers.TribeUnrestRise))
            {
                FloatModifiers.Add(ECitizenTribeModifiers.TribeUnrestRise, 1f);
            }
            AccumulateFloatModifier(ECitizenTribeModifiers.TribeUnrestRise, value, activate);
            Tribe.TribeUnrest.RequestUnrestRecalculation();
        }

        public override void ModifyLogisticPointsOnTerrain(Dictionary<PCTileDefinitionInstance, float> modifiers, bool activate)
        {
            // The accumulated totals are stored on the tribe, while citizens receive only this
            // call's modifiers, so each citizen's own accumulation stays in step.
            AccumulateTerrainModifiers(modifiers, TerrainModifiers, activate);
            ApplyTerrainModifiersToCitizenPool(Tribe.Citizens, modifiers, activate);
        }

        private void ApplyTerrainModifiersToCitizenPool(List<PCCitizen> citizenPool, Dictionary<PCTileDefinitionInstance, float> modifiers, bool activate)
        {
            // Does nothing for a null or empty pool or modifier set.
            if (citizenPool.IsNullOrEmpty() || modifiers.IsNullOrEmpty())
            {
                return;
            }
            citizenPool.ForEach(c => c.CitizenTraitsManager.ModifyLogisticPointsOnTerrain(modifiers, activate));
        }

        public override void ModifyNeedValueChange(bool activate, string needId, int value)
        {
            base.ModifyNeedValueChange(activate, needId, value);

            foreach (PCCitizen citizen in Tribe.Citizens)
            {
                // Only citizens that actually have the need recalculate its value change.
                if (citizen.NeedManager.TryGetNeedInstanceByID(needId, out PCCitizenNeedInstance need))
                {
                    need.RecalculateNeedValueChange();
                }
            }
        }

        public override void ChangeDiseaseProgressRateModificator(int value, bool activate)
        {
            base.ChangeDiseaseProgressRateModificator(value, activate);

            foreach (PCCitizen citizen in Tribe.Citizens)
            {
                PCCitizenNeedInstance health = citizen.NeedManager.GetHealthNeed();
                // Citizens without a health need are skipped.
                if (health)
                {
                    health.RefreshAffectedNeeds();
                }
            }
        }

        public void BlockInBuildings(string[] buildingsIds, bool activate)
        {
            foreach (string id in buildingsIds)
            {
                if (activate)
                {
                    _BlockedInBuildings.Add(id);
                }
                else if (_BlockedInBuildings.Contains(id))
                {
                    _BlockedInBuildings.Remove(id);
                }
            }
            // The public set is rebuilt after every change, so callers never see the list's
            // duplicate entries, and the citizen manager is told about the new set.
            BlockedInBuildings = _BlockedInBuildings.ToHashSet();
            CitizenManager.InvokeTribeBuildingBlockageChange(Tribe, BlockedInBuildings);
        }

        public void SetNeedResourcesPriorityToHigh(string[] resourcesId, bool activate)
        {
            foreach (string id in resourcesId)
            {
                if (activate)
                {
                    _HighPriorityNeedResources.Add(id);
                }
                else if (_HighPriorityNeedResources.Contains(id))
                {
                    _HighPriorityNeedResources.Remove(id);
                }
            }
            // Rebuilds the read-only set from the list, which may hold the same id more than once.
            HighPriorityNeedResources = _HighPriorityNeedResources.ToHashSet();
        }

        public void ChangeFulfillmentLock(string[] fulfillmentIds, bool activate)
        {
            foreach (string id in fulfillmentIds)
            {
                if (activate)
                {
                    _FulfillmentLocks.Add(id);
                }
                else if (_FulfillmentLocks.Contains(id))
                {
                    _FulfillmentLocks.Remove(id);
                }
            }
            // Citizens receive only the ids changed in this call together with the flag, not the
            // resulting set.
            FulfillmentLocks = _FulfillmentLocks.ToHashSet();

            Tribe.Citizens.ForEach(citizen =>
            {
                citizen.NeedManager.UpdateFulfillmentsLock(fulfillmentIds, activate);
            });
        }

        public bool IsFulfillmentLocked(string fulfillmentId)
        {
            return FulfillmentLocks.Contains(fulfillmentId);
        }

        public void ModifyFulfillment(bool activate, string fulfillmentId, float modifier)
        {
            // Activation seeds a missing entry with 1, and deactivation of an id that has no entry
            // does nothing.
            if (activate)
            {
                if (!NeedChangeModifierByFulfillmentId.ContainsKey(fulfillmentId))
                {
                    NeedChangeModifierByFulfillmentId.Add(fulfillmentId, 1f);
                }
            }
            else if (!NeedChangeModifierByFulfillmentId.ContainsKey(fulfillmentId))
            {
                return;
            }

            float fulfillmentValue = NeedChangeModifierByFulfillmentId[fulfillmentId];
            PCTraitsManager.AccumulateFloatModifier(ref fulfillmentValue, modifier, activate);
            NeedChangeModifierByFulfillmentId[fulfillmentId] = fulfillmentValue;
        }

        public float GetNeedChangeModifierByFulfillmentId(string fulfillmentId)
        {
            float linearValue = NeedChangeModifierByFulfillmentId.TryGetValue(fulfillmentId, out var value) ? value : 1f;
            // Defaults to 1 for an unknown id and turns a negative total into 0, while positive
            // values pass through unchanged.
            return Mathf.Clamp(linearValue, 0f, linearValue);
        }

        public void ModifyStatusUnrestEffect(bool activate, string statusID, (int Offset, float Multiplier) values)
        {
            (int Offset, float Multiplier) newValue;
            if (activate)
            {
                if (!UnrestModificatorsByStatusID.ContainsKey(statusID))
                {
                    UnrestModificatorsByStatusID.Add(statusID, (0, 1f));
                }
                // The tuple is a value copy, so it is written back to the dictionary after being
                // changed.
                newValue = UnrestModificatorsByStatusID[statusID];
            }
            else if (UnrestModificatorsByStatusID.ContainsKey(statusID))
            {
                newValue = UnrestModificatorsByStatusID[statusID];
            }
            else
            {
                return;
            }

            if (activate)
            {
                // The offset is summed directly, e.g. activating (2, 1.5) on a new id gives offset
                // 2, and deactivating the same values brings it back to 0.
                newValue.Offset += values.Offset;
            }
            else
            {
                newValue.Offset -= values.Offset;
            }
            PCTraitsManager.AccumulateFloatModifier(ref newValue.Multiplier, values.Multiplier, activate);
            UnrestModificatorsByStatusID[statusID] = newValue;
            Tribe.TribeUnrest.RequestUnrestRecalculation();
        }

        public (int Offset, float Multiplier) GetUnrestModificatorsByStatusId(string statusID)
        {
            if (!UnrestModificatorsByStatusID.TryGetValue(statusID, out var result))
            {
                // An unknown status id gets the neutral pair of offset 0 and multiplier 1.
                return (0, 1);
            }
            return result;
        }

        public void ChangeInfluenceGainModificator(float value, bool activate)
        {
            if (!FloatModifiers.ContainsKey(ECitizenTribeModifiers.TribeInfluenceGain))
            {
                // Seeds the modifier with 1 before the first accumulation, then raises the
                // influence-gain event.
                FloatModifiers.Add(ECitizenTribeModifiers.TribeInfluenceGain, 1f);
            }
            AccumulateFloatModifier(ECitizenTribeModifiers.TribeInfluenceGain, value, activate);
            EventNonSerializedInfluenceGainChanged?.Invoke();
        }

        public void ChangeExperienceGainModifier(float value, bool activate)
        {
            // Seeds the modifier with 1 before the first accumulation, with no recalculation or
            // event afterwards.
            if (!FloatModifiers.ContainsKey(ECitizenTribeModifiers.TribeExperienceGain))
            {
                FloatModifiers.Add(ECitizenTribeModifiers.TribeExperienceGain, 1f);
            }
            AccumulateFloatModifier(ECitizenTribeModifiers.TribeExperienceGain, value, activate);
        }

        public void ModifyRelationChange(float[] values, bool activate, PCDataTraitsTuple.EScale traitScale, ECitizenTribeModifiers relationModifierType)
        {
            // Only the two relation-change modifier types are handled, and any other type returns
            // without changes.
            if (relationModifierType != ECitizenTribeModifiers.TribeRelationChange
                && relationModifierType != ECitizenTribeModifiers.TribeRelationChangeByBrackets)
            {
                return;
            }

            if (!FloatArrayModifiers.ContainsKey(relationModifierType))
            {
                // A new array is sized from the change brackets for TribeRelationChange and from
                // the level brackets for the by-brackets type.
                float[] blankArray = new float[relationModifierType == ECitizenTribeModifiers.TribeRelationChange
                    ? Defaults.Data.ModifyRelationChangeTraitBrackets.Length
                    : Defaults.Data.ModifyRelationLevelTraitBrackets.Length];
                FloatArrayModifiers.Add(relationModifierType, blankArray);
            }
            float increment = 0;
            int increasedIndex = 0;
            foreach (float newValue in values)
            {
                // Values are added index by index and negated on deactivation, and community-scale
                // traits count half, e.g. values [4, -2] deactivated at community scale add -2 and
                // +1.
                increment = activate ? newValue : -newValue;
                if (traitScale == PCDataTraitsTuple.EScale.Community)
                {
                    increment *= 0.5f;
                }
                FloatArrayModifiers[relationModifierType][increasedIndex++] += increment;
            }

            // Every relation of the tribe is then asked to recount its change.
            Tribe.GetRelations().ForEach(relation =>
            {
                relation.Value.RequestRelationChangeRecount();
            });
        }

        public float GetRelationChangeModifier(float value, ECitizenTribeModifiers relationModifierType)
        {
            // Passes null when no trait has touched this modifier type.
            float[] relationValues = FloatArrayModifiers.TryGetValue(relationModifierType, out var modifierValues) ? modifierValues : null;
            return Defaults.GetRelationChangeTraitModifier(value, relationModifierType, relationValues);
        }

        public override void ModifyNeedResourceChance(bool activate, string[] needsID, Dictionary<string, int> resourcesId, float[] chances)
        {
            base.ModifyNeedResourceChance(activate, needsID, resourcesId, chances);

            Tribe.Citizens.ForEach(c =>
            {
                c.CitizenTraitsManager.ModifyNeedResourceChance(activate, needsID, resourcesId, chances);
            });
        }

        public void ModifyNeedResourceAmount(bool activate, PCTraitInstanceModifyNeedResourceAmount trait)
        {
            if (activate)
            {
                // A trait already listed is already in the cache, so it is not counted twice.
                if (ModifyNeedResourceAmountTraits.Contains(trait))
                {
                    return;
                }
                ModifyNeedResourceAmountTraits.Add(trait);
            }
            else
            {
                ModifyNeedResourceAmountTraits.Remove(trait);
            }
            CacheModifiedResources(activate, trait);
        }

        private void CacheModifiedResources()
        {
            // Rebuilds the cache from scratch by adding each listed trait's contribution again.
            CachedCollectionOfModifiedResources.Clear();
            foreach (PCTraitInstanceModifyNeedResourceAmount trait in ModifyNeedResourceAmountTraits)
            {
                CacheModifiedResources(true, trait);
            }
        }

        private void CacheModifiedResources(bool active, PCTraitInstanceModifyNeedResourceAmount trait)
        {
            // Flattens every entry of the trait's NeedByData values, and each resource gains or
            // loses Item1 times Item2, e.g. 2 and 0.5 add 1.
            foreach (var kvp in trait.NeedByData.Select(data => data.Value).SelectMany(data => data).ToList())
            {
                if (!CachedCollectionOfModifiedResources.ContainsKey(kvp.Key))
                {
                    CachedCollectionOfModifiedResources.Add(kvp.Key, 0f);
                }
                float modifiedValue = kvp.Value.Item1 * kvp.Value.Item2;
                CachedCollectionOfModifiedResources[kvp.Key] += active ? modifiedValue : -modifiedValue;
            }
        }

        public float GetCacheValueByResource(string rscId)
        {
            if (!CachedCollectionOfModifiedResources.TryGetValue(rscId, out var cachedValue))
            {
                // A resource no trait has touched reads as 0.
                return 0;
            }
            return cachedValue;
        }

        public void OnGameLoaded()
        {
            // The JsonIgnore sets and the cache are rebuilt from the serialized data after a load.
            FulfillmentLocks = _FulfillmentLocks.ToHashSet();
            BlockedInBuildings = _BlockedInBuildings.ToHashSet();
            HighPriorityNeedResources = _HighPriorityNeedResources.ToHashSet();
            CacheModifiedResources();
        }
    }
}
