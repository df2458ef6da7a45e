/*
 * Describes one building type built from asset data and tracks every placed instance of that type.
 * Initialize resolves footprint tile groups, the construction, deconstruction and upgrade resource
 * sets, functions, traits manager and cached flags. LateInitialize must follow once all buildings
 * are initialized, because it links next and previous upgrade levels by ID. Instances are
 * registered and removed both in this building's own sets and in the all-levels sets of buildings
 * up to two levels away. Construction, replacement and upgrade create structures and construction
 * production-cycle commands, then recalculate logistic paths. Every manager reached through the
 * tool properties is read from BuildingManager.GetState(), so injection must be complete first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Newtonsoft.Json;
using PC.Achievements;
using PC.Buildings;
using PC.Citizens;
using PC.Citizens.Needs;
using PC.Extensions;
using PC.GameEvents;
using PC.Hyperlinks;
using PC.Laws;
using PC.Logistics;
using PC.Onboarding;
using PC.Scenarios;
using PC.TechTree;
using PC.TerrainGrid;
using PC.Traits;
using UnityEngine;
using IXRANEX;
using Zenject;
using Object = UnityEngine.Object;
#pragma warning disable CS1591

namespace PC
{
    /// <summary>
    /// Used to define the asset selectable by players to construct building.
    /// </summary>
    public class PCBuilding: 
        VMAssetInstance<PCBuildingAsset, PCDataBuildingsTuple, PCBuilding>, 
        IDisposable<PCBuildingInstance>, 
        IBuildableArchetype, 
        IVisibleArchetype,
        IStructureDetailsProvider,
        TechTree.IPerkLock
    {
        
        #region Constants

        private const int GetRangeFromDefaults = -1;

        private const bool WarningLogsEnabled = false;

        #endregion
        
        #region Inject

        /// <summary>
        /// Filled by Zenject injection. Nearly every method reads at least one of these, and
        /// BuildingManager in particular backs all the tool properties below.
        /// </summary>
        [Inject] private PCOnboardingSequenceManager OnboardingSequenceManager;
        [Inject] private PCBuildingManager BuildingManager;
        [Inject] private PCGameEventsFlagsController FlagsController;
        [Inject] private PCCitizenNeedsDataManager NeedsDataManager;
        [Inject] private PCTelemetryManager TelemetryManager;
        [Inject] private PCTimeManager TimeManager;
        [Inject] private PCLawManager LawManager;
        [Inject] private PCTerrainGridManager TerrainGridManager;
        #endregion
        
        #region Tools (not prefixed)
        /// <summary>
        /// Each tool property reads BuildingManager.GetState() on every access rather than caching,
        /// so it always reflects the current state object.
        /// </summary>
        private PCLogisticManager         LogisticManager         => BuildingManager.GetState().LogisticManager;
        private PCBuildingModesManager    BuildingModesManager    => BuildingManager.GetState().BuildingModesManager;
        private PCCitizenManager          CitizenManager          => BuildingManager.GetState().CitizenManager;
        private PCScenarioManager         ScenarioManager         => BuildingManager.GetState().ScenarioManager;
        private PCDefaults                Defaults                => BuildingManager.GetState().Defaults;
        private PCResourceSet.Factory     ResourceSetFactory     => BuildingManager.GetState().ResourceSetFactory;
        private PCTilesDefinitionsManager TilesDefinitionsManager => BuildingManager.GetState().TilesDefinitionsManager;
        private PCTechTreeManager         TechTreeManager         => BuildingManager.GetState().TechTreeManager;
        private PCHyperlinkManager        HyperlinkManager        => BuildingManager.GetState().HyperlinkManager;
        private PCAchievementsManager     AchievementsManager     => BuildingManager.GetState().AchievementsManager;
        #endregion
        
        #region Properties
        /// <summary>
        /// Live instances of exactly this archetype. The short JSON keys on this and the following
        /// members are what saved data is read back by, so changing one breaks existing saves.
        /// </summary>
        [SerializeField, JsonProperty(PropertyName = "BI")] private HashSet<PCBuildingInstance> _BuildingInstances = new HashSet<PCBuildingInstance>();
        public IReadOnlyCollection<PCBuildingInstance> BuildingInstances => _BuildingInstances;
        
        /// <summary>
        /// Representative instance used by IsProducingResource and IsDemandingResource.
        /// OnInstanceDisposed replaces it with another remaining instance, or null when none
        /// remain.
        /// </summary>
        [SerializeField, JsonProperty(PropertyName = "FBI")] 
        private PCBuildingInstance _FirstBuildingInstance;
        
        public PCBuildingInstance FirstBuildingInstance => _FirstBuildingInstance;
        
        /// <summary>
        /// Instances of this archetype plus instances of buildings one or two upgrade levels above
        /// or below it. RegisterNewBuildingInstance and OnInstanceDisposed maintain it on every
        /// related building.
        /// </summary>
        [SerializeField, JsonProperty(PropertyName = "ALI")]
        private HashSet<PCBuildingInstance> _AllLevelsBuildingInstances = new HashSet<PCBuildingInstance>();
        public IReadOnlyCollection<PCBuildingInstance> AllLevelsBuildingInstances => _AllLevelsBuildingInstances;
        
        /// <summary>
        /// Built in Initialize from the asset's ConstructingResourcesList. It stays null for
        /// auto-collectable deposit buildings, which skip resource set creation.
        /// </summary>
        [field: SerializeField, JsonProperty(PropertyName = "DCM")]
        public PCResourceSet DefaultConstructionMaterials { get; private set; }

        /// <summary>
        /// Working copy of the defaults, changed through ClearConstructionMaterialsResourceValue
        /// and AddResourceToConstructionMaterials and returned by GetConstructionMaterials. Because
        /// it is a separate set, those edits leave DefaultConstructionMaterials untouched.
        /// </summary>
        [field: SerializeField, JsonProperty(PropertyName = "CM")] 
        private PCResourceSet ConstructionMaterials { get; set; }

        /// <summary>
        /// Construction resources scaled by Defaults.DeconstructionMaterialsToProductsFactor.
        /// </summary>
        [field: SerializeField, JsonProperty(PropertyName = "DDP")]
        public PCResourceSet DefaultDeconstructionProducts { get; private set; }

        /// <summary>
        /// Construction resources scaled by Defaults.UpgradeMaterialsToProductsFactor.
        /// GetResourcesNeedForUpgrade subtracts this set from the next level's cost, so part of
        /// what was spent here is credited toward the upgrade.
        /// </summary>
        [field: SerializeField, JsonProperty(PropertyName = "UP")]
        public PCResourceSet UpgradeProducts { get; private set; }

        /// <summary>
        /// Raised by UnlockPerkState only when the lock actually changes from locked to unlocked.
        /// Subscribers are added through NotifyOnUnlock.
        /// </summary>
        [field: SerializeField, JsonProperty(PropertyName = "EPLU")] 
        public event Action<IPerkLock> EventPerkLockUnlocked;

        public bool RequireResourceDeposit => Asset.Data.DepositRequired;

        #endregion
            
        #region Serialized

        /// <summary>
        /// Cache of upgrade-cost sets keyed by target building. GetResourcesNeedForUpgrade reuses
        /// these sets instead of allocating a new one per call. It is not serialized and is filled
        /// lazily.
        /// </summary>
        [NonSerialized, JsonIgnore]
        private Dictionary<PCBuilding, PCResourceSet> NonSerializedResourcesNeedForUpgradeByBuilding = new Dictionary<PCBuilding, PCResourceSet>();
        
        [field: SerializeField, JsonProperty(PropertyName = "C")]
        public PCBuildingUiCategoryAsset Category { get; private set; }

        /// <summary>
        /// Filled in Initialize in the order of the asset's production modes. Functions[0] is
        /// treated as the main function by GetFunction, GetCapacity, NeedsService and GetRange.
        /// </summary>
        [field: SerializeField, JsonProperty(PropertyName = "F")] 
        public List<PCBuildingFunction> Functions { get; private set; }

        /// <summary>
        /// Builds a new list on each access, containing only the functions whose building mode is
        /// not perk locked.
        /// </summary>
        public List<PCBuildingFunction> GetUnlockedFunctions => Functions.FindAll(function => !function.RelatedBuildingMode.IsPerkLocked());

        /// <summary>
        /// Changed only through SetDefaultFunctionOverride. It carries no JSON property.
        /// </summary>
        [field: SerializeField] public PCBuildingFunction DefaultFunctionOverride { get; private set; } = null;
        
        /// <summary>
        /// Tile definition groups resolved from the footprint. UnlockConstructionOnDeepWater
        /// replaces them with the single all-terrain group.
        /// </summary>
        [field: SerializeField, JsonProperty(PropertyName = "TG")]
        public List<PCTilesDefinitionsGroupInstance> TilesGroups { get; private set; }

        /// <summary>
        /// Copied from asset data in Initialize. It is cleared by UnlockPerkState, or by
        /// LateInitialize when the test controller makes all buildings available.
        /// </summary>
        [SerializeField, JsonProperty(PropertyName = "PL")]
        private bool PerkLock;

        /// <summary> Traits manager </summary>
        [field: SerializeField, JsonProperty(PropertyName = "TM")]
        public PCTraitsManagerBuilding BuildingTraitsManager { get; private set; }

        /// <summary>
        /// Filled in LateInitialize from the asset's next-level IDs. IDs that do not resolve to a
        /// building are skipped without a log.
        /// </summary>
        [SerializeField, JsonProperty(PropertyName = "NL")]
        private HashSet<PCBuilding> NextLevelBuildings = new HashSet<PCBuilding>();

        /// <summary>
        /// Filled by the lower level calling RegisterPreviousLevelBuilding from its own
        /// LateInitialize, so it is empty until every related building has run LateInitialize.
        /// </summary>
        [SerializeField, JsonProperty(PropertyName = "PLB")]
        private HashSet<PCBuilding> PreviousLevelBuildings = new HashSet<PCBuilding>();

        /// <summary>
        /// Cached in Initialize. It also counts scavenger camps and encampments, not only shacks
        /// and shelters.
        /// </summary>
        [SerializeField, JsonProperty(PropertyName = "IS")]
        private bool _IsShackOrShelter;

        /// <summary>
        /// Cached in Initialize. True for scavenger camp or encampment functions.
        /// </summary>
        [SerializeField, JsonProperty(PropertyName = "ISC")]
        private bool _IsScavengeCamp;
        
        /// <summary>
        /// Decided in Initialize. It selects which need status categories
        /// GetBuildingNeedsStatusCategoriesForFilterView returns.
        /// </summary>
        [field: SerializeField, JsonProperty(PropertyName = "NF")]
        public PCDataCitizenStatusesCategoriesTuple.EFilterType NeedsFilterType { get; private set; } = PCDataCitizenStatusesCategoriesTuple.EFilterType.None;

        [JsonProperty(PropertyName = "RD")]
        public PCResourceDeposit ResourceDeposit;
        #endregion
        
        #region Nonserialized

        /// <summary>
        /// One shared buffer that each call to GetBuildingNeedsStatusCategoriesForFilterView clears
        /// and refills. A caller keeping the returned list sees it change on the next call.
        /// </summary>
        [NonSerialized, JsonIgnore]
        private List<PCCitizenStatusCategoryAsset>  _BuildingNeedsStatusCategoriesForFilterView = new List<PCCitizenStatusCategoryAsset>();

        /// <summary>
        /// Null means the lookup has not run yet. A Tuple wrapping null means it ran and found no
        /// function with a range, so a missing result is cached too. It is used only for calls with
        /// onlyService set to false.
        /// </summary>
        [NonSerialized]
        private Tuple<PCBuildingFunction> _AnyFunctionWithRange; //nullable
        
        #endregion
        
        #region Initialization
        
        /// <inheritdoc />
        public override void Initialize(PCBuildingAsset asset)
        {
            // Runs first so that Asset is set before Asset.Data is read below.
            base.Initialize(asset);
            TilesGroups = new List<PCTilesDefinitionsGroupInstance>();

            var footprint = asset.Data.Footprint;
            var improperFootprintData = false;

            // A footprint whose entries are all the same group collapses to that one group, and
            // the size check is skipped. For example, [G,G,G,G] becomes [G], while [G,H] is kept
            // as is.
            if (footprint.Length > 1)
            {
                var f = footprint[0];
                improperFootprintData = footprint.Length == footprint.Count(x => x == f);

                if (improperFootprintData)
                    footprint = new[] {f};
            }

            // Each footprint ID is looked up in the tile definitions state. Unknown IDs are logged
            // and skipped, so TilesGroups can end up shorter than the footprint.
            foreach (var tileGroup in footprint)
            {
                if (TilesDefinitionsManager.GetState().TilesDefinitionsGroupsInstancesByIDs.TryGetValue(tileGroup, out var groupInstance))
                {
                    TilesGroups.Add(groupInstance);
                }
                else
                {
                    Debug.LogError($"[{Asset.Data.ID}] Group not exists: {tileGroup}");
                }
            }
            
            // Outside the Logistics category, the footprint must have one entry per tile: a 2x3
            // building needs 6 entries. A mismatch is only logged and does not stop
            // initialization.
            if (!improperFootprintData)
            {
                var size = GetSize().x * GetSize().y;
                if (footprint.Length != (GetSize().x * GetSize().y) && asset.Data.BuildingCategory != "Logistics")
                {
                    Debug.LogError($"[{Asset.Data.ID}] different Footprints and size mismatch {size}|{footprint.Length}");
                }
            }

            PerkLock        = Asset.Data.PerkLock;
            // The category asset is looked up by the category string from data. It is later
            // compared by reference in IsLogisticCategory and IsHighNeedsCategory.
            Category        = BuildingManager.GetCategory(asset.Data.BuildingCategory);

            // This is the negation of IsAutoCollectableDepositBuilding. Such buildings get no
            // resource sets, so GetConstructionMaterials, GetDefaultDeconstructionProducts and
            // GetUpgradeProducts return null for them.
            if (IsDerelict || !Asset.Data.UseGroupForDepositProduction || !Asset.Data.DeconstructImmediatelyAfterDepositDepletion)
            {
                DefaultConstructionMaterials = ResourceSetFactory.Create(this);
                DefaultConstructionMaterials.InitializeSetWithResources(asset.Data.ConstructingResourcesList);

                ConstructionMaterials = ResourceSetFactory.Create(this);
                // Filled from the defaults rather than the raw list, so both sets start with the
                // same values.
                ConstructionMaterials.AddFromAnother(DefaultConstructionMaterials);

                DefaultDeconstructionProducts = ResourceSetFactory.Create(this);
                DefaultDeconstructionProducts.InitializeSetWithResources(
                    Asset.Data.ConstructingResourcesList,
                    Defaults.DeconstructionMaterialsToProductsFactor);

                UpgradeProducts = ResourceSetFactory.Create(this);
                UpgradeProducts.InitializeSetWithResources(Asset.Data.ConstructingResourcesList,
                    Defaults.UpgradeMaterialsToProductsFactor);
            }

            // One function is created per production mode ID found in BuildingModesManager.
            // Missing IDs are logged and skipped, so Functions can be empty.
            Functions = new List<PCBuildingFunction>();

            foreach (var info in asset.Data.ProductionModes)
            {
                if (BuildingModesManager.GetState().BuildingModesByID.TryGetValue(info, out var mode))
                {
                    var building = GenericFactory.Create<PCBuildingFunction>(this);
                    building.Initialize(this, mode);
                    Functions.Add(building);
                }
                else
                {
                    Debug.LogError($"There is no mode with id: {info}");
                }
            }

            // No traits manager is created for buildings that deconstruct right after deposit
            // depletion or that have a Shack function. Every later use of BuildingTraitsManager
            // checks it first and falls back to a neutral value.
            if (!Asset.Data.DeconstructImmediatelyAfterDepositDepletion && !ContainsFunctionOfType(PCDataBuildingsModesTuple.EFunctionType.Shack))
            {
                BuildingTraitsManager = GenericFactory.Create<PCTraitsManagerBuilding>(this);
                BuildingTraitsManager.Initialize(this);
            }

            // Must run after Functions is filled, since the type checks read that list.
            _IsShackOrShelter = ContainsFunctionOfAtLeastOneType(
                PCDataBuildingsModesTuple.EFunctionType.Shack,
                PCDataBuildingsModesTuple.EFunctionType.Shelter,
                PCDataBuildingsModesTuple.EFunctionType.ScavengerCamp, 
                PCDataBuildingsModesTuple.EFunctionType.Encampment);

            _IsScavengeCamp = ContainsFunctionOfAtLeastOneType(
                PCDataBuildingsModesTuple.EFunctionType.ScavengerCamp, 
                PCDataBuildingsModesTuple.EFunctionType.Encampment);

            // Constructable production or warehouse buildings, and non-constructable immigration
            // buildings, get WorkplaceOnly. Otherwise shacks, shelters and camps get HousesOnly,
            // and everything else keeps None. When both kinds of condition match, WorkplaceOnly
            // wins because it is checked first.
            if ((IsConstructable() && ContainsFunctionOfAtLeastOneType(
                    PCDataBuildingsModesTuple.EFunctionType.Production,
                    PCDataBuildingsModesTuple.EFunctionType.Warehouse)) ||
                (!IsConstructable() && ContainsFunctionOfAtLeastOneType(
                    PCDataBuildingsModesTuple.EFunctionType.Immigration)))
            {
                NeedsFilterType = PCDataCitizenStatusesCategoriesTuple.EFilterType.WorkplaceOnly;
            }
            else if (_IsShackOrShelter || _IsScavengeCamp)
            {
                NeedsFilterType = PCDataCitizenStatusesCategoriesTuple.EFilterType.HousesOnly;
            }
        }

        /// <summary>
        /// Separates data that has been split due to the limitations of the automatically generated scripts in the QuickSheets file.
        /// Rejoining data This way avoids scripts that need to be manually modified.
        /// </summary>
        public static string[] SplitSlotsSkillData(string rawData)
        {
            // Splits a sheet cell such as "A*2" into ["A","2"]. GetConstructionSlotsBySkills reads
            // index 0 as the skill ID and index 1 as the slot count.
            return rawData.Split('*');
        }

        /// <summary>
        /// Call only after every building has run Initialize, because this resolves other buildings
        /// by ID and writes into their PreviousLevelBuildings.
        /// </summary>
        public void LateInitialize()
        {
            if (BuildingTraitsManager)
            {
                BuildingTraitsManager.LateInitialize();
            }

            // Clears the lock directly, without unlocking the category or raising
            // EventPerkLockUnlocked as UnlockPerkState does.
            if (PerkLock && PCArchTestController.Instance && PCArchTestController.Instance.AllBuildingsAvailable) PerkLock = false;
            
            if (Asset.Data.NextLevelBuildings.Length > 0)
            {
                foreach (var buildingId in Asset.Data.NextLevelBuildings)
                {
                    if (BuildingManager.TryGetBuilding(buildingId, out var building))
                    {
                        NextLevelBuildings.Add(building);
                    }
                }
            }

            // Back-links this building as a previous level of each next level. The set prevents
            // duplicates if LateInitialize runs again.
            foreach (var building in NextLevelBuildings)
                building.RegisterPreviousLevelBuilding(this);
        }

        /// <summary>
        /// Any clusterability that allows creating a cluster also allows joining one.
        /// Telemetry_BuildingConstructionStateChangedEvent also uses this as its gate.
        /// </summary>
        public bool CanJoinCluster() => Asset.Data.Clusterability == PCDataBuildingsTuple.EClusterability.Default ||
                                        Asset.Data.Clusterability == PCDataBuildingsTuple.EClusterability.CanJoinCluster ||
                                        Asset.Data.Clusterability == PCDataBuildingsTuple.EClusterability.CanCreateCluster;

        public bool CanCreateCluster() => Asset.Data.Clusterability == PCDataBuildingsTuple.EClusterability.CanCreateCluster;

        #endregion
        
        #region Non Data Methods
        /// <summary>
        /// Sums the predicted output over instances whose active function produces resources. An
        /// instance with no working members in its primary workforce adds 0. For example, two
        /// staffed instances predicting 3 and 5 plus one unstaffed instance give 8.
        /// </summary>
        public int PredictedResourceProductionAmount(string resourceID, bool countWhatLeftInMilestone)
        {
            var cycleCount = 0;
            foreach (var buildingInstance in BuildingInstances)
            {
                if (!(buildingInstance.ActiveFunction is IPCBuildingFunctionModuleResourceProductionProvider resourceProductionProvider)) continue;
                if(buildingInstance.GetPrimaryWorkforce().GetWorkingWorkforceCount() > 0) cycleCount += resourceProductionProvider.GetResourceProductionModule().PredictResourceProductionAmount(resourceID, countWhatLeftInMilestone);
            }
            return cycleCount;
        }

        /// <summary>
        /// Same filtering as PredictedResourceProductionAmount: only instances with at least one
        /// working member count toward the monthly total.
        /// </summary>
        public int GetResourceProductionAmountPerMonth(string resourceID)
        {
            var cycleCount = 0;
            foreach (var buildingInstance in BuildingInstances)
            {
                if (!(buildingInstance.ActiveFunction is IPCBuildingFunctionModuleResourceProductionProvider resourceProductionProvider)) continue;
                if(buildingInstance.GetPrimaryWorkforce().GetWorkingWorkforceCount() > 0) cycleCount += resourceProductionProvider.GetResourceProductionModule().GetResourceProductionAmountPerMonth(resourceID);
            }
            return cycleCount;
        }
        
        /// <summary>
        /// Sums predicted consumption over instances whose active function has a production
        /// submodule. There is no workforce check here, unlike the production totals above.
        /// </summary>
        public int PredictedResourceProductionConsumptionAmount(string resourceId, bool countWhatLeftInMilestone)
        {
            var cycleCount = 0;
            foreach (var buildingInstance in BuildingInstances)
            {
                if(!(buildingInstance.ActiveFunction is IPCBuildingFunctionModuleProductionProvider productionProvider)) continue;
                if(productionProvider.GetProductionSubmodule()) cycleCount += productionProvider.GetProductionSubmodule().PredictProductionResourceConsumption(resourceId, countWhatLeftInMilestone);
            }
            return cycleCount;
        }

        public float GetDailyProductionOutcomeForResource(string resourceId)
        {
            // Returns early when no function is of type Production or ProductionRange, so no
            // instance is visited.
            if (!ContainsFunctionOfAtLeastOneType(PCDataBuildingsModesTuple.EFunctionType.Production, PCDataBuildingsModesTuple.EFunctionType.ProductionRange))
            {
                return 0;
            }

            var result = 0.0f;
            
            foreach (var buildingInstance in BuildingInstances)
            {
                // Skips instances whose active function is not a resource production provider or
                // has no module. The total includes output from extended shifts.
                if (!(buildingInstance.ActiveFunction is IPCBuildingFunctionModuleResourceProductionProvider productionProvider) || !productionProvider.GetResourceProductionModule()) continue;
                result += productionProvider.GetResourceProductionModule().GetDailyProductionOutcomeIncludingExtendedShift(resourceId);
            }

            return result;
        }

        public float GetDailyProductionDemandForResource(string resourceId)
        {
            if (!ContainsFunctionOfAtLeastOneType(PCDataBuildingsModesTuple.EFunctionType.Production, PCDataBuildingsModesTuple.EFunctionType.ProductionRange))
            {
                return 0;
            }

            var result = 0.0f;
            
            foreach (var buildingInstance in BuildingInstances)
            {
                // An instance counts only when it has both a resource production module and a
                // production submodule under it.
                if (!(buildingInstance.ActiveFunction is IPCBuildingFunctionModuleResourceProductionProvider productionProvider) || 
                    !productionProvider.GetResourceProductionModule() ||
                    !productionProvider.GetResourceProductionModule().GetProductionSubmodule()) continue;

                result += productionProvider.GetResourceProductionModule().GetDailyProductionDemandForResource(resourceId);
            }

            return result;
        }

        public bool IsProducingResource(string resourceID)
        {
            // Answers from the first instance only. It returns false when no instance exists.
            return FirstBuildingInstance?.IsProducingResource(resourceID) ?? false;
        }

        public bool IsProducingResource(PCResource resource) 
        {
            return FirstBuildingInstance?.IsProducingResource(resource) ?? false;
        }
        
        public bool IsDemandingResource(string resourceID) 
        {   
            return FirstBuildingInstance?.IsDemandingResource(resourceID) ?? false;
        }
        
        public bool IsDemandingResource(PCResource resource) 
        {   
            return FirstBuildingInstance?.IsDemandingResource(resource) ?? false;
        }
        
        /// <summary>
        /// Adds the instance here and to the all-levels sets of buildings one and two levels above
        /// and below. For a chain A→B→C, an instance of A is added to A, B and C. The sets ignore
        /// repeats when the paths overlap.
        /// </summary>
        public void RegisterNewBuildingInstance(PCBuildingInstance buildingInstance)
        {
            _BuildingInstances.Add(buildingInstance);
            if (_FirstBuildingInstance is null)
            {
                _FirstBuildingInstance = buildingInstance;
            }
            _AllLevelsBuildingInstances.Add(buildingInstance);
            foreach (var building in NextLevelBuildings)
            {
                building.RegisterDifferentLevelBuildingInstance(buildingInstance);
                foreach (var nextNextLevelBuilding in building.NextLevelBuildings)
                {
                    nextNextLevelBuilding.RegisterDifferentLevelBuildingInstance(buildingInstance);
                }
            }
            foreach (var previousLevelBuilding in PreviousLevelBuildings)
            {
                previousLevelBuilding.RegisterDifferentLevelBuildingInstance(buildingInstance);
                foreach (var previousPreviousLevelBuilding in previousLevelBuilding.PreviousLevelBuildings)
                {
                    previousPreviousLevelBuilding.RegisterDifferentLevelBuildingInstance(buildingInstance);
                }
            }

            UnlockAchievementAfterRegisterNewBuilding();
        }

        /// <summary>
        /// Skipped at tick 0, so instances registered at game start do not unlock achievements.
        /// "ach_expansion" unlocks when the count of this warehouse archetype reaches exactly 2.
        /// </summary>
        private void UnlockAchievementAfterRegisterNewBuilding() {
            if (TimeManager.GameCurrentTick == 0) { return; }
            if (IsWarehouse() && _BuildingInstances.Count==2){
                AchievementsManager.UnlockAchievement("ach_expansion");
            }
            AchievementsManager.UnlockBuildingRelatedAchievement(Asset.Data.ID);
        }

        /// <summary>
        /// Refills the cached list without categoryToExclude
        /// </summary>
        public IReadOnlyList<PCCitizenStatusCategoryAsset> GetBuildingNeedsStatusCategoriesForFilterView(PCCitizenStatusCategoryAsset categoryToExclude = null)
        {
            // Keeps source categories whose filter type equals NeedsFilterType, except the one
            // that is the same object as categoryToExclude. Passing null removes nothing.
            _BuildingNeedsStatusCategoriesForFilterView.Clear();
            var source = CitizenManager.NeedDataManager.GetNeedsStatusCategoriesForFilterView();
            var sourceCount = source.Count;
            for (int i = 0; i < sourceCount; i++)
            {
                var category = source[i];
                if (category.FilterType != NeedsFilterType) continue;
                if(ReferenceEquals(category, categoryToExclude)) continue;
                _BuildingNeedsStatusCategoriesForFilterView.Add(category);
            }

            return _BuildingNeedsStatusCategoriesForFilterView;
        }

        /// <summary>
        /// Returns 0 without a traits manager. Otherwise it returns the trait UsageSlots modifier.
        /// </summary>
        public int GetUsageSlotModifier()
        {
            if (!BuildingTraitsManager)
            {
                return 0;
            }

            return BuildingTraitsManager.GetIntModifier(EBuildingModifiers.UsageSlots);
        }

        /// <summary>
        /// Only adds a handler; nothing in this class removes handlers.
        /// </summary>
        public void NotifyOnUnlock(Action<IPerkLock> onUnlock)
        {
            EventPerkLockUnlocked += onUnlock;
        }

        public bool IsPerkLocked() => PerkLock;

        /// <summary>
        /// Acts only on the first call while locked. It unlocks the category through the building
        /// manager state and then notifies subscribers.
        /// </summary>
        public void UnlockPerkState()
        {
            if (PerkLock)
            {
                PerkLock = false;
                BuildingManager.GetState().TryUnlockBuildingCategory(Category);
                EventPerkLockUnlocked?.Invoke(this);
            }
        }

        public bool IsNextLevelBuilding(PCBuilding building) => NextLevelBuildings.Contains(building);

        /// <inheritdoc />
        public bool CanUpgrade()
        {
            // True if at least one next-level building is not perk locked, so with no next levels
            // it is false.
            foreach (var building in NextLevelBuildings)
            {
                if (!building.IsPerkLocked())
                {
                    return true;
                }
            }
            return false;
        }

        /// <inheritdoc />
        public PCBuilding GetUpgradeBuilding()
        {
            // Returns the first unlocked next level in the set's enumeration order, or null. Any
            // exception during enumeration is logged with the building name, and null is returned.
            try
            {
                foreach (var building in NextLevelBuildings)
                {
                    if (!building.IsPerkLocked())
                    {
                        return building;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError("Building does not have next level " + name + ".\n" + e);
            }
            
            return null;
        }

        public PCResourceSet GetResourcesNeedForUpgrade()
        {
            // A null upgrade target makes the overload below fall back to this building's own
            // construction materials.
            var upgradeBuilding = GetUpgradeBuilding();
            return GetResourcesNeedForUpgrade(upgradeBuilding);
        }

        public ValueByResourceData GetValuesByResourcesNeedForUpgrade()
        {
            var upgradeBuilding = GetUpgradeBuilding();
            var result = GetResourcesNeedForUpgrade(upgradeBuilding);
            // Null when there is no cost set; otherwise only the per-resource values are returned.
            return result ? result.ValueByResource : null;
        }

        public PCResourceSet GetResourcesNeedForUpgrade(PCBuilding upgradeBuilding)
        {
            // The cache key is the target building, or this building when there is no target.
            var keyBuilding = upgradeBuilding ? upgradeBuilding : this;
            // An existing cached set is cleared and refilled. A new one is created when there is
            // none, or when the cached one reports false through its bool conversion.
            if (!NonSerializedResourcesNeedForUpgradeByBuilding.TryGetValue(keyBuilding, out var resourcesNeedForUpgrade) ||
                !resourcesNeedForUpgrade)
            {
                resourcesNeedForUpgrade = ResourceSetFactory.Create(upgradeBuilding);
                NonSerializedResourcesNeedForUpgradeByBuilding[keyBuilding] = resourcesNeedForUpgrade;
            }
            else
            {
                resourcesNeedForUpgrade.ClearSet();
            }

            // With no target, the result is a copy of this building's construction materials. It
            // is null when those were never created, as for auto-collectable deposit buildings.
            if (!upgradeBuilding)
            {
                if (!GetConstructionMaterials())
                {
                    return null;
                }
                resourcesNeedForUpgrade.AddFromAnother(GetConstructionMaterials());
                return resourcesNeedForUpgrade;
            }

            // The cost is the target's construction materials minus this building's upgrade
            // products. For example, a target needing 10 wood minus 4 wood from upgrade products
            // gives 6 wood. The returned set is cached, so the next call for the same target
            // overwrites it.
            resourcesNeedForUpgrade.AddFromAnother(upgradeBuilding.GetConstructionMaterials());
            resourcesNeedForUpgrade.SubFromAnother(GetUpgradeProducts());
            resourcesNeedForUpgrade.RemoveAllEmpty();
            return resourcesNeedForUpgrade; 
        }

        internal void ClearConstructionMaterialsResourceValue(PCResource resource)
        {
            ConstructionMaterials.ClearResourceValue(resource);
        }

        internal void AddResourceToConstructionMaterials(PCResource resource, int rscValue)
        {
            // Negative amounts are raised to 0 before being added, so this can only add to the
            // construction materials.
            ConstructionMaterials.AddResource(resource, rscValue < 0 ? 0 : rscValue);
        }

        #endregion
        
        #region Dispose And Create Instance

        /// <inheritdoc />
        public void DisposeInstance(PCBuildingInstance buildingInstance)
        {
            // Null input and repeated disposal are logged through VMDebug and ignored. Only a live
            // instance reaches Dispose.
            if (buildingInstance == null)
            {
                VMDebug.InstanceDoesntExist(GetType());
                return;
            }

            if (buildingInstance.WasDisposed())
            {
                VMDebug.ErrorInstanceMultipleDispose(GetType());
                return;
            }

            buildingInstance.Dispose();
        }

        /// <inheritdoc/>
        public void OnInstanceDisposed(PCBuildingInstance buildingInstance)
        {
            // Undoes RegisterNewBuildingInstance: the instance is removed here and from related
            // buildings up to two levels away, and removed from its structure controller. Logistic
            // paths are then recalculated and the manager state is notified. Unlike
            // DisposeInstance, there is no disposed-state check here.
            if (buildingInstance == null)
            {
                VMDebug.InstanceDoesntExist(GetType());
                return;
            }

            _BuildingInstances.Remove(buildingInstance);
            _AllLevelsBuildingInstances.Remove(buildingInstance);
            // When the representative instance goes away, whichever instance FirstOrDefault
            // returns from the set takes its place.
            if (ReferenceEquals(_FirstBuildingInstance, buildingInstance))
            {
                //may be null
                _FirstBuildingInstance = _BuildingInstances.FirstOrDefault(); 
            }
            foreach (var building in NextLevelBuildings)
            {
                building.RemoveDifferentLevelBuildingInstance(buildingInstance);
                foreach (var nextNextLevelBuilding in building.NextLevelBuildings)
                {
                    nextNextLevelBuilding.RemoveDifferentLevelBuildingInstance(buildingInstance);
                }
            }
            foreach (var previousLevelBuilding in PreviousLevelBuildings)
            {
                previousLevelBuilding.RemoveDifferentLevelBuildingInstance(buildingInstance);
                foreach (var previousPreviousLevelBuilding in previousLevelBuilding.PreviousLevelBuildings)
                {
                    previousPreviousLevelBuilding.RemoveDifferentLevelBuildingInstance(buildingInstance);
                }
            }

            var structureController = buildingInstance.GetStructureInstance().WorldObjectController;
            structureController.BuildingInstances.Remove(buildingInstance);

            LogisticManager.RecalculatePaths();
            BuildingManager.GetState().OnBuildingInstanceDisposed(buildingInstance);
        }

        public int GetBaseResourceQuantityProducedByBuilding()
        {
            // Uses the main function's per-milestone resource sum, called with true.
            return GetFunction().CountSumOfResourcesPerMilestone(true);
        }

        public PCBuildingFunction GetFunction()
        {
            // Functions[0] throws when every production mode failed to resolve in Initialize and
            // the list is empty.
            return Functions[0];
        }
        
        public void SetDefaultFunctionOverride(PCBuildingFunction function)
        {
            DefaultFunctionOverride = function;
        }

        /// <returns>True if building has a warehouse function</returns>
        public bool IsWarehouse() => ContainsFunctionOfType(PCDataBuildingsModesTuple.EFunctionType.Warehouse);
        /// <summary>
        /// Warehouse, scavenger camp and encampment all count here.
        /// </summary>
        public bool IsWarehouseOrScavengerCamp() => ContainsFunctionOfAtLeastOneType(
            PCDataBuildingsModesTuple.EFunctionType.Warehouse, 
            PCDataBuildingsModesTuple.EFunctionType.ScavengerCamp, 
            PCDataBuildingsModesTuple.EFunctionType.Encampment);

        public bool IsEncampment() => ContainsFunctionOfAtLeastOneType(PCDataBuildingsModesTuple.EFunctionType.Encampment);

        #endregion
        
        #region Other methods
        public bool CanBuildNow()
        {
            // Currently decided only by the Constructable data flag.
            return IsConstructable();
        }


        /// <summary>
        /// Can player construct that archetype using construction menu 
        /// </summary>
        public bool IsConstructable()
        {
            return Asset.Data.Constructable;
        }
        
        /// <summary>
        /// Whether the building will be destroyed when the deposit is empty (regardless of the current state of resource depostits - completed or not).
        /// By default it must also deconstruct the building after completed the deposits. But in Derelict Building's case deconstruction phase was removed
        /// and warehouse was added to Derelict to fulfill spatial logistic problem.
        /// With this change Derelict can not be deconstructed and keep needing to be downgraded.
        /// So  we need another variable to continue use importance and warehouse contractions.
        /// </summary>
        public bool DeconstructImmediatelyAfterDepositDepletion() => Asset.Data.DeconstructImmediatelyAfterDepositDepletion;
        #endregion
        
        #region Functions

        public bool ContainsFunction(string functionID)
        {
            // Returns whether a function with this ID exists: the found function is converted to
            // bool, so a missing one gives false.
            return GetFunctionByID(functionID);
        }

        public bool ContainsFunctionWithService(PCBuildingService service)
        {
            return GetFunctionByService(service);
        }

        public bool ContainsFunctionOfType(PCDataBuildingsModesTuple.EFunctionType type)
        {
            // Scans from the end. The order does not change the result, because any match returns
            // true.
            for (int i = Functions.Count - 1; i >= 0; i--)
            {
                if (Functions[i].Type == type) return true;
            }

            return false;
        }

        public bool ContainsFunctionOfAtLeastOneType(params PCDataBuildingsModesTuple.EFunctionType[] types)
        {
            // Returns false when no types are passed or no functions exist. Otherwise it checks
            // every type against every function.
            var typesCount = types.Length;
            if (typesCount <= 0)
            {
                return false;
            }

            var functionsCount = Functions.Count;
            if (functionsCount <= 0)
            {
                return false;
            }
            
            for (int j = typesCount - 1; j >= 0; j--)
            {
                var type = types[j];
                for (int i = functionsCount - 1; i >= 0; i--)
                {
                    if (Functions[i].Type == type) return true;
                }
            }

            return false;
        }

        public bool IsShackOrShelter()
        {
            return _IsShackOrShelter;
        }

        public bool IsScavengeCamp()
        {
            return _IsScavengeCamp;
        }

        public bool IsLogisticCategory()
        {
            // True only when the category is the same asset as the one returned by the building
            // categories set.
            var buildingCategories = BuildingManager.BuildingCategoriesAssets;
            return Category == buildingCategories.GetLogisticsCategoryAsset();
        }

        public bool IsHighNeedsCategory()
        {
            var buildingCategories = BuildingManager.BuildingCategoriesAssets;
            return Category == buildingCategories.GetHighNeedsCategoryAsset();
        }

        public PCBuildingFunction GetFunctionByService(PCBuildingService service)
        {
            // Returns the first function in list order whose service matches, or null.
            return Functions.FirstOrDefault(f => f.Service == service);
        }

        public PCBuildingFunction GetFunctionByService(string serviceID)
        {
            return Functions.FirstOrDefault(f => f.ServiceId == serviceID);
        }

        public PCBuildingFunction GetFunctionByID(string functionID)
        {
            return Functions.FirstOrDefault(f => f.ID == functionID);
        }

        public PCBuildingFunction GetFunctionByType(PCDataBuildingsModesTuple.EFunctionType type)
        {
            foreach (var function in Functions)
            {
                if (function.Type == type) return function;
            }
            return null;
        }

        /// <summary>
        /// With onlyService, returns the first function that has a range and a non-null ServiceId,
        /// and never caches. Without it, returns the first function with any range and caches the
        /// result, including null. For functions [F0 with range but no service, F1 with range and
        /// service], true gives F1 and false gives F0.
        /// </summary>
        public PCBuildingFunction GetAnyFunctionWithRange(bool onlyService = true)
        {
            if (!onlyService && _AnyFunctionWithRange != null)
            {
                // Served from the cache after the first call with onlyService set to false.
                return _AnyFunctionWithRange.Item1;
            }

            var functionCount = Functions.Count;
            PCBuildingFunction result = null;
            for (var i = 0; i < functionCount; i++)
            {
                var function = Functions[i];
                if (function.HaveServiceRange())
                {
                    if (onlyService && function.ServiceId == null)
                    {
                        continue;
                    }

                    result = function;
                    break;
                }
            }

            if (!onlyService)
            {
                //because there are single levels building that do not have service but have range
                //so we caching that because this method to calling method on the hover 
                _AnyFunctionWithRange = new Tuple<PCBuildingFunction>(result);
            }

            return result;
        }

        public bool NeedsService()
        {
            // Decided by the main function's ServiceNeededId being non-empty.
            return !GetFunction().ServiceNeededId.IsNullOrEmpty();
        }

        public string GetServiceNeededID()
        {
            if (!NeedsService()) return string.Empty;
            return GetFunction().ServiceNeededId;
        }

        public PCBuildingService GetServiceNeeded()
        {
            var serviceId = GetServiceNeededID();
            // Returns null when no service is needed or the ID is not known to the building
            // manager.
            if (!serviceId.IsNullOrEmpty() && BuildingManager.TryGetBuildingService(serviceId, out var service))
                return service;
            return null;
        }

        public List<PCBuilding> GetUnlockedNextLevelBuildings()
        {
            // Each call builds a new list. The order follows the set's enumeration order.
            return NextLevelBuildings.Where(building => !building.IsPerkLocked()).ToList();
        }

        public List<PCBuilding> GetLockedNextLevelBuildings()
        {
            return NextLevelBuildings.Where(building => building.IsPerkLocked()).ToList();
        }

        public List<PCBuilding> GetPreviousLevelBuildings()
        {
            return PreviousLevelBuildings.ToList();
        }

        public int GetCapacity()
        {
            // Capacity is the main function's capacity plus the trait FunctionCapacity modifier,
            // for example 4 + 2 = 6. Without a traits manager it is just 4.
            return GetFunction().Capacity + (BuildingTraitsManager ? BuildingTraitsManager.GetIntModifier(EBuildingModifiers.FunctionCapacity) : 0);
        }

        public int GetRangeByFunction(PCBuildingFunction function)
        {
            // Range is the function's DefaultRange times the trait range modifier (1 without
            // traits), rounded: 4 × 1.25 = 5.
            return Mathf.RoundToInt(function.DefaultRange *
                                    (BuildingTraitsManager
                                        ? BuildingTraitsManager.GetTraitProductionRangeModifier()
                                        : 1.0f));
        }
        #endregion
        
        #region Visual Language - IVisible

        public EVisibleObjectType GetVisibleObjectType() => EVisibleObjectType.Structure;
        public string GetVisibleAssetName() => Asset.name;

        #endregion

        #region Visual Information Provider - API

        public int GetWidth() => Asset.Data.BuildingSize.x;
        public int GetLength() => Asset.Data.BuildingSize.y;
        public Vector2Int GetSize() => Asset.Data.BuildingSize;
        public string GetAssetID() => Asset.Data.ID;
        public string GetName() => Asset.Data.Name;
        public string GetLocalizedName() => GetNameKey().GetTranslationFromId();
        public string GetNameKey() => Asset.Data.NameKey;
        
        /// <summary>
        /// For high-needs buildings, a positive needs change appends the shared leisure text filled
        /// with the amount and range. Their main description gets no placeholders. Other buildings
        /// get BuildingRange set to the warehouse range from defaults.
        /// </summary>
        public string GetDescription() 
        {
            var description = "";
            var dictionary = new Dictionary<string, string>();
            if (IsHighNeedsCategory())
            {
                var amount = GetNeedsChangeValue(out var range);
                if (amount > 0)
                {
                    var afterDescription = new Dictionary<string, string>();
                    afterDescription.Add("NeedsChange", amount.ToString());
                    afterDescription.Add("BuildingRange", range.ToString());
                    description = $"\n\n{LocalizationStaticKeys.BUILDINGSDESCRIPTIONS_LeisureBuildings_Shared_Description.GetTranslationFromId(afterDescription)}";
                }
            }
            else
            {
                dictionary.Add("BuildingRange",Defaults.Data.WarehouseRange.ToString());
            }

            // Assigns rather than appends, so for a warehouse or scavenger camp this suffix
            // replaces any leisure text set above.
            if (ContainsFunctionOfAtLeastOneType(PCDataBuildingsModesTuple.EFunctionType.Warehouse,
                                                 PCDataBuildingsModesTuple.EFunctionType.ScavengerCamp)) {
                description = $" {LocalizationStaticKeys.BUILDINGPANEL_ScavengerFlagLimit.GetTranslationFromId()}";
            }

            return Asset.Data.DescriptionKey.GetTranslationFromId(dictionary) + description;
        }

        /// <summary>
        /// Walks the functions for the first leisure need fulfillment with a positive rounded
        /// amount. It returns that amount and sets range to that function's DefaultRange. When
        /// nothing matches, both are 0.
        /// </summary>
        public int GetNeedsChangeValue(out int range)
        {
            var defaultAmount = 0;
            range = 0;
            foreach (var function in Functions)
            {
                foreach (var needFulfillment in function.NeedFulfillment)
                {
                    // The dictionary indexer throws if the fulfillment ID is missing from the
                    // needs state.
                    var fulfillmentInstance = NeedsDataManager.GetState().ActivitiesFulfillmentsByID[needFulfillment.Item1];
                    if (fulfillmentInstance.Data.Category != PCDataActivitiesFulfillmentsTuple.ECategory.LeisureCategory) continue;
                    var tryGetModificator = NeedsDataManager.GetState().FulfillmentModificators.TryGetValue(needFulfillment.Item1, out var fulfillmentModificator) ? fulfillmentModificator : 1;
                    // The amount is the fulfillment modifier (1 when none is registered) times the
                    // first NeedsChange value, rounded. For example, 1.5 × 10 = 15.
                    defaultAmount = Mathf.RoundToInt(Mathf.Clamp(tryGetModificator,0,tryGetModificator) * fulfillmentInstance.Data.NeedsChange.First().Item2);
                    if (defaultAmount <= 0) continue;
                    break;
                }
                if (defaultAmount <= 0) continue;
                range = function.DefaultRange;
                break;
            }
            return defaultAmount;
        }
        
        
        
        public Sprite GetIcon() => Asset.GetIcon;

        public GameObject GetPrefab() => Asset.GetOriginalPrefab();
        public List<GameObject> GetAllAvailablePrefabs() => Asset.GetAllAvailablePrefabs();
        public GameObject GetRandomPrefabVariant() => Asset.GetRandomPrefab();
        public GameObject GetPrefabVariantByName(string variantName) => Asset.GetPrefabByName(variantName);
        public bool IsPrefabWithGivenNameAvailableForThisBuilding(string prefabName) => Asset.IsPrefabWithGivenNameAvailableForThisBuilding(prefabName);
        public bool PrefabUseLegacyWorldScale() => Asset.PrefabUseLegacyWorldScale;
        public bool IsOnWaterSurface() => Asset.Data.OnSurface;
        public bool HaveTilesGroups() => TilesGroups.Count > 0;
        
        public bool IsSingleTilesGroups() => TilesGroups.Count == 1;

        /// <summary>
        /// Indexes element 0, so it throws when no tile group resolved. HaveTilesGroups can be
        /// checked first.
        /// </summary>
        public PCTilesDefinitionsGroupInstance GetFirstTilesGroup() => TilesGroups[0];
             
        public Color GetPrimitiveColor() => Asset.PrimitiveColor;
        public EStructureType GetStructureType() => EStructureType.Building;

        #endregion
        
        #region IBuildableArchetype

        public PCResourceSet GetConstructionMaterials()
        {
            return ConstructionMaterials;
        }

        public PCResourceSet GetDefaultDeconstructionProducts()
        {
            return DefaultDeconstructionProducts;
        }
        
        /// <inheritdoc />
        public float GetDismantleFactor()
        {
            // The default deconstruction factor plus the trait DismantleFactor modifier (default
            // 0), clamped to 0..1. For example, 0.5 + 0.7 is clamped to 1.
            var dismantleFactor = Defaults.DeconstructionMaterialsToProductsFactor;
            if (BuildingTraitsManager)
            {
                dismantleFactor += BuildingTraitsManager.GetFloatModifier(EBuildingModifiers.DismantleFactor, 0f);

            }
            return Mathf.Clamp01(dismantleFactor);
        }

        public PCResourceSet GetUpgradeProducts()
        {
            return UpgradeProducts;
        }

        public int GetConstructingProductionPoints()
        {
            return Asset.Data.ConstructingProductionPoints;
        }

        public int GetPackingProductionPoints()
        {
            return Asset.Data.PackingProductionPoints;
        }

        public int GetUnpackingProductionPoints()
        {
            return Asset.Data.UnpackingProductionPoints;
        }

        public int GetConstructingWorkforceSlots()
        {
            return Asset.Data.ConstructingWorkforceSlots;
        }
        
        /// <inheritdoc />
        public bool IsDerelict => Asset.Data.Modules.Length != 0 || Asset.Data.ModuleSets.Length != 0;

        /// <inheritdoc />
        public PCConstructionProductionCycleCommand ConstructBuilding(Vector2Int centerTilePosIndex, PCTerrainGridTile centerTile,
            List<PCTerrainGridTile> occupiedTiles, Vector3 visualPosition, int rotationIndex, int scaleBonus, float visualScaleBonus, Action<PCConstructionProductionCycleCommand> beforeRunAction = null, 
            bool checkRegionAvailability = true, bool autorunBuildingCommand = true, bool useMaterials = true, PCMovingBuildingInstance relatedMovingBuilding = null)
        {
            // A structure already on the center tile is reused unless its content is a building
            // instance of an auto-collectable deposit building. Content that is not a building
            // instance also leads to reuse.
            PCStructureInstance structure = null;
            var useExistingStructure = false;
            if (centerTile.TryGetStructure(out structure))
            {
                var objectOnTheTile = structure.GetStructureContent();
                var attachedBuildingOnTheTile = objectOnTheTile as PCBuildingInstance;
                useExistingStructure = attachedBuildingOnTheTile is null || !attachedBuildingOnTheTile.Building.IsAutoCollectableDepositBuilding;
            }

            if (!useExistingStructure)
            {
                // A new structure's size is the building size grown by scaleBonus on both axes.
                // For example, 2x3 with a bonus of 1 becomes 3x4.
                structure = GenericFactory.Create<PCStructureInstance>(this);
                structure.InitializeWorldObject(centerTilePosIndex, centerTile, occupiedTiles, visualPosition, rotationIndex, 
                    GetSize() + Vector2Int.one * scaleBonus, scaleBonus, visualScaleBonus);
                structure.InitializeStructure();
            }
            
            var productionCycleCommand = GenericFactory.Create<PCConstructionProductionCycleCommand>(this);

            productionCycleCommand.Initialize(structure, this, useMaterials: useMaterials, checkRegionAvailability: checkRegionAvailability, relatedMovingBuilding: relatedMovingBuilding);

            // The structure's handler is subscribed before beforeRunAction, so it runs first when
            // the production cycle is created.
            productionCycleCommand.AfterProductionCycleCreatedEventListeners += structure.OnAfterConstructionProductionCycleCreated;

            if (beforeRunAction is not null)
            {
                productionCycleCommand.AfterProductionCycleCreatedEventListeners += beforeRunAction;
            }

            productionCycleCommand.InitializeContent(EStructureType.BuildingBuildCommand, structure);

            // Without autorun, the command is created but not started, and only the structure's
            // grid area is refreshed.
            if (autorunBuildingCommand) 
            {
                productionCycleCommand.Run();
            }
            else
            {
                structure.RefreshGridArea();
            }

            // Paths are recalculated on every call. The "Start" telemetry event is sent only for
            // buildings that can join a cluster.
            LogisticManager.RecalculatePaths();
            Telemetry_BuildingConstructionStateChangedEvent("Start");
            return productionCycleCommand;
        }

        /// <inheritdoc />
        public PCBuildingInstance ConstructImmediate(Vector2Int position, PCTerrainGridTile centerTile, List<PCTerrainGridTile> occupiedTiles, Vector3 visualPosition, int rotationIndex, int scaleBonus, float visualScaleBonus, bool lazyInitialization = false, float[] constructionPercentLimits = null)
        {
            // Builds the structure and instance at once, with no construction command. The
            // instance is added to the structure controller before it is initialized, and the
            // manager state is then notified of it.
            var structure = GenericFactory.Create<PCStructureInstance>(this);
            structure.InitializeWorldObject(position, centerTile, occupiedTiles, visualPosition, rotationIndex, 
                GetSize() + Vector2Int.one * scaleBonus, scaleBonus, visualScaleBonus);
            structure.InitializeStructure(lazyInitialization);

            var instance = GenericFactory.Create<PCBuildingInstance>(this);
            structure.WorldObjectController.BuildingInstances.Add(instance);
            instance.Initialize(this, structure, constructionPercentLimits);
            
            BuildingManager.GetState().OnNewBuildingInstance(instance);
            return instance;
            
        }
        
        /// <inheritdoc />
        public PCBuildingInstance ConstructImmediate(PCStructureInstance structure)
        {
            // Same as above, but attaches the new instance to a structure that already exists.
            var instance = GenericFactory.Create<PCBuildingInstance>(this);
            structure.WorldObjectController.BuildingInstances.Add(instance);
            instance.Initialize(this, structure, null);
            BuildingManager.GetState().OnNewBuildingInstance(instance);
            return instance;
        }
        /// <inheritdoc />
        public void OnConstructionCommandCanceled(PCConstructionCommand buildCommand)
        {
            // Upgrade commands report "Cancel upgrade" and all other commands report "Cancel". The
            // command finishes its own cancellation before paths are recalculated.
            Telemetry_BuildingConstructionStateChangedEvent(buildCommand.IsUpgrade() ? "Cancel upgrade" : "Cancel");

            buildCommand.FinishCanceledConstructionCommand();
            LogisticManager.RecalculatePaths();
        }

        /// <inheritdoc />
        public void OnConstructionCommandFinished(PCConstructionCommand buildCommand, bool isNewBuilding)
        {
            // Creates the finished instance on the command's structure. It grants the
            // first-reclaim achievement once, when the replaced instance belonged to a derelict
            // building. The command is then finished and destroyed immediately, and the manager
            // and onboarding are notified.
            Telemetry_BuildingConstructionStateChangedEvent("End");  
            var instance = GenericFactory.Create<PCBuildingInstance>(this);
            instance.Initialize(this, buildCommand.GetStructureInstance(), null);
            instance.GetStructureInstance().WorldObjectController.BuildingInstances.Add(instance);

            if (!BuildingManager.GetState().FirsReclaimAchieved &&
                buildCommand.ExistitngInstance?.GetBuildableArchetype() is PCBuilding existingBuilding &&
                existingBuilding.IsDerelict)
            {
                BuildingManager.GetState().AchieveFirstReclaim();
            }

            buildCommand.FinishConstructionCommand(instance);
            VMScriptableObject.DestroyImmediate(buildCommand);
            
            BuildingManager.GetState().OnNewBuildingInstance(instance);
            TriggerOnboardingRelatedTo2ndIsland();
        }

        /// <inheritdoc />
        public void Inspector_RetryFinishConstruction(PCConstructionCommand buildCommand,
            PCBuildingInstance buildingInstance)
        {
            // Finishes a command with an instance that already exists instead of creating one,
            // then performs the same cleanup and notifications as OnConstructionCommandFinished.
            buildCommand.FinishConstructionCommand(buildingInstance);
            VMScriptableObject.DestroyImmediate(buildCommand);
            
            BuildingManager.GetState().OnNewBuildingInstance(buildingInstance);
            TriggerOnboardingRelatedTo2ndIsland();
        }

        private void TriggerOnboardingRelatedTo2ndIsland()
        {
            // Only archetypes whose ID contains "Warehouse" take part.
            if (!Asset.Data.ID.Contains("Warehouse"))
            {
                return;
            }

            // Counts the distinct region availability IDs of this archetype's logistic point
            // tiles. For example, instances on regions 1, 1 and 2 give two distinct regions, which
            // is enough to trigger the districts onboarding sequence and the expedition return
            // flag.
            var logisticPointRegionAvailabilities = new List<int>();
            foreach (var building in BuildingInstances)
            {
                var id = building.LogisticPoint.Tile.RegionAvailabilityID;
                if (logisticPointRegionAvailabilities.Contains(id))
                {
                    continue;
                }

                logisticPointRegionAvailabilities.Add(id);
            }

            if (logisticPointRegionAvailabilities.Count < 2)
            {
                return;
            }
            
            OnboardingSequenceManager.GetState().TryTriggerSequenceById(PCDataOnboardingSequenceTuple.EStartingIDKey.Seq_Districts_DisctrictViewButton);
            FlagsController.AddExpeditionReturnFlagIfAllowed();
        }

        /// <inheritdoc />
        public void OnBuildingConstructionCommandDisposed(PCConstructionCommand command)
        {
        }

        /// <inheritdoc />
        public PCConstructionProductionCycleCommand ReplaceBuilding(PCBuilding finalArchetypeToBuild,
            PCBuildingInstance existingBuildingInstance, Action<PCConstructionProductionCycleCommand> beforeRunAction = null, bool useMaterials = true)
        {
            // Sends the "Replace" telemetry event, then rebuilds the existing instance's structure
            // as finalArchetypeToBuild, passing useMaterials through.
            Telemetry_BuildingConstructionStateChangedEvent("Replace");
            return OverrideBuilding(finalArchetypeToBuild, existingBuildingInstance, beforeRunAction, useMaterials);
        }

        /// <inheritdoc/>
        public PCConstructionProductionCycleCommand UpgradeBuilding(PCBuilding finalArchetypeToBuild,
            PCBuildingInstance existingBuildingInstance, Action<PCConstructionProductionCycleCommand> beforeRunAction = null)
        {
            // Plays the upgrade effect on the existing structure before the command is created. It
            // always uses materials, since OverrideBuilding's default is kept.
            PCTerrainGridController.Instance
                .RequestStructureEffect(existingBuildingInstance.GetStructureInstance(), TerrainGridManager.UpgradeBuildingEffectObject);
            Telemetry_BuildingConstructionStateChangedEvent("Upgrade");
            return OverrideBuilding(finalArchetypeToBuild, existingBuildingInstance, beforeRunAction);
        }

        /// <summary>
        /// Reuses the existing instance's structure, initializes the command with the target
        /// archetype and the instance it replaces, and always runs the command immediately. There
        /// is no autorun option here.
        /// </summary>
        private PCConstructionProductionCycleCommand OverrideBuilding(PCBuilding finalArchetypeToBuild, PCBuildingInstance existingBuildingInstance, Action<PCConstructionProductionCycleCommand> beforeRunAction = null, bool useMaterials = true)
        {
            var productionCycleCommand = GenericFactory.Create<PCConstructionProductionCycleCommand>(this);
            var structure = existingBuildingInstance.GetStructureInstance();
            productionCycleCommand.Initialize(structure, finalArchetypeToBuild, existingBuildingInstance, useMaterials);
            productionCycleCommand.AfterProductionCycleCreatedEventListeners += structure.OnAfterConstructionProductionCycleCreated;
            if (beforeRunAction != null)
            {
                productionCycleCommand.AfterProductionCycleCreatedEventListeners += beforeRunAction;
            }
            
            productionCycleCommand.InitializeContent(EStructureType.BuildingBuildCommand, structure, true);
            productionCycleCommand.Run();
            
            LogisticManager.RecalculatePaths();
            return productionCycleCommand;
        }

        /// <summary>
        /// Each entry "id*count" maps a skill to a slot count. An unknown skill ID, a non-numeric
        /// count or a repeated skill throws.
        /// </summary>
        public Dictionary<PCCitizenSkill, int> GetConstructionSlotsBySkills()
        {
            var output = new Dictionary<PCCitizenSkill, int>();
            foreach (var slotsSkills in Asset.Data.ConstructionSlotsSkills)
            {
                var skillData = SplitSlotsSkillData(slotsSkills);
                output.Add(CitizenManager.GetState().SkillsById[skillData[0]], int.Parse(skillData[1]));
            }

            return output;
        }

         

        /// <summary>
        /// True only with no modules and no module sets (null or empty), deposit production through
        /// a group, and immediate deconstruction on depletion. This is the case for which
        /// Initialize creates no resource sets.
        /// </summary>
        public bool IsAutoCollectableDepositBuilding
        {
            get
            {
                //is base building so it needs at least one module or ModuleSet
                if (Asset.Data.Modules == null || Asset.Data.Modules.Length == 0)
                    if (Asset.Data.ModuleSets == null || Asset.Data.ModuleSets.Length == 0)
                        if (Asset.Data.UseGroupForDepositProduction) //requires group
                            return Asset.Data.DeconstructImmediatelyAfterDepositDepletion; //requires turn this off

                return false;
            }
        }

        /// <summary>
        /// Movable only when the minimum workforce needed to move is above 0.
        /// </summary>
        public bool IsMovable => Asset.Data.MinimumWorforceToMove > 0;

        #region IStructureProviderComponent

        /// <summary>
        /// As an archetype, this provides only itself; every instance-level provider returns null.
        /// </summary>
        public PCStructureInstance ProvideStructureInstance => null;

        public PCBuildingInstance ProvideBuildingInstance => null;

        public PCBuilding ProvideBuilding => this;

        public PCLogisticRoad ProvideRoad => null;
        public PCLogisticRoadInstance ProvideRoadInstance => null;

        #endregion
        /// <inheritdoc />
        
        public IConstructionProductionCycleProvider ProvideConstructionCycleProvider => null;

        public PCMovingBuildingInstance ProvideMovingBuildingInstance => null;

        #endregion

        #region IPCBuildingRange
        /// <summary>
        /// Applies the cluster modifier for this building ID (1 without a cluster) on top of the
        /// trait-adjusted range of the first function, rounding twice. For example, 4 × 1.25 = 5,
        /// then 5 × 1.2 = 6. The returned range data gets the same value for both arguments.
        /// </summary>
        public PCBuildingRange.RangeData GetRange(PCCluster cluster)
        {
            var modifier = cluster?.ClusterTraitsManager.GetBuildingProductionRangeModifierFromCluster(Asset.Data.ID) ?? 1f;
            var function = Functions.First();
            var rangeFromData = Mathf.RoundToInt(GetRangeByFunction(function) * modifier);

            return new PCBuildingRange.RangeData(rangeFromData, rangeFromData);
        }
        #endregion

        public string GetBlueprintSoundName() => Asset.Data.BlueprintSound;
        public PCBuildingUiCategoryAsset GetBuildingCategory() => Category;

        /// <summary>
        /// By default the link points to this building's category in the main toolbar. A
        /// perk-locked building links to the tech tree node of the unlock perk that lists it.
        /// Failing that, it links to the law tree, naming the first law that unlocks it, or keeping
        /// the category ID when no law does.
        /// </summary>
        public KeyValuePair<PCHyperlinkAsset, string> GetHyperlinkData()
        {
            var hyperlinkedEntityId = Category ? Category.Id : "";
            var destinationDescription = PCDataHyperlinksTuple.EDestination.MainToolbar;
            var destinationChildDescription = PCDataHyperlinksTuple.EChildDestination.Category;

            if (IsPerkLocked()) {
                bool perkDone = false;
                var techTreePerks = TechTreeManager.GetState().PerksById.Values;
                foreach(var _perk in techTreePerks) {
                    if(_perk is PCTechTreePerkUnlock perk) {
                        foreach(var _provider in perk.ProvideStructureToLocks) {
                            if (_provider is PCBuilding building && building == this) {
                                hyperlinkedEntityId = _perk.GetId();
                                perkDone = true;
                                break;
                            }
                        }
                        if (perkDone) { 
                            destinationDescription = PCDataHyperlinksTuple.EDestination.TechTree;
                            destinationChildDescription = PCDataHyperlinksTuple.EChildDestination.Node;
                            break;
                        }
                    }
                }
                if(!perkDone) {                    
                    var laws = LawManager.GetState().LawsById.Values;
                    foreach (var law in laws) {
                        if (!law.UnlockedBuildings.IsNullOrEmpty() && law.UnlockedBuildings.Contains(this)) {
                            hyperlinkedEntityId = law.GetId();
                            break;
                        }
                    }
                    destinationDescription = PCDataHyperlinksTuple.EDestination.LawTree;
                    destinationChildDescription = PCDataHyperlinksTuple.EChildDestination.Node;
                }                
            }
            return new KeyValuePair<PCHyperlinkAsset, string>(HyperlinkManager.GetHyperlinkAssetByDestination(destinationDescription, destinationChildDescription), hyperlinkedEntityId);
        }

        public void UnlockConstructionOnDeepWater()
        {
            // Logs and leaves TilesGroups unchanged when the all-terrain group asset is missing or
            // has no instance.
            if (!TilesDefinitionsManager.TilesDefinitionsGroupsAssetsSet.AllTerrainGroup ||
                !TilesDefinitionsManager.GetState().TilesDefinitionsGroupsInstancesByIDs.TryGetValue(
                    TilesDefinitionsManager.TilesDefinitionsGroupsAssetsSet.AllTerrainGroup.Data.ID, out var allTerrainGroup))
            {
                Debug.LogError("AllTerrainGroup is not defined!");
                return;
            }
            
            TilesGroups = new List<PCTilesDefinitionsGroupInstance>() {allTerrainGroup};
        }

        public bool CanBeBuildAtHighTerrain()
        {
            // Only scavenger camps can be placed on high terrain, and only once the climbing perk
            // is unlocked.
            return IsScavengeCamp() && !TechTreeManager.GetState().ScavengerCampClimbingPerk.IsLocked(); 
        }

        public void RegisterDifferentLevelBuildingInstance(PCBuildingInstance buildingInstance)
        {
            _AllLevelsBuildingInstances.Add(buildingInstance);
        }

        public void RemoveDifferentLevelBuildingInstance(PCBuildingInstance buildingInstance)
        {
            _AllLevelsBuildingInstances.Remove(buildingInstance);
        }

        /// <summary>
        /// Accepts the link only if the caller lists this building as a next level, so previous and
        /// next links stay in step.
        /// </summary>
        public void RegisterPreviousLevelBuilding(PCBuilding building)
        {
            if (!building.NextLevelBuildings.Contains(this))
            {
                return;
            }

            PreviousLevelBuildings.Add(building);
        }

        /// <summary>
        /// Sends nothing for buildings that cannot join a cluster, or before the telemetry host is
        /// initialized. The payload holds the time of day, building ID, state label and current
        /// tick.
        /// </summary>
        public void Telemetry_BuildingConstructionStateChangedEvent(string state)
        {
            if (!CanJoinCluster()) return;
            if (!TelemetryManager.HostIsInitialized) { return; }
            var _building = new {
                time_of_day=TelemetryManager.Telemetry_Daytime,
                building_id = base.GetId(),
                building_constructionstate = state,        
                tick = TimeManager.CurrentTick
            };
            TelemetryManager.TrySetEvent("building_constructionstate_changed", _building);
        }
    }
}
#pragma warning restore CS1591
