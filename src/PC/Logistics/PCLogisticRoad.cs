/*
 * Holds the shared data for one road type and runs the life cycle of its placed pieces. Initialize
 * reads the asset to fill in the footprint tile groups, the pathfinding group, the material,
 * deconstruction and upgrade resource sets, the category and the size. Construction slots by skill
 * are filled in later, once citizen skills are ready. ConstructRoad starts a construction command
 * whose extra run condition charges materials, and OnConstructionCommandFinished turns that
 * command into a PCLogisticRoadInstance; ConstructImmidiately makes an instance with no command.
 * When an instance is disposed, control comes back through OnInstanceDisposed, which refunds
 * materials, drops the instance from RoadInstances and destroys it.
 */
using System;
using System.Linq;
using PC.Citizens;
using Sirenix.Utilities;
using System.Collections.Generic;
using PC.Buildings;
using PC.TerrainGrid;
using PC.Extensions;
using UnityEngine;
using Zenject;
using PC.Scenarios;
using IXRANEX;
using PC.TechTree;

namespace PC.Logistics
{
    public class PCLogisticRoad : VMAssetInstance<PCLogisticRoadAsset, PCDataRoadsTuple, PCLogisticRoad>, IBuildableArchetype, IVisibleArchetype, IStructureDetailsProvider, IPerkLock
    {
        /// <summary>
        /// Injected services. Initialize dereferences several of them, so injection has to happen
        /// before Initialize is called.
        /// </summary>
        [Inject]
        private PCResourceManager ResourceManager;

        [Inject]
        private PCLogisticManager LogisticManager;

        [Inject]
        private PCBuildingManager BuildingManager;

        [Inject]
        private PCDefaults Defaults;

        [Inject]
        private PCResourceSet.Factory ResourceSetFactory;

        [Inject]
        private PCTilesDefinitionsManager TilesDefinitionsManager;

        [Inject]
        private PCScenarioManager ScenarioManager;

        [SerializeField]
        [Inject]
        private PCCitizenManager CitizenManager;

        /// <summary>
        /// Built in Initialize from the asset's material list. The deconstruction and upgrade sets
        /// are derived from it, and UseConstructionMaterials charges it.
        /// </summary>
        [SerializeField]
        private PCResourceSet ConstructionMaterials;

        [SerializeField]
        private PCResourceSet UpgradeProducts;

        [field: SerializeField]
        public PCResourceSet DeconstructionProducts { get; private set; }

        [field: SerializeField]
        public PCTileDefinitionInstance TilesTypeOverride { get; private set; }

        [field: SerializeField]
        public PCBuildingUiCategoryAsset Category { get; private set; }

        [SerializeField]
        private Vector2Int Size;

        /// <summary>
        /// Empty after Initialize and filled only when the citizen skills initialized event fires.
        /// </summary>
        [field: SerializeField]
        public Dictionary<PCCitizenSkill, int> ConstructionSlotsBySkills { get; private set; }

        /// <summary>
        /// Passed as the factor when deconstruction products are built from the materials and when
        /// ReturnConstructionMaterials hands materials back.
        /// </summary>
        [SerializeField]
        private float DemountFactor = 0.5f;

        /// <summary>
        /// One group per resolved footprint id, in footprint order. Ids that do not resolve are
        /// left out, and a footprint whose entries are all equal collapses to a single group.
        /// </summary>
        [field: SerializeField]
        public List<PCTilesDefinitionsGroupInstance> TilesGroups { get; private set; }

        /// <summary>
        /// The group with id "SG" if the tiles manager has one, otherwise the first footprint
        /// group.
        /// </summary>
        [field: SerializeField]
        public PCTilesDefinitionsGroupInstance TileGroupForFindPath { get; private set; }

        /// <summary>
        /// Live instances of this road type. Instances are added when built directly or when a
        /// construction finishes, and removed in OnInstanceDisposed.
        /// </summary>
        public List<PCLogisticRoadInstance> RoadInstances = new List<PCLogisticRoadInstance>();

        /// <summary>
        /// True when a scenario is set to run or the asset asks for it. UnlockPerkState clears it.
        /// </summary>
        [SerializeField]
        private bool PerkLock;

        [field: SerializeField]
        public event Action<IPerkLock> EventPerkLockUnlocked;

        public bool HaveTilesGroups()
        {
            return TilesGroups.Count > 0;
        }

        public bool IsSingleTilesGroups()
        {
            return TilesGroups.Count == 1;
        }

        /// <summary>
        /// TilesGroups is empty when no footprint id resolved, and the list indexer then throws.
        /// </summary>
        public PCTilesDefinitionsGroupInstance GetFirstTilesGroup()
        {
            return TilesGroups[0];
        }

