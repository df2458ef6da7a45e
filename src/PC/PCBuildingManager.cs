/*
 * Turns the active building assets into runtime PCBuilding objects, keeps them in the runtime
 * state keyed by asset ID, and answers queries about buildings, their instances and resource flow
 * by summing over buildings that have instances. It also caches colored material clones, keyed by
 * shared material and then by color, so every instance asking for the same color gets the same
 * clone. Initialize fills BuildingById and must run before LateInitialize and before any lookup or
 * query. The building, category and service asset sets are exposed to the data-refresh path and
 * can be reloaded by worksheet name. The building picked for construction is stored in a field and
 * announced to the runtime state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PC.Citizens;
using PC.TechTree;
using UnityEngine;
using IXRANEX;
using PC.Conditions;
using Sirenix.Serialization;
using Sirenix.Utilities;
using Zenject;

namespace PC
{
    /// <summary>
    /// A ScriptableObject asset, so its serialized fields are set in the editor, while the injected
    /// fields are filled by Zenject at runtime.
    /// </summary>
    [CreateAssetMenu(fileName = "PCBuildingManager", menuName = "PC/BuildingManager")]
    public class PCBuildingManager : PCManagerWithState<PCBuildingManagerState>, IModableManager
    {
        /// <summary>
        /// NonSerialized keeps the injected reference out of the saved asset.
        /// </summary>
        [Inject, NonSerialized] public PCCitizenManager CitizenManager;

        [SerializeField] private PCBuildingsAssetSet Buildings;
        public PCBuildingsAssetSet BuildingSet => Buildings;

        [Inject, HideInInspector] public PCBuildingFunction.FunctionFactory BuildingFunctionFactory;

        [SerializeField] private BuildingCategoriesAssets CategoriesAssets;
        public BuildingCategoriesAssets BuildingCategoriesAssets => CategoriesAssets;
        
        public PCBuildingAsset Radio;
        
        public PCBuildingAsset ScavengerCamp;
        
        public PCBuildingAsset ScavengerCampDerelict;
        
        public PCBuildingAsset ScavengerCampResourcesDerelict;

        public PCBuildingServiceAssetManager ServiceAssetManager;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticFieldsOnGameStart()
        {
        }

        /// <summary>
        /// The three sets come back in a fixed order: buildings, categories, services.
        /// CategoriesAssets and ServiceAssetManager must be assigned, because their sets are read
        /// through them.
        /// </summary>
        public override List<VMAbstractAssetSet> GetAssetSets()
        {
            return new List<VMAbstractAssetSet>
            {
                Buildings,
                CategoriesAssets.CategoryAssetSet,
                ServiceAssetManager.ServiceAssetSet,
            };
        }
        
        public const string Special_EncampmentID = "Special_Encampment";

        [field: SerializeField] public Material DefaultMaterial { get; private set; }
        [field: SerializeField] public Shader StandardLitShader { get; private set; }
        [field: SerializeField] public Shader DefaultBuildingShader { get; private set; }
        [field: SerializeField] public PCBuildingAsset ShackAsset { get; private set; }

        /// <summary>
        /// Two-level cache: shared source material, then color, then the tinted clone. JsonIgnore
        /// keeps it out of JSON saves.
        /// </summary>
        [Serializable, IXRANEX.JsonIgnoreSerialization] public class ColorToMaterialDictionary : Dictionary<Color32, Material>{}
        [Serializable, IXRANEX.JsonIgnoreSerialization] public class SharedMaterialToColorToMaterialDictionary : Dictionary<Material, ColorToMaterialDictionary> {}
        [JsonIgnore, SerializeField]
        public SharedMaterialToColorToMaterialDictionary SharedMaterialToColorToMaterialInstance = new ();

        private Dictionary<string, PCBuildingFunction> PCBuildingFunctionById = new ();
        
        //returns instance
        public Material TryGetOrCreateMaterialInstance(Material material, Color32 color)
        {
            // A null or destroyed material skips all the work below, and null is returned.
            Material instance = null;
            if (!material.SafeIsUnityNull())
            {
                var instanceName = material.name;
            
                bool foundDictionary = false;
                ColorToMaterialDictionary dict = null;
                bool colorEntryExists = false;
                bool createNewInstance = false;
                // Only clones made by this method get the '@' prefix (see the naming step below),
                // so this tells a clone apart from a shared material.
                if (instanceName[0] == '@') //instance has already been created
                {
                    // In play mode, a clone tinted with another base color is not reused. For
                    // example, a red clone asked for blue goes to the clone path to fetch or make
                    // a blue one.
                    if (Application.isPlaying && material.HasProperty(ShaderPropertyIDs.BaseColor)
                        && !((Color32)material.GetColor(ShaderPropertyIDs.BaseColor)).Equals(color))
                    {
                        instance = null;
                        createNewInstance = true;
                    }
                    else
                    {
                        // Otherwise the clone itself is the answer: in edit mode, without a
                        // BaseColor property, or when the color already matches.
                        instance = material; 
                        // Clones using the DefaultMaterial shader are registered under
                        // DefaultMaterial, so later requests for the same color reuse this clone.
                        if (DefaultMaterial && material.shader == DefaultMaterial.shader)  //instance has already been created with the new/updated shared material - used only if constructing a new version of the object, as that lets us control the shared material without detecting when swapping out everything to create a new Level40 from scratch
                        {
                            if (SharedMaterialToColorToMaterialInstance.TryGetValue(DefaultMaterial, out dict) && dict != null)  
                            {
                                foundDictionary = true;
                                // TryGetValue overwrites instance, to null when the color is
                                // missing, so each branch below sets it back to the passed clone.
                                if (dict.TryGetValue(color, out instance))
                                {
                                    colorEntryExists = true;
                                }
                            }
                            // Every branch ends with the passed clone as both the result and the
                            // cache entry for this color under DefaultMaterial. This replaces any
                            // other clone stored there.
                            if (!foundDictionary)
                            {
                                dict = new ColorToMaterialDictionary();
                                dict.Add(color, material);
                                SharedMaterialToColorToMaterialInstance.Add(DefaultMaterial, dict);
                            }
                            else if (!colorEntryExists)
                            {
                                instance = material;
                                dict.Add(color, material);
                            }
                            else if (instance != material)
                            {
                                dict[color] = material;
                                instance = material;
                            }
                        }
                    }
                }
                else
                {
                    // A shared (non-'@') material always goes through the clone path.
                    createNewInstance = true;
                }

                if (createNewInstance)
                {
                    // Any material sharing DefaultMaterial's shader is keyed under DefaultMaterial
                    // itself, and new clones are copied from DefaultMaterial instead of from the
                    // passed material.
                    if (DefaultMaterial && material.shader == DefaultMaterial.shader) //For reload pipeline
                    {
                        material = DefaultMaterial;
                    }

                    // A cached clone for this color, if present, becomes the result here.
                    if (SharedMaterialToColorToMaterialInstance.TryGetValue(material, out dict) && dict != null)   //iterate through existing shared materials that have clone versions
                    {
                        foundDictionary = true;
                        if (dict.TryGetValue(color, out instance))
                        {
                            colorEntryExists = true;
                        }
                    }
                    else //if shared material has not been initialized, do so
                    {
                        // The first request for a source material creates its empty color map, so
                        // the lookups below always have a dictionary.
                        dict = new ColorToMaterialDictionary();
                        SharedMaterialToColorToMaterialInstance.Add(material, dict);
                        foundDictionary = true;
                    }

                    // SafeIsUnityNull also catches a cached clone that has been destroyed. In that
                    // case colorEntryExists is true and the entry is overwritten rather than
                    // added, since Add would throw on the existing key.
                    if (instance.SafeIsUnityNull())
                    {
                        instance = Instantiate(material);
                        // Both BaseColor and UnlitColor are set, so the tint applies whichever of
                        // the two properties the shader reads.
                        instance.SetColor(ShaderPropertyIDs.BaseColor, color);
                        instance.SetColor(ShaderPropertyIDs.UnlitColor, color);
                        // The '@' prefix is what the check near the top tests, so passing this
                        // clone back in does not clone it again. The instance ID keeps names
                        // unique.
                        instance.name = "@" + material.name + "_" + instance.GetInstanceID() + "(Clone)";
                    
                        if (colorEntryExists)
                        {
                            dict[color] = instance;
                        }
                        else
                        {
                            dict.Add(color, instance);
                        }
                    }
                }
            }

            return instance;
        }

        /// <summary>
        /// Only the dictionaries are emptied. Destroy is not called on the clones, and later
        /// requests build new ones.
        /// </summary>
        public void CleanupSharedMaterialsCache()
        {
            SharedMaterialToColorToMaterialInstance.Clear();
        }

        public void Initialize()
        {
            RuntimeState.Initialize();
            // Only assets whose Data.IsActive is set get a runtime building.
            foreach (var asset in ActiveBuildingsAssets)
            {
                if (asset == null)
                {
                    // Null entries in the asset set are logged and skipped instead of stopping
                    // initialization.
                    Debug.LogWarning("PCBuildingManager.Initialize: asset is null");
                    continue;
                }
                
                var building = GenericFactory.Create<PCBuilding>(RuntimeState, nameof(PCBuilding));
                building.name = asset.name;
                building.Initialize(asset);
                // Perk lock and unlock events of each building are forwarded to the state's
                // NotifyStructureUnlocked.
                building.EventPerkLockUnlocked += GetState().NotifyStructureUnlocked;
                // Dictionary.Add throws on a repeated ID, so two active assets with the same
                // Data.ID stop Initialize partway.
                RuntimeState.BuildingById.Add(asset.Data.ID, building);
                // Constructable buildings, encampments excepted, start in the achievement list of
                // buildings not yet built.
                if (building.IsConstructable() && !building.IsEncampment())
                {
                    RuntimeState.Achievement_BuildingsLeftToBuilt.Add(asset.Data.ID);
                }
            }

            // Every category starts out locked and is added in UI index order.
            var categories = BuildingCategoriesAssets.GetOrderedCategoriesByUiIndex();
            categories.ForEach(category =>
            {
                GetState().LockedBuildingCategories.Add(category);
            });
        }

        /// <summary>
        /// Walks every building Initialize created, so it must be called after Initialize.
        /// </summary>
        public void LateInitialize()
        {
            RuntimeState.BuildingById.Values.ForEach(a =>
            {
                a.LateInitialize();
            });
        }

        public bool TryGetBuilding(string id, out PCBuilding building)
        {
            return RuntimeState.BuildingById.TryGetValue(id, out building);
        }

        public bool TryGetBuildingService(string id, out PCBuildingService buildingService)
        {
            return RuntimeState.BuildingServiceById.TryGetValue(id, out buildingService);
        }

        public PCBuildingAsset GetBuildingAsset(string id)
        {
            return Buildings.GetCategory(id);
        }

        /// <summary>
        /// The live dictionary is returned, not a copy, so changes made by callers change the
        /// runtime state.
        /// </summary>
        public Dictionary<string, PCBuilding> GetAllBuildings()
        {
            return RuntimeState.BuildingById;
        }

        public List<PCStructureInstance> GetBuiltOrUnderConstructionStructureInstances()
        {
            // Keeps structures whose archetype is a PCBuilding, built or still under construction,
            // and drops any being deconstructed.
            return GetState().CreatedStructures.Structures.Where(structure => structure.GetBuildableArchetype() is PCBuilding && !structure.IsDuringDeconstruction()).ToList();
        }

        public List<PCStructureInstance> GetStructuresForWarehouse(PCBuildingInstance warehouseBuildingInstance)
        {
            // Unlike the method above, keeps structures that are being deconstructed.
            return GetState().CreatedStructures.Structures.Where(structure => structure.GetBuildableArchetype() is PCBuilding).ToList();
        }

        public void OnGameLoaded()
        {
            GetState().OnGameLoaded();
        }

        /// <summary>
        /// Both selection fields are JsonIgnore, so they are not written to saves and start empty
        /// after loading.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public PCBuilding ChosenBuildingToBuild;
        
        [Newtonsoft.Json.JsonIgnore]
        public PCBuildingInstance ChosenBuildingToVisualizeDistanceLine;

        public void ChooseBuildingToBuild(PCBuilding building)
        {
            // A null building turns construction mode off. A non-null one stores it and turns
            // construction mode on for it.
            if (building != null)
            {
                ChosenBuildingToBuild = building;
                RuntimeState.NotifyConstructionModeOn(ChosenBuildingToBuild);
            
            }
            else
            {
                ChosenBuildingToBuild = null;
                RuntimeState.NotifyConstructionModeOff();
            }
        }

        public void ChooseBuildingToVisualizeDistanceLine(PCBuildingInstance building)
        {
            if (building != null)
            {
                ChosenBuildingToVisualizeDistanceLine = building;
            }
            else
            {
                ChosenBuildingToVisualizeDistanceLine = null;
            }
        }

        /// <summary>
        /// Counts only finished, standing instances. Those with a deconstruction command, or whose
        /// structure content is still a PCConstructionProductionCycleCommand, are skipped. The
        /// ActiveFunction "is T" test also matches subclasses of T.
        /// </summary>
        public List<PCBuildingInstance> GetBuiltBuildingInstancesWithFunctionType<T>() where T : PCBuildingFunctionAbstract
        {
            var buildings = RuntimeState.BuildingById.Values.Where(a => a.BuildingInstances.Any()).ToList();
            List<PCBuildingInstance> instances = new();
            foreach (var building in buildings)
            {
                foreach (var instance in building.BuildingInstances)
                {
                    if (instance.BuildingDeconstructionCommand == null && instance.GetStructureInstance().GetStructureContent() is not PCConstructionProductionCycleCommand)
                    {
                        if (instance.ActiveFunction is T)
                        {
                            instances.Add(instance);
                        }
                    }
                }
            }

            return instances;
        }

        /// <summary>
        /// Re-filtered on each use, so buildings that gained or lost instances since the last call
        /// are counted correctly.
        /// </summary>
        private IEnumerable<PCBuilding> BuildingsWithInstances => RuntimeState.BuildingById.Values.Where(activity => activity.BuildingInstances.Count > 0);

        public int GetPredictedOverallResourceProduction(string resourceId, bool countWhatLeftInMilestone)
        {
            // A sum over buildings with instances. For example, two buildings predicting 5 and 3
            // units give 8, and with no instances the result is 0.
            int predictedProduction = BuildingsWithInstances.Sum(a => a.PredictedResourceProductionAmount(resourceId, countWhatLeftInMilestone));
            return predictedProduction;
        }

        public int GetOverallResourceProductionPerMonth(string resourceId)
        {
            return BuildingsWithInstances.Sum(a => a.GetResourceProductionAmountPerMonth(resourceId));
        }

        public float GetDailyResourceProduction(string resourceId)
        {
            return BuildingsWithInstances.Sum(a => a.GetDailyProductionOutcomeForResource(resourceId));
        }

        public float GetDailyProductionDemandForResource(string resourceId)
        {
            return BuildingsWithInstances.Sum(a => a.GetDailyProductionDemandForResource(resourceId));
        }

        public int GetPredictedOverallBuildingResourceConsumption(PCResource resource, bool countWhatLeftInMilestone)
        {
            return BuildingsWithInstances.Sum(a => a.PredictedResourceProductionConsumptionAmount(resource.GetId(), countWhatLeftInMilestone));
        }

        public bool IsResourceProduced(string resourceID)
        {
            // True as soon as one building with instances reports production. False when no
            // building has instances.
            return BuildingsWithInstances.Any(building => building.IsProducingResource(resourceID));
        }

        public bool IsResourceProduced(PCResource resource)
        {
            return BuildingsWithInstances.Any(building => building.IsProducingResource(resource));
        }

        public bool IsDemandingResource(string resourceID)
        {
            return BuildingsWithInstances.Any(building => building.IsDemandingResource(resourceID));
        }

        public bool IsDemandingResource(PCResource resource)
        {
            return BuildingsWithInstances.Any(building => building.IsDemandingResource(resource));
        }

        public PCBuildingUiCategoryAsset GetCategory(string category)
        {
            return CategoriesAssets.GetCategory(category);
        }
    
        /// <summary>
        /// Points at the building chosen for construction, so it is null outside construction mode.
        /// </summary>
        public VMScriptableObject SelectableVMScriptableObject => ChosenBuildingToBuild;
    
        /// <summary>
        /// Lazy and re-filtered on each enumeration, so changes to IsActive before Initialize are
        /// picked up.
        /// </summary>
        private IEnumerable<PCBuildingAsset> ActiveBuildingsAssets => Buildings.GetAssets().Where(asset => asset.Data.IsActive);

        public List<PCBuildingFunction> GetBuildingFunction(string[] functions)
        {
            // Unknown IDs map to null and are dropped by the IsSome filter, so the list can be
            // shorter than the input and does not line up with it by index.
            return functions.Select(id => PCBuildingFunctionById.TryGetValue(id, out var function)
                    ? function
                    : null).Where(function => function.IsSome())
                .ToList();
        }
        
        
        #region Structure Filter and Highlights

        public static bool CanShowStructureInNeedsStatusFilter(PCStructureInstance structure)
        {
            // The property pattern checks both that structure is non-null and that its flag is
            // true before the center tile is read.
            return structure is {CanShowInNeedsStatusFilter: true} && structure.CenterTile.IsOnAvailableRegion();
        }

        #endregion


        #region Data Refresh

        public void RefreshBuildings()
        {
            // Each Refresh method builds the default tuple for one worksheet name, so only the
            // matching set below is reloaded.
            RefreshAssetSet(GetDefaultRefreshTuple(Buildings.Data.WorksheetName));
        }

        public void RefreshBuildingCategories()
        {
            RefreshAssetSet(GetDefaultRefreshTuple(CategoriesAssets.CategoryAssetSet.Data.WorksheetName));
        }

        public void RefreshBuildingServices()
        {
            RefreshAssetSet(GetDefaultRefreshTuple(ServiceAssetManager.ServiceAssetSet.Data.WorksheetName));
        }

        /// <summary>
        /// Each set is reloaded only if it is assigned and its worksheet name is in the list.
        /// ShouldRefreshAssetSet also reports whether that reload is additive. A success message is
        /// logged per set that refreshes.
        /// </summary>
        public void RefreshAssetSet(List<Tuple<string, bool>> fileNamesWithIsAdditive)
        {
            if (Buildings && ShouldRefreshAssetSet(fileNamesWithIsAdditive, Buildings.Data.WorksheetName, out var buildingsAreAdditive))
            {
                if (Buildings.RefreshDataSetWithAssets(
                    isAdditive: buildingsAreAdditive)) Debug.Log("Refresh successful!!!");
            }
            if (CategoriesAssets && ShouldRefreshAssetSet(fileNamesWithIsAdditive, CategoriesAssets.CategoryAssetSet.Data.WorksheetName, out var categoriesAreAdditive))
            {
                if (CategoriesAssets.CategoryAssetSet.RefreshDataSetWithAssets(
                    isAdditive: categoriesAreAdditive)) Debug.Log("Refresh successful!!!");
            }
            if (ServiceAssetManager && ShouldRefreshAssetSet(fileNamesWithIsAdditive, ServiceAssetManager.ServiceAssetSet.Data.WorksheetName, out var servicesAreAdditive))
            {
                if (ServiceAssetManager.ServiceAssetSet.RefreshDataSetWithAssets(
                    isAdditive: servicesAreAdditive)) Debug.Log("Refresh successful!!!");
            }
        }

        #endregion
    }
}
