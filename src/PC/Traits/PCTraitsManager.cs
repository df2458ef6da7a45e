/*
 * Holds and drives the runtime trait data kept in RuntimeState. Initialize creates one PCTrait per
 * trait asset, skipping repeated IDs, and also creates the trait conditions manager and traits
 * holder. LateInitialize then initializes that conditions manager, so it must run after
 * Initialize. CreateTraitInstance builds an instance class chosen by the trait's functional type,
 * records it, and indexes it by building ID when one of its conditions depends on owning a
 * building. UpdateActiveTraits keeps the per-type active lists that the query methods read and
 * raises the state's change event. Activation calls reach only traits without a parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using Newtonsoft.Json;
using PC.Conditions;
using Sirenix.Utilities;
using UnityEngine;
using Zenject;
using IXRANEX;

namespace PC.Traits
{
    /// <summary>
    /// Per-run data lives in RuntimeState. TraitConditionsManager and TraitsHolder read through to
    /// the objects Initialize stored there.
    /// </summary>
    [CreateAssetMenu(fileName = "PCTraitsManager", menuName = "PC/Traits/TraitsManager")]
    public class PCTraitsManager : PCManagerWithState<PCTraitsState>, ITraitsManager, IModableManager
    {
        [SerializeField] private PCTraitsAssetSet TraitsAssetSet;

        public PCTraitsAssetSet TraitsSet
        {
            get { return TraitsAssetSet; }
        }

        public override List<VMAbstractAssetSet> GetAssetSets()
        {
            return new List<VMAbstractAssetSet>
            {
                TraitsSet
            };
        }

        public Sprite HiddenIcon;

        /// <summary>
        /// TraitsById is keyed by the asset ID. A second asset with an ID already present logs a
        /// warning and is skipped, so the first asset wins.
        /// </summary>
        public void Initialize()
        {
            RuntimeState.Initialize();

            foreach (var traitAsset in TraitsAssetSet.GetAssets())
            {
                if (RuntimeState.TraitsById.ContainsKey(traitAsset.Data.ID))
                {
                    Debug.LogWarning("Trait with id: " + traitAsset.Data.ID + " already exist!");
                    continue;
                }

                // Each trait is created through GenericFactory with RuntimeState as its parent,
                // then initialized from its asset before it is registered.
                PCTrait trait = GenericFactory.Create<PCTrait>(RuntimeState, "Traits");
                trait.Initialize(traitAsset);
                RuntimeState.TraitsById.Add(trait.GetId(), trait);
            }

            var conditionsManager = GenericFactory.Create<PCTraitConditionsManager>(RuntimeState);
            conditionsManager.name = "TraitConditionsManager";
            RuntimeState.TraitConditionsManager = conditionsManager;

            var traitsHolder = GenericFactory.Create<PCTraitsHolder>(RuntimeState);
            traitsHolder.name = "TraitsHolder";
            RuntimeState.TraitsHolder = traitsHolder;
        }

        public PCTraitConditionsManager TraitConditionsManager
        {
            get { return RuntimeState.TraitConditionsManager; }
        }

        public PCTraitsHolder TraitsHolder
        {
            get { return RuntimeState.TraitsHolder; }
        }

        /// <summary>
        /// Depends on the conditions manager that Initialize created, so Initialize must run first.
        /// </summary>
        public void LateInitialize()
        {
            RuntimeState.TraitConditionsManager.Initialize();
        }

        /// <summary>
        /// MethodInfo for the factory's Create(VMSerializableScriptableObject, string). It is
        /// looked up on the first CreateTraitInstance call and reused afterwards.
        /// </summary>
        private MethodInfo InstanceCreateMethod;

        public PCTraitInstance CreateTraitInstance(VMSerializableScriptableObject parent, PCTrait trait,
            ETraitActivatorType activatorType, string activatorID)
        {
            PCTraitInstance result = null;
            // The class name comes from the functional type: AddMode resolves to
            // "PC.Traits.PCTraitInstanceAddMode". Each functional type therefore needs a class
            // with that exact name. If none exists, GetType returns null and MakeGenericMethod
            // throws.
            Type instanceType = Type.GetType("PC.Traits.PCTraitInstance" + trait.FunctionalType.ToString());
            if (InstanceCreateMethod == null)
            {
                InstanceCreateMethod = typeof(VMSerializableScriptableObject.VMGenericFactory)
                    .GetMethod("Create", new System.Type[]
                    {
                        typeof(VMSerializableScriptableObject), typeof(string)
                    });
            }

            // Closes the cached generic Create over the resolved type and invokes it on
            // GenericFactory, giving the instance the caller's parent.
            result = (PCTraitInstance)InstanceCreateMethod.MakeGenericMethod(instanceType)
                .Invoke(GenericFactory, new object[]
                {
                    parent, "Traits"
                });
            result.Initialize(trait, activatorType, activatorID);
            RuntimeState.TraitsInstances.Add(result);

            // Every condition that IsActivatedByBuilding accepts files the instance under the
            // building ID in ValuesBeforeOperator[0]. The first instance for a building creates
            // the list and later ones append, so one instance can appear under several buildings.
            foreach (PCConditionDescription conditionDescription in result.Trait.Asset.ConditionDescriptionsReadOnly)
            {
                if (IsActivatedByBuilding(conditionDescription))
                {
                    if (!RuntimeState.TraitsActivatedByBuilding.ContainsKey(conditionDescription.ValuesBeforeOperator[0]))
                    {
                        RuntimeState.TraitsActivatedByBuilding.Add(conditionDescription.ValuesBeforeOperator[0],
                            new List<PCTraitInstance>
                            {
                                result
                            });
                        // Skips the append below, which would otherwise put the instance into the
                        // new list a second time.
                        continue;
                    }

                    RuntimeState.TraitsActivatedByBuilding[conditionDescription.ValuesBeforeOperator[0]].Add(result);
                }
            }

            return result;
        }

        /// <summary>
        /// Creates the list for a functional type on first use. Each activation adds one entry and
        /// each deactivation removes one, so the list follows paired calls. The change event fires
        /// on every call, even when Remove found nothing.
        /// </summary>
        public void UpdateActiveTraits(PCTraitInstance trait, bool active)
        {
            if (!GetActivatedTraits().ContainsKey(trait.FunctionalType))
            {
                GetActivatedTraits().Add(trait.FunctionalType, new List<PCTraitInstance>());
            }

            if (active)
            {
                GetActivatedTraits()[trait.FunctionalType].Add(trait);
            }
            else
            {
                GetActivatedTraits()[trait.FunctionalType].Remove(trait);
            }

            GetState().InvokeEventActiveTraitsChanged(trait, active);
        }

        /// <summary>
        /// Returns the live dictionary from the state, and callers such as UpdateActiveTraits
        /// change it in place.
        /// </summary>
        public Dictionary<PCDataTraitsTuple.EFunctionalType, List<PCTraitInstance>> GetActivatedTraits()
        {
            return GetState().ActivatedTraitsByType;
        }

        /// <summary>
        /// With excludeChildTraits set, a trait that has a parent makes the method return false.
        /// The out parameter still holds that trait.
        /// </summary>
        public bool TryGetTraitById(string id, out PCTrait trait, bool excludeChildTraits = false)
        {
            return RuntimeState.TraitsById.TryGetValue(id, out trait) &&
                   (!excludeChildTraits || !trait.HasParent());
        }

        /// <summary>
        /// A type with no entry yields a new empty list. Without exceptHidden the stored list
        /// itself is returned; with it, a filtered copy is returned.
        /// </summary>
        [CanBeNull]
        public List<PCTraitInstance> GetActivatedTraitsByType(PCDataTraitsTuple.EFunctionalType type,
            bool exceptHidden = false)
        {
            GetActivatedTraits().TryGetValue(type, out List<PCTraitInstance> res);
            if (exceptHidden && res != null)
            {
                res = res.Where(t => !t.IsHidden).ToList();
            }

            return res ?? new List<PCTraitInstance>();
        }

        [CanBeNull]
        public List<PCTraitInstance> GetActivatedTraitsByTypes(List<PCDataTraitsTuple.EFunctionalType> types,
            bool exceptHidden = false)
        {
            // Concatenates the per-type results, so a type repeated in types repeats its
            // instances.
            List<PCTraitInstance> res = new List<PCTraitInstance>();
            foreach (PCDataTraitsTuple.EFunctionalType functionalType in types)
            {
                res.AddRange(GetActivatedTraitsByType(functionalType, exceptHidden));
            }

            return res;
        }

        public bool HasActiveTraitWithType(PCDataTraitsTuple.EFunctionalType type)
        {
            return GetActivatedTraitsByType(type)
                .Any();
        }

        /// <summary>
        /// Only PCTraitInstanceModifyBuildingFeature instances are matched, by comparing the IDs of
        /// their affected buildings. With onlyActiveTraits the candidates come from all active
        /// lists flattened; otherwise every created instance is a candidate.
        /// </summary>
        public List<PCTraitInstance> GetTraitsAffectingBuildingWithId(string buildingId, bool onlyActiveTraits = false)
        {
            IEnumerable<PCTraitInstance> activeTraits = onlyActiveTraits
                ? GetActivatedTraits().SelectMany(t => t.Value)
                : RuntimeState.TraitsInstances;

            return activeTraits?.Where(t =>
                t is PCTraitInstanceModifyBuildingFeature modifyBuildingFeatureTrait &&
                modifyBuildingFeatureTrait.GetAffectedBuildings().Any(b => b.GetId() == buildingId)).ToList();
        }

        /// <summary>
        /// Missing or destroyed traits are ignored, and so are traits that have a parent.
        /// </summary>
        public void ActivateTrait(PCTraitInstance trait)
        {
            if (trait && !trait.HasParent())
            {
                trait.Activate();
            }
        }

        public void ActivateTraits(List<PCTraitInstance> traitsList)
        {
            if (traitsList.IsNullOrEmpty())
            {
                return;
            }

            traitsList.ForEach(ActivateTrait);
        }

        public void DeactivateTrait(PCTraitInstance trait)
        {
            if (trait && !trait.HasParent())
            {
                trait.Deactivate();
            }
        }

        public void DeactivateTraits(List<PCTraitInstance> traitsList)
        {
            if (traitsList.IsNullOrEmpty())
            {
                return;
            }

            traitsList.ForEach(DeactivateTrait);
        }

        /// <summary>
        /// Modifiers combine by multiplication. Activating 1.2 on a modifier of 1 gives 1.2, and
        /// deactivating it divides back to 1. When the modifier already equals baseValue,
        /// deactivation leaves it unchanged.
        /// </summary>
        public static void AccumulateFloatModifier(ref float modifier, float value, bool activate, float baseValue = 1)
        {
            if (activate)
            {
                modifier *= value; // Add
            }
            else
            {
                if (modifier != baseValue)
                {
                    modifier /= value; // Subtract
                }
            }
        }

        /// <summary>
        /// Only "has_building" conditions whose first value after the operator parses as an int can
        /// qualify. Any value above 1 qualifies whatever the operator. For smaller values, Equal
        /// and LesserOrEqual qualify only when the value is nonzero: "== 1" does, "== 0" and "&lt;=
        /// 0" do not. Unequal, Greater and GreaterOrEqual always qualify, and any other operator
        /// does not.
        /// </summary>
        private bool IsActivatedByBuilding(PCConditionDescription condition)
        {
            if (condition.ConditionType != "has_building")
            {
                return false;
            }

            int value;
            if (!int.TryParse(condition.ValuesAfterOperator[0], out value))
            {
                return false;
            }

            if (value > 1)
            {
                return true;
            }

            switch (condition.Operator)
            {
                case PCCondition.EOperator.Equal:
                case PCCondition.EOperator.LesserOrEqual:
                    return value != 0;
                case PCCondition.EOperator.Unequal:
                case PCCondition.EOperator.Greater:
                case PCCondition.EOperator.GreaterOrEqual:
                    return true;
                default:
                    return false;
            }
        }

        public void RefreshTraits()
        {
            // Refreshes using the default refresh tuple built for the trait set's worksheet name.
            RefreshAssetSet(this.GetDefaultRefreshTuple(this.TraitsAssetSet.Data.WorksheetName));
        }

        public void RefreshAssetSet(List<Tuple<string, bool>> fileNamesWithIsAdditive)
        {
            bool isAdditive;
            // Refreshes only when an asset set is assigned and ShouldRefreshAssetSet accepts its
            // worksheet. That call also reports whether the refresh is additive.
            if (TraitsAssetSet &&
                this.ShouldRefreshAssetSet(fileNamesWithIsAdditive, this.TraitsAssetSet.Data.WorksheetName,
                    out isAdditive))
            {
                if (this.TraitsAssetSet.RefreshDataSetWithAssets(isAdditive))
                {
                    Debug.Log("Refresh successful!!!");
                }
            }
        }

        /// <summary>
        /// A null instance gives an empty list. Otherwise the result is the buildings of the first
        /// unlocker that CheckTraitForBuildingUnlocks finds.
        /// </summary>
        public List<PCBuilding> GatherUnlockedBuildingsFromTrait(PCTraitInstance traitInstance)
        {
            if (traitInstance == null)
            {
                return new List<PCBuilding>();
            }

            PCTraitBuildingContentUnlocker unlockerFound = CheckTraitForBuildingUnlocks(traitInstance);
            if (unlockerFound) return unlockerFound.ProvideBuildingUnlocksByID.Values.ToList();

            return new List<PCBuilding>();
        }

        /// <summary>
        /// Searches depth-first. It returns the object itself when it is an unlocker, otherwise the
        /// first unlocker found in its children's subtrees, or null if there is none. It reads
        /// Children without a null check, and GatherUnlockedBuildingsFromTrait tests for null
        /// before calling it.
        /// </summary>
        public PCTraitBuildingContentUnlocker CheckTraitForBuildingUnlocks(VMScriptableObject traitInstance)
        {
            if (traitInstance is PCTraitBuildingContentUnlocker unlocker)
            {
                return unlocker;
            }

            foreach (VMScriptableObject child in traitInstance.Children)
            {
                PCTraitBuildingContentUnlocker childCheckResult = CheckTraitForBuildingUnlocks(child);
                if (childCheckResult)
                {
                    return childCheckResult;
                }
            }

            return null;
        }
    }
}
