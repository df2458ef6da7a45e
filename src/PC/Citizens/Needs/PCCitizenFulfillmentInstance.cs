/*
 * Represents one fulfillment of a citizen need: it holds the fulfillment's data asset, the bonus
 * each building mode grants it, and its resource cost, and it decides whether a citizen may use it
 * at a given structure. Initialize must run first, after injection. It binds the asset, collects
 * per-mode bonuses, groups them by bonus, and builds ResourcesRequirement with a difficulty
 * multiplier. CheckConditions gates on schedule phase, building, cluster, tribe and lock rules.
 * The reserve, check and consume methods draw either on global storage through the resource
 * manager or on the building's local supply, as HasAccessToGlobalStorage decides.
 * ExecuteNeedsChanges applies need deltas and then triggers extra trait-driven resource
 * consumption.
 */
using Newtonsoft.Json;
using PC.Buildings;
using PC.Scenarios;
using PC.Traits;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Citizens.Needs
{
    public class PCCitizenFulfillmentInstance : VMSerializableScriptableObject
    {
        /// <summary>
        /// Zenject fills these injected fields, so they stay null until the instance has been
        /// injected, and Initialize and every check depend on them.
        /// </summary>
        [Inject] private PCResourceManager ResourceManager;
        [Inject] private PCResourceSet.Factory ResourceSetFactory;
        [Inject] private PCCitizenScheduleManager ScheduleManager;
        [Inject] private PCTraitsManager TraitsManager;
        [Inject] private PCCitizenManager CitizenManager;
        [Inject] private PCCitizenNeedsDataManager NeedsDataManager;
        [Inject] private PCScenarioManager ScenarioManager;

        /// <summary>
        /// Only building modes whose data lists this fulfillment's ID get an entry; the value is
        /// that mode's bonus. Dictionary.Add throws if the same mode appears twice in the list
        /// given to Initialize.
        /// </summary>
        [SerializeField]
        private Dictionary<PCBuildingModeInstance, int> _BuildingModeToBonus = new Dictionary<PCBuildingModeInstance, int>();
        public IReadOnlyDictionary<PCBuildingModeInstance, int> BuildingModeToBonus { get => this._BuildingModeToBonus; }
        /// <summary>
        /// Derived view that is not written to JSON, so it is rebuilt on load. Groups are sorted by
        /// descending bonus; for example {A:3, B:1, C:3} becomes [[A, C], [B]].
        /// </summary>
        [JsonIgnore]
        public List<List<KeyValuePair<PCBuildingModeInstance, int>>> BuildingModesByNeedBonuses { get; private set; }

        /// <summary>
        /// DataAsset is null until Initialize assigns it, so Data and GetCategory cannot be used
        /// before then.
        /// </summary>
        public PCDataActivitiesFulfillmentsTuple Data { get => this.DataAsset.Data; }
        [field: SerializeField] public PCCitizenActivitiesFulfillmentAsset DataAsset { get; private set; }
        [field: SerializeField] public PCResourceSet ResourcesRequirement { get; private set; }

        /// <summary>
        /// CheckConditions sets the ref argument only to Phase, and only on phase rejections; on
        /// every other outcome it keeps the caller's value.
        /// </summary>
        public enum CheckFailureCause { Undefined, Phase }

        public PCDataActivitiesFulfillmentsTuple.ECategory GetCategory() => this.Data.Category;

        public void Initialize(PCCitizenActivitiesFulfillmentAsset asset, List<PCBuildingModeInstance> buildingModes)
        {
            this.DataAsset = asset;
            this.name = this.Data.ID;

            foreach (var buildingMode in buildingModes)
            {
                // Only the first NeedFulfillment entry matching this ID counts; its Item2 is the
                // bonus stored for the mode.
                var needFulfillment = buildingMode.Asset.Data.NeedFulfillment.FirstOrDefault(f => f.Item1 == this.Data.ID);

                if (needFulfillment != null)
                    this._BuildingModeToBonus.Add(buildingMode, needFulfillment.Item2);
            }

            // Must run after the dictionary is filled, because the grouped view is built from it.
            this.RefreshBuildingModesByNeedBonuses();

            // The requirement set has to exist before the split below can fill it.
            this.ResourcesRequirement = this.ResourceSetFactory.Create(this);
            // The multiplier is picked from the current difficulty's bracket for the
            // GoodsConsumption category, using this fulfillment's own multiplicator data.
            var multiplier = this.ScenarioManager.GetState().DifficultyLevel.SelectBracketValueForCategory(DifficultyLevel.CategoryType.GoodsConsumption, this.Data.DifficultyLvlResourcesMultiplicator);
            // Fills ResourcesRequirement from the data's resource list with that multiplier; null
            // is passed as the other set.
            PCResourceSet.SplitResourcesListBetweenSets(this.Data.Resources, null, this.ResourcesRequirement, multiplier);
        }

        /// <summary>
        /// A null structure always fails. The optional slots argument is only consulted for Work
        /// activities.
        /// </summary>
        public bool CheckConditions(PCCitizenActivityInstance activity, PCStructureInstance structureInstance, PCCitizen targetCitizen, ref CheckFailureCause checkFailureCause, PCStructureContentUsageSlots usageSlotsSyncCompare = null)
        {
            if (structureInstance == null)
                return false;

            var traveler = targetCitizen.LiveInTravelerResidence;

            // The building checks run first; because of && the lock checks run only when the
            // building passes.
            bool CheckAllConditions() => CheckBuildingUsingConditions() && CheckFulfillmentLocks();

            // Any one of three locks blocks the fulfillment: a tribe-trait lock, a dislike from
            // tribe ideology, or a pending leisure lock on the citizen.
            bool CheckFulfillmentLocks()
            {
                if (targetCitizen.Tribe.TribeTraitsManager.IsFulfillmentLocked(this.Data.ID)) // Fulfillment not enabled
                    return false;

                if (targetCitizen.Tribe.IsFulfillmentDisliked(this.Data.ID)) // Fulfillment disliked by tribe ideology
                    return false;

                if (targetCitizen.NeedManager.LeisureFulfillmentLockTickEvents.ContainsKey(this.Data.ID)) // Fulfillment locked by citizen
                    return false;

                return true;
            };

            bool CheckBuildingUsingConditions()
            {
                PCBuildingInstance buildingInstance;
                // When the structure holds a construction command, the building it points to
                // through ExistitngInstance is checked instead. With neither present the check
                // fails.
                if ((buildingInstance = structureInstance.GetStructureContent() as PCBuildingInstance) == null)
                {
                    if (!((structureInstance.GetStructureContent() as PCConstructionCommand)?.ExistitngInstance is PCBuildingInstance cachedBuildingInstance))
                        return false;
                    else
                        buildingInstance = cachedBuildingInstance;
                }

                // The building must be in the citizen's cluster. A citizen with no cluster manager
                // fails this check.
                if (targetCitizen.ClusterCitizenManager == null || buildingInstance.ClusterInfo.Cluster != targetCitizen.ClusterCitizenManager.Cluster)
                    return false;

                // Travelers, citizens living in a traveler residence, and buildings running a
                // scavenger camp are all excluded.
                if ((targetCitizen.IsTraveler || buildingInstance.ActiveFunction is PCBuildingFunctionScavengerCamp) || traveler)
                    return false;

                if (!this.CheckResourcePriorityCondition(buildingInstance, targetCitizen))
                    return false;

                // Warehouses skip the tribe filter. Other buildings whose function provides one
                // must allow the citizen's tribe.
                if (!buildingInstance.Building.IsWarehouse())
                    if (buildingInstance.ActiveFunction is IPCBuildingCitizenTribeFilterHandlerProvider buildingCitizenTribeFilter && !buildingCitizenTribeFilter.GetCitizenTribeFilterHandler().CitizenTribeFilter.IsTribeAllowed(targetCitizen.Tribe))
                        return false;

                // A citizen already using a slot passes even when the building is full, so a
                // re-check does not evict them.
                return this.CheckResourceCondition(buildingInstance)
                        && (buildingInstance.GetUsageSlots().HasFreeSlot() || buildingInstance.GetUsageSlots().ContainsActiveUser(targetCitizen));
            };

            // NotWork is blocked in Phase_Work, Default in Phase_Rest, and Leisure outside
            // Phase_Leisure. Emergency has no phase check. Unknown types only check locks.
            switch (activity.Asset.Data.Type)
            {
                case PCDataCitizenActivitiesTuple.EType.NotWork:
                    if (this.ScheduleManager.Phase == "Phase_Work")
                    {
                        checkFailureCause = CheckFailureCause.Phase;
                        return false;
                    }
                    return CheckAllConditions();

                case PCDataCitizenActivitiesTuple.EType.Default:
                    if (this.ScheduleManager.Phase == "Phase_Rest")
                    {
                        checkFailureCause = CheckFailureCause.Phase;
                        return false;
                    }
                    return CheckAllConditions();

                case PCDataCitizenActivitiesTuple.EType.Leisure:
                    if (this.ScheduleManager.Phase != "Phase_Leisure")
                    {
                        checkFailureCause = CheckFailureCause.Phase;
                        return false;
                    }
                    return CheckAllConditions();

                case PCDataCitizenActivitiesTuple.EType.Emergency:
                    return CheckAllConditions();

                case PCDataCitizenActivitiesTuple.EType.Work:
                    // Outside Phase_Work the citizen needs a workplace, plus an emergency shift, a
                    // traveler residence, or a workplace that ignores phases. This rejection
                    // leaves checkFailureCause unchanged.
                    if (this.ScheduleManager.Phase != "Phase_Work" && (targetCitizen.Workplace == null || !(targetCitizen.Workplace.IsEmergencyShiftActive || traveler || targetCitizen.Workplace.IgnorePhases)))
                    {
                        return false;
                    }
                    // Work skips the building checks. When a slots object is given, it must match
                    // the citizen's workplace slots.
                    if (usageSlotsSyncCompare == null || targetCitizen.Workplace?.GetUsageSlots() == usageSlotsSyncCompare)
                    {
                        return CheckFulfillmentLocks();
                    }
                    return false;

                case PCDataCitizenActivitiesTuple.EType.Rest:
                    // The designated rest activity is allowed only at the citizen's own residence
                    // building. A traveler-residence citizen additionally must have no workplace.
                    // Other rest activities need Phase_Rest and the full checks.
                    if (activity.Asset == this.NeedsDataManager.ActivityAssetSet.RestActivityAsset)
                    {
                        if (structureInstance.GetStructureContent() == targetCitizen.Residence?.RootFunction.BuildingInstance && (!traveler || !targetCitizen.HasAnyWorkplace))
                        {
                            return CheckFulfillmentLocks();
                        }
                        return false;
                    }
                    else
                    {
                        if (this.ScheduleManager.Phase != "Phase_Rest")
                        {
                            checkFailureCause = CheckFailureCause.Phase;
                            return false;
                        }
                        return CheckAllConditions();
                    }

                default:
                    return CheckFulfillmentLocks();
            }
        }

        /// <summary>
        /// Passes at once when there is no cost or no trait of the SetNeedResourcesPriorityToHigh
        /// type is active. Otherwise, for each resource this tribe does not prioritise, enough
        /// stock must remain for all citizens of the tribes that do. With 10 such citizens, global
        /// 8 plus local 3 gives 11 and passes, while 7 plus 3 fails.
        /// </summary>
        private bool CheckResourcePriorityCondition(PCBuildingInstance buildingInstance, PCCitizen targetCitizen)
        {
            if (this.ResourcesRequirement.ValueByResource.Count == 0 || !this.TraitsManager.HasActiveTraitWithType(PCDataTraitsTuple.EFunctionalType.SetNeedResourcesPriorityToHigh))
                return true;

            foreach (var resource in this.ResourcesRequirement.ValueByResource.Keys)
            {
                if (!targetCitizen.Tribe.TribeTraitsManager.HighPriorityNeedResources.Contains(resource.GetId()))
                {
                    var greatestNumber = this.CitizenManager.GetActiveTribesWithHighPrioByResourceId(resource.GetId()).Sum(tribe => tribe.Citizens.Count);
                    // No active tribe prioritises this resource, so it places no limit.
                    if (greatestNumber == 0)
                        continue;

                    var globalResourceValue = this.ResourceManager.GetResourceAmount(resource.GetId());
                    if (HasAccessToGlobalStorage(buildingInstance))
                    {
                        // The comparison is strict: a global amount equal to the prioritised
                        // citizen count still fails.
                        if (globalResourceValue > greatestNumber)
                            continue;
                        return false;
                    }
                    else
                    {
                        if (globalResourceValue + buildingInstance.GetStructureInstance().GetStructureResourceManager().SupplyManager.GetSupplyByResource(resource).SupplyAmountWithoutReserved <= greatestNumber)
                            return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Can be null if has global access. 
        /// </summary>
        private bool CheckResourceCondition(PCBuildingInstance buildingInstance)
        {
            if (this.ResourcesRequirement.ValueByResource.Count == 0)
                return true;

            if (buildingInstance == null || HasAccessToGlobalStorage(buildingInstance))
                return this.ResourceManager.HaveResources(this.ResourcesRequirement);

            return buildingInstance.GetStructureInstance().GetStructureResourceManager().SupplyManager.ContainsResources(this.ResourcesRequirement);
        }

        /// <summary>
        /// Not for execution, for planning!
        /// </summary>
        public bool CheckResourceCondition(PCResourceSet resourceSet)
        {
            if (this.ResourcesRequirement.ValueByResource.Count == 0) //has no costs!
                return true;

            foreach (var consumption in this.ResourcesRequirement.ValueByResource)
            {
                if (resourceSet.TryGetResourceValue(consumption.Key) < consumption.Value)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// For planning and execution!
        /// </summary>
        public bool ConsumeResources(PCResourceSet resourceSet)
        {
            if (this.ResourcesRequirement.ValueByResource.Count == 0) //has no costs!
                return true;

            if (!this.CheckResourceCondition(resourceSet))
                return false;
            resourceSet.SubFromAnother(this.ResourcesRequirement, 1);

            return true;
        }

        /// <summary>
        /// Used along with Activity planning AddResourcesToPlan
        /// </summary>
        public bool ConsumeResources(PCStructureInstance structureInstance) => ConsumeResources(structureInstance, false);

        /// <summary>
        /// Always charges global storage, with no building involved.
        /// </summary>
        public bool ConsumeResources() => ConsumeResources(null, true);

        /// <summary>
        /// The building is resolved the same way as in CheckConditions, including the
        /// construction-command fallback.
        /// </summary>
        private bool ConsumeResources(PCStructureInstance structureInstance, bool forceUseGlobalResources)
        {
            if (this.ResourcesRequirement.ValueByResource.Count == 0) //has no costs!
                return true;

            var buildingInstance = structureInstance != null ? structureInstance.GetStructureContent() as PCBuildingInstance : null;
            if (structureInstance != null && buildingInstance == null)
                buildingInstance = (structureInstance.GetStructureContent() as PCConstructionCommand)?.ExistitngInstance as PCBuildingInstance;

            // When not forced and no building resolves, it reports success without consuming
            // anything.
            if (!forceUseGlobalResources && !buildingInstance) //Trader has no buildingInstance
                return true;

            // In forced mode buildingInstance is null, so this check runs against global storage.
            if (!this.CheckResourceCondition(buildingInstance))
                return false;

            // The global take is tagged with the Consumption source type and "Citizen".
            if (forceUseGlobalResources || HasAccessToGlobalStorage(buildingInstance))
                this.ResourceManager.TakeResources(this.ResourcesRequirement, new System.Tuple<string, string>(EResourceChangeSourceType.Consumption.ToString(), "Citizen"));
            else
                structureInstance.GetStructureResourceManager().SupplyManager.TryUseSupplies(this.ResourcesRequirement, buildingInstance.ActiveFunction is IPCBuildingFunctionModuleStockProvider);
            return true;
        }

        /// <summary>
        /// Global access comes from the building's own flag, or from a shelter citizen-holder
        /// function that is not also a stock provider.
        /// </summary>
        private bool HasAccessToGlobalStorage(PCBuildingInstance buildingInstance) => buildingInstance.HasAccessToGlobalStorage || (buildingInstance.ActiveFunction is IPCBuildingFunctionModuleShelterCitizensHolderProvider && buildingInstance.ActiveFunction is not IPCBuildingFunctionModuleStockProvider);

        /// <summary>
        /// Uses the same storage routing as consumption. Passing reserve false undoes a
        /// reservation, so calls should be paired with the same structure to hit the same store.
        /// The structure must not be null, and nothing happens when no building resolves.
        /// </summary>
        public void ReserveResources(PCStructureInstance structureInstance, bool reserve = true)
        {
            if (this.ResourcesRequirement.ValueByResource.Count == 0) //has no costs!
                return;

            var buildingInstance = structureInstance.GetStructureContent() as PCBuildingInstance;
            if (buildingInstance == null)
                buildingInstance = (structureInstance.GetStructureContent() as PCConstructionCommand)?.ExistitngInstance as PCBuildingInstance;

            if (buildingInstance == null)
                return;

            if (HasAccessToGlobalStorage(buildingInstance))
            {
                if (reserve)
                    this.ResourceManager.ReserveResources(this.ResourcesRequirement);
                else
                    this.ResourceManager.UnreserveResources(this.ResourcesRequirement);
            }
            else
            {
                if (reserve)
                    structureInstance.GetStructureResourceManager().SupplyManager.ReserveResources(this.ResourcesRequirement);
                else
                    structureInstance.GetStructureResourceManager().SupplyManager.UnreserveResources(this.ResourcesRequirement);
            }
        }

        /// <summary>
        /// Need IDs unknown to the needs data only log a warning. Needs the citizen lacks are
        /// skipped.
        /// </summary>
        public void ExecuteNeedsChanges(PCCitizen target, int buildingBonus = 0)
        {
            foreach (PCDataActivitiesFulfillmentsTuple.NeedsChangeTuple needChange in this.Data.NeedsChange)
            {
                if (!this.NeedsDataManager.GetState().NeedsAssetsByID.ContainsKey(needChange.Item1))
                    Debug.LogWarning("Need with ID: " + needChange.Item1 + " is not defined!");

                if (target.NeedManager.TryGetNeedInstanceByID(needChange.Item1, out PCCitizenNeedInstance need))
                {
                    // The tribe-adjusted value gets the building bonus added for positive needs
                    // and subtracted for negative ones.
                    var changeValue = target.Tribe.GetTribeFulfillmentNeedChangeValue(this.Data.ID, needChange.Item2) + (need.Data.IsPositive ? buildingBonus : -buildingBonus);

                    if (need.IsLeisureNeed)
                    {
                        // For leisure needs the computed value acts as a target. With target 60
                        // and current 45, ChangeValue gets 15; with current 70, the result is -10
                        // and the need is skipped.
                        changeValue -= need.Value;
                        if (changeValue < 0)
                            continue;
                    }

                    need.ChangeValue(changeValue);

                    // Extra consumption happens only for needs whose value was actually changed.
                    this.TryConsumeAdditionalResources(target, needChange.Item1);
                }
            }
        }

        private void TryConsumeAdditionalResources(PCCitizen target, string needId)
        {
            // For each trait that modifies need resource amounts, every resource carries Item1, a
            // per-turn amount, and Item2, which is added to the Item3 accumulator on every call.
            foreach (var modifyNeedResourceAmountTrait in target.Tribe.TribeTraitsManager.ModifyNeedResourceAmountTraits)
            {
                if (modifyNeedResourceAmountTrait.NeedByData.TryGetValue(needId, out var resourcesData))
                    foreach (var kvp in new Dictionary<string, (int, float, float)>(resourcesData))
                    {
                        var resource = this.ResourceManager.GetResource(kvp.Key);
                        if (resource.IsHumanTypeResource())
                            continue;

                        var tuple = kvp.Value;
                        tuple.Item3 += tuple.Item2;
                        // Item3 0.8 plus Item2 0.4 gives 1.2, so turnValue is 1 and Item3 drops
                        // back to 0.2 below. With Item1 of 2, changeValue is ceil(2*1) = 2.
                        var turnValue = Mathf.FloorToInt(tuple.Item3 / 1);
                        if (turnValue >= 1)
                        {
                            var kvpKey = kvp.Key;
                            // For TraitAscetic, the charge goes to Food when GoodFood has no
                            // stock.
                            if (modifyNeedResourceAmountTrait.ID == "TraitAscetic" && this.ResourceManager.GetResource("GoodFood").GetResourceValue() == 0)
                            {
                                kvpKey = "Food";
                                resource = this.ResourceManager.GetResource(kvpKey);
                            }

                            var resourceWantedPositiveChange = resource.ResourceLimit - resource.GetResourceValue();
                            var changeValue = Mathf.CeilToInt(tuple.Item1 * turnValue);
                            // A positive charge is capped at the unreserved stock: 3 requested
                            // with 1 unreserved takes 1. A negative one is capped at the room
                            // under ResourceLimit: limit 50, value 45, -8 becomes -5, and it
                            // becomes 0 when already over the limit.
                            changeValue = changeValue > 0 ? Mathf.Min(changeValue, resource.GetResourceValueWithoutReserved()) : Mathf.Max(changeValue, resourceWantedPositiveChange < 0 ? 0 : -resourceWantedPositiveChange);

                            if (changeValue != 0)
                                this.ResourceManager.TakeResources(kvpKey, changeValue);

                            tuple.Item3 -= turnValue;
                        }
                        // Written back even when no whole turn accrued, so the fractional
                        // accumulator persists in the trait data.
                        resourcesData[kvp.Key] = tuple;
                    }
            }

            // The second pass uses the citizen's own trait data for this need and stops when there
            // is none.
            var tribeTypeNeedResourceConsumption = target.CitizenTraitsManager.GetResourceConsumptionDataByNeedID(needId);
            if (!tribeTypeNeedResourceConsumption)
                return;

            foreach (var resourceId in tribeTypeNeedResourceConsumption.GetResourceIds())
            {
                var resource = this.ResourceManager.GetResource(resourceId);
                if (resource.IsHumanTypeResource())
                    continue;

                var consumeChance = tribeTypeNeedResourceConsumption.GetChance(resourceId);
                // The integer part of the chance is a guaranteed multiplier, and the fraction is
                // the odds of one more. For example, 1.3 always gives 1 and gives 2 in 30% of
                // calls.
                var resourceConsumeActivationChance = consumeChance % 1;
                var resourceConsumeAmountMultiplier = consumeChance - resourceConsumeActivationChance;
                if (resourceConsumeActivationChance > 0 && resourceConsumeActivationChance * 100 > Random.Range(0f, 100f))
                    resourceConsumeAmountMultiplier++;

                var resourceWantedPositiveChange = resource.ResourceLimit - resource.GetResourceValue();
                var changeValue = Mathf.CeilToInt(tribeTypeNeedResourceConsumption.GetAmountToConsume(resourceId) * resourceConsumeAmountMultiplier);
                // Uses the same clamping as the trait pass above.
                changeValue = changeValue > 0 ? Mathf.Min(changeValue, resource.GetResourceValueWithoutReserved()) : Mathf.Max(changeValue, resourceWantedPositiveChange < 0 ? 0 : -resourceWantedPositiveChange);

                if (changeValue != 0)
                    this.ResourceManager.TakeResources(resourceId, changeValue);
            }
        }

        /// <summary>
        /// Rebuilt from scratch, so it always matches the current contents of the dictionary.
        /// </summary>
        private void RefreshBuildingModesByNeedBonuses()
        {
            var buildingModesBuBonus = this._BuildingModeToBonus.GroupBy(b => b.Value).OrderByDescending(b => b.Key).ToList();
            this.BuildingModesByNeedBonuses = new List<List<KeyValuePair<PCBuildingModeInstance, int>>>(buildingModesBuBonus.Count);
            foreach (var modesGroup in buildingModesBuBonus)
                this.BuildingModesByNeedBonuses.Add(modesGroup.ToList());
        }

        /// <summary>
        /// BuildingModesByNeedBonuses is not saved, so loading must rebuild it from the restored
        /// dictionary.
        /// </summary>
        public void OnGameLoaded() => this.RefreshBuildingModesByNeedBonuses();
    }
}