        /// <summary>
        /// The order of steps matters here: materials have to exist before the deconstruction and
        /// upgrade sets are derived from them, and the tile groups have to exist before the "SG"
        /// fallback reads the first one.
        /// </summary>
        public override void Initialize(PCLogisticRoadAsset asset)
        {
            base.Initialize(asset);
            
            // The footprint count check below runs while Size still holds this 1x1 value; the
            // asset's size replaces it afterwards.
            Size = new Vector2Int(1, 1);
            
            TilesGroups = new List<PCTilesDefinitionsGroupInstance>();
            
            var footprint = asset.Data.Footprint;
            
            bool areEqual = false;
            
            // Only footprints with more than one entry are tested. For example, four equal ids
            // collapse to a one-entry array with a warning, and areEqual then skips the size
            // check.
            if (footprint.Length > 1)
            {
                string first = footprint[0];
                areEqual = footprint.Length == footprint.Count(f => f == first);
                if (areEqual)
                {
                    footprint = new []{first};
                    Debug.LogWarning("[" + Asset.Data.ID + "] all Footprints are the same: " + first);
                }
            }
            
            // Unknown ids are logged and skipped, so TilesGroups can end up shorter than the
            // footprint.
            foreach (string id in footprint)
            {
                if (TilesDefinitionsManager.GetState().TilesDefinitionsGroupsInstancesByIDs.TryGetValue(id, out PCTilesDefinitionsGroupInstance tilesDefinitionsGroupInstance))
                {
                    TilesGroups.Add(tilesDefinitionsGroupInstance);
                }
                else
                {
                    Debug.LogError("[" + Asset.Data.ID + "] Group not exists: " + id);
                }
            }

            if (TilesDefinitionsManager.GetState().TilesDefinitionsGroupsInstancesByIDs.TryGetValue("SG", out var groupForFindPath))
            {
                TileGroupForFindPath = groupForFindPath;
            }
            else
            {
                // This fallback indexes TilesGroups, so it throws when no footprint group was
                // resolved.
                TileGroupForFindPath = GetFirstTilesGroup();
                Debug.LogError("[" + Asset.Data.ID + "] Group not exists: " + "SG");
            }
           
            // This runs only when the footprint was not collapsed. It compares the entry count
            // with width times length from GetSize.
            if (!areEqual)
            {
                int sizeSum = GetSize().x * GetSize().y;
                if (footprint.Length != GetSize().x * GetSize().y)
                {
                    Debug.LogError("[" + Asset.Data.ID + "] different Footprints and size mismatch " + sizeSum + "|" + footprint.Length);
                }   
            }
            
            // The material set is built first because the two sets below copy from it.
            ConstructionMaterials = ResourceSetFactory.Create(this);
            ConstructionMaterials.InitializeSetWithResources(asset.Data.Materials, 1f, 1f);

            DeconstructionProducts = ResourceSetFactory.Create(this);
            DeconstructionProducts.AddFromAnother(ConstructionMaterials, DemountFactor);
            DeconstructionProducts.RemoveAllEmpty();

            // The override is looked up only when an id is given. A failed lookup is logged and
            // the property is left unchanged.
            if (!Asset.Data.TilesTypeOverride.IsNullOrEmpty())
            {
                if (TilesDefinitionsManager.TryGetDefinitionInstanceById(Asset.Data.TilesTypeOverride, out PCTileDefinitionInstance tileDefinitionInstance))
                {
                    TilesTypeOverride = tileDefinitionInstance;
                }
                else
                {
                    Debug.LogError("TryGetDefinitionInstanceById failed for id: " + Asset.Data.TilesTypeOverride);
                }
            }
            
            UpgradeProducts = ResourceSetFactory.Create(this);
            // Upgrade products are the construction materials scaled by the global factor from the
            // defaults.
            UpgradeProducts.AddFromAnother(ConstructionMaterials, Defaults.UpgradeMaterialsToProductsFactor);
            UpgradeProducts.RemoveAllEmpty();
            
            Category = BuildingManager.GetCategory(asset.Data.BuildingCategory);
            Size = asset.GetSize();

            ConstructionSlotsBySkills = new Dictionary<PCCitizenSkill, int>();
			
            // The handler removes itself when it runs, so it fills the slots once.
            CitizenManager.GetState().EventSkillsInitialized += InitializePrefferedSlotsSkills;

            PerkLock = ScenarioManager.ScenarioToRun || Asset.Data.PerkLock;
        }

        /// <summary>
        /// Each entry has the form skillId*count. For example, an entry with count 3 gives that
        /// skill 3 slots. A missing '*' or a non-numeric count throws, and a repeated skill throws
        /// in Dictionary.Add.
        /// </summary>
        private void InitializePrefferedSlotsSkills()
        {
            CitizenManager.GetState().EventSkillsInitialized -= InitializePrefferedSlotsSkills;
			
            foreach (string rawData in Asset.Data.ConstructionSlotsSkills)
            {
                string[] parsed = rawData.Split('*');
                ConstructionSlotsBySkills.Add(CitizenManager.GetState().SkillsById[parsed[0]], int.Parse(parsed[1]));
            }
        }

        /// <summary>
        /// Starts timed construction and returns the command as the structure content.
        /// </summary>
        public PCStructureContent ConstructRoad(Vector2Int centerTilePosIndex,
            PCTerrainGridTile centerTile,
            List<PCTerrainGridTile> occupiedTiles,
            Vector3 visualPosition,
            int rotationIndex,
            int scaleBonus,
            float visualScaleBonus,
            Action<PCConstructionCommand> beforeRunAction = null)
        {
            PCStructureInstance structureInstance = null;
            bool createStructure = true;

            // An existing structure on the center tile is reused, unless its content is an
            // auto-collectable deposit building; in that case, or when the tile is empty, a new
            // structure is created.
            if (centerTile.TryGetStructure(out structureInstance))
            {
                createStructure = structureInstance.GetStructureContent() is PCBuildingInstance buildingInstance && buildingInstance.Building.IsAutoCollectableDepositBuilding;
            }
            
            if (createStructure)
            {
                structureInstance = GenericFactory.Create<PCStructureInstance>(this);
                // The bonus is added to both dimensions. For example, a 1x1 road with scaleBonus 1
                // gets a 2x2 area.
                structureInstance.InitializeWorldObject(centerTilePosIndex, centerTile, occupiedTiles, visualPosition, rotationIndex, GetSize() + Vector2Int.one * scaleBonus, scaleBonus, visualScaleBonus);
                structureInstance.InitializeStructure();
            }

            PCConstructionProductionCycleCommand command = GenericFactory.Create<PCConstructionProductionCycleCommand>(this);
            // Materials are charged through this condition. It returns false and takes nothing
            // when resources are short.
            command.AdditionalRunCondition = UseConstructionMaterials;
            command.Initialize(structureInstance, this);
            
            // Both listeners are attached before Run, so they are already in place when the
            // command runs.
            command.AfterProductionCycleCreatedEventListeners += structureInstance.OnAfterConstructionProductionCycleCreated;
			if(beforeRunAction != null)
				command.AfterProductionCycleCreatedEventListeners += beforeRunAction;
            
            command.InitializeContent(EStructureType.RoadBuildCommand, structureInstance);
            structureInstance.RefreshGridArea();
            command.Run();
            
            // Bridge commands get their state controller only after the command has run.
            if (IsBridge())
                command.InitializeStateBridgeController();
            
            LogisticManager.GetState().InvokeEventLogisticRoadConstructing(this, command);

            // Walls do not change path data here, so the recalculation is skipped for them.
            if (IsWall() == false)
            {
                LogisticManager.RecalculatePaths();
            }
            
            return command;
        }

        /// <summary>
        /// When the logistic state says this road needs materials, the road must have the full set
        /// or the method returns false without raising the price counter. Roads that need no
        /// materials always pass and still raise the counter.
        /// </summary>
        private bool UseConstructionMaterials()
        {
            if (LogisticManager.GetState().ShouldRoadUseMaterials(this))
            {
                if (ResourceManager.HaveResources(GetConstructionMaterials()))
                    ResourceManager.TakeResources(GetConstructionMaterials(), new Tuple<string, string>(EResourceChangeSourceType.Consumption.ToString(), "Construction of " + ProvideRoad.GetAssetID()));
                else
                {
                    return false;
                }
            }
            
            LogisticManager.GetState().IncreaseRoadPriceCounter(this);

            return true;
        }

        /// <summary>
        /// Mirrors UseConstructionMaterials in reverse: the counter is lowered first, then the
        /// materials check decides whether to refund, scaled by DemountFactor.
        /// </summary>
        private void ReturnConstructionMaterials()
        {
            LogisticManager.GetState().DecreaseeRoadPriceCounter(this);
            
            if (LogisticManager.GetState().ShouldRoadUseMaterials(this))
                ResourceManager.AddResources(GetConstructionMaterials(), GetDemountFactor(), new Tuple<string, string>(EResourceChangeSourceType.Consumption.ToString(), "Construction cancelled"));
        }

        /// <summary>
        /// Builds a finished road with no command and no material charge. The instance is
        /// registered before its structure exists, lazyInitialization is passed on to the
        /// structure, and paths are recalculated even for walls.
        /// </summary>
        public PCLogisticRoadInstance ConstructImmidiately(
            Vector2Int position,
            PCTerrainGridTile centerTile,
            List<PCTerrainGridTile> occupiedTiles,
            Vector3 visualPosition,
            int rotationIndex,
            int scaleBonus,
            float visualScaleBonus,
            bool lazyInitialization = false)
        {
            PCLogisticRoadInstance instance = GenericFactory.Create<PCLogisticRoadInstance>(this);

            RoadInstances.Add(instance);
            
            PCStructureInstance structureInstance = GenericFactory.Create<PCStructureInstance>(this);
            structureInstance.InitializeWorldObject(position, centerTile, occupiedTiles, visualPosition, rotationIndex, GetSize() + Vector2Int.one * scaleBonus, scaleBonus, visualScaleBonus);
            structureInstance.InitializeStructure(lazyInitialization);

            instance.Initialize(this, structureInstance);
            
            LogisticManager.RecalculatePaths();
            
            return instance;
        }

        /// <summary>
        /// A null or already disposed instance is logged and ignored. Otherwise the instance's
        /// Dispose leads back here through OnInstanceDisposed.
        /// </summary>
        public void DisposeInstance(PCLogisticRoadInstance instance)
        {
            if (instance == null)
            {
                VMDebug.InstanceDoesntExist(GetType());
                return;
            }

            if (instance.WasDisposed())
            {
                VMDebug.ErrorInstanceMultipleDispose(GetType());
                return;
            }
            
            instance.Dispose();
        }

        /// <summary>
        /// Called from the instance's OnDisposed. It refunds materials, unregisters the instance,
        /// raises the deconstructed event, recalculates paths for non-walls and finally destroys
        /// the object.
        /// </summary>
        public void OnInstanceDisposed(PCLogisticRoadInstance instance)
        {
            if (instance == null)
            {
                VMDebug.InstanceDoesntExist(GetType());
                return;
            }

            ReturnConstructionMaterials();
            
            RoadInstances.Remove(instance);

            LogisticManager.GetState().InvokeEventLogisticRoadDeconstructed(instance);

            if (IsWall() == false)
            {
                LogisticManager.RecalculatePaths();
            }
            
            // The object is destroyed last because the steps before it still use the instance.
            DestroyImmediate(instance);
        }

        public string GetVisibleAssetName()
        {
            return Asset.name;
        }

        public EVisibleObjectType GetVisibleObjectType()
        {
            return EVisibleObjectType.Structure;
        }
        
        #region Traits Cache
        
        public PCResourceSet GetConstructionMaterials()
        {
            return ConstructionMaterials;
        }
        
        public float GetDemountFactor()
        {
            return DemountFactor;
        }
        
        public int GetConstructingProductionPoints()
        {
            return Asset.Data.ConstructingProductionPoints;
        }
        
        /// <summary>
        /// Fixed at zero for every road type, as is the unpacking count below.
        /// </summary>
        public int GetPackingProductionPoints()
        {
            return 0;
        }
        
        public int GetUnpackingProductionPoints()
        {
            return 0;
        }
        
        public int GetConstructingWorkforceSlots()
        {
            return Asset.Data.ConstructingWorkforceSlots;
        }
        
        #endregion
        
        public EStructureType GetStructureType()
        {
            return EStructureType.Road;
        }

        /// <summary>
        /// Width and length come from Size, which stays 1x1 until Initialize reads the asset size.
        /// </summary>
        public int GetWidth()
        {
            return Size.x;
        }

        public int GetLength()
        {
            return Size.y;
        }

        public int GetLevel()
        {
            return 0;
        }

        public Vector2Int GetSize()
        {
            return Size;
        }

        public string GetAssetID()
        {
            return Asset.Data.ID;
        }

        public string GetName()
        {
            return Asset.Data.Name;
        }

        public string GetNameKey()
        {
            return Asset.Data.NameKey;
        }

        public string GetDescription()
        {
            return Asset.Data.DescriptionKey.GetTranslationFromId();
        }

        public string GetDescriptionKey()
        {
            return Asset.Data.DescriptionKey;
        }

        public Sprite GetIcon()
        {
            return Asset.GetIcon;
        }

        public GameObject GetPrefab()
        {
            return Asset.Prefab;
        }

        /// <summary>
        /// A road type has one prefab, so the variant lookups below return it whatever name they
        /// are given.
        /// </summary>
        public List<GameObject> GetAllAvailablePrefabs()
        {
            return new List<GameObject> { GetPrefab() };
        }

        public GameObject GetRandomPrefabVariant()
        {
            return GetPrefab();
        }

        public GameObject GetPrefabVariantByName(string variantName)
        {
            return GetPrefab();
        }

        public bool IsPrefabWithGivenNameAvailableForThisBuilding(string prefabName)
        {
            return GetPrefab().name == prefabName;
        }

        public bool PrefabUseLegacyWorldScale()
        {
            return Asset.PrefabUseLegacyWorldScale;
        }

        public bool IsOnWaterSurface()
        {
            return false;
        }

        public Color GetPrimitiveColor()
        {
            return Asset.PrimitiveColor;
        }

        public bool IsBuildable()
        {
            return Asset.Data.Constructable;
        }

        public bool CanBuildNow()
        {
            return true;
        }

        /// <summary>
        /// The command is finished before anything else is done. Paths are recalculated on every
        /// cancel, walls included, and the event is raised last.
        /// </summary>
        public void OnConstructionCommandCanceled(PCConstructionCommand command)
        {
            command.FinishCanceledConstructionCommand();

            // Only a started command took the price; the start marks it for deconstruction.
            if (command.NeedDeconstructionAfterCancel)
                ReturnConstructionMaterials();
            LogisticManager.RecalculatePaths();
            LogisticManager.GetState().InvokeEventLogisticRoadConstructionCanceled(this, command);
        }

        /// <summary>
        /// Creates the instance on the command's structure and finishes the command before
        /// destroying it. Walls and platforms never count toward the cumulative roads built, even
        /// when isNewRoad is true.
        /// </summary>
        public void OnConstructionCommandFinished(PCConstructionCommand command, bool isNewRoad)
        {
            PCLogisticRoadInstance instance = GenericFactory.Create<PCLogisticRoadInstance>(this);
            RoadInstances.Add(instance);
            
            instance.Initialize(this, command.GetStructureInstance());
            
            command.FinishConstructionCommand(instance);
            DestroyImmediate(command);
            
            isNewRoad = isNewRoad && !IsWall() && !IsPlatform();
            if (isNewRoad)
                BuildingManager.GetState().IncreaseCumulativeBuildRoadsCount();
            
            LogisticManager.RecalculatePaths();
        }
        
        /// <summary>
        /// Roads do nothing when a construction command is disposed.
        /// </summary>
        public void OnBuildingConstructionCommandDisposed(PCConstructionCommand command)
        { }

        public bool IsPerkLocked()
        {
            return PerkLock;
        }

        /// <summary>
        /// Each call adds another subscription, so registering the same delegate twice makes it run
        /// twice.
        /// </summary>
        public void NotifyOnUnlock(Action<IPerkLock> onUnlock)
        {
            EventPerkLockUnlocked += onUnlock;
        }

        /// <summary>
        /// Acts only while locked, so repeated calls unlock the category and raise the event once.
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

        public PCResourceSet GetDefaultDeconstructionProducts()
        {
            return DeconstructionProducts;
        }

        public PCResourceSet GetUpgradeProducts()
        {
            return UpgradeProducts;
        }

        public Dictionary<PCCitizenSkill, int> GetConstructionSlotsBySkills()
        {
            return ConstructionSlotsBySkills;
        }

        public PCLogisticRoad GetRelatedConnector => LogisticManager.GetAllRoads().Get(Asset.Data.RelatedConnector);
        
        public bool IsRegionsConnector()
        {
            return Asset.IsRegionsConnector();
        }

        public bool IsWall()
        {
            return Asset.IsWall();
        }

        public bool IsBridge()
        {
            return Asset.IsBridge();
        }

        public bool IsPlatform()
        {
            return Asset.IsPlatform();
        }
        
        /// <summary>
        /// At the type level only ProvideRoad is non-null; instances supply the structure.
        /// </summary>
        public PCStructureInstance ProvideStructureInstance => null;
        public PCBuildingInstance ProvideBuildingInstance => null;
        public PCBuilding ProvideBuilding => null;
        public PCLogisticRoad ProvideRoad => this;
        public PCLogisticRoadInstance ProvideRoadInstance => null;

        public IConstructionProductionCycleProvider ProvideConstructionCycleProvider => null;
        
        public PCMovingBuildingInstance ProvideMovingBuildingInstance => null;
        
        public string GetBlueprintSoundName()
        {
            return Asset.Data.BlueprintSound;
        }
        
        public PCBuildingUiCategoryAsset GetBuildingCategory()
        {
            return Category;
        }
    }
}
