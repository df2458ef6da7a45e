/*
 * Builds the game scene's dependency container in one pass. InstallBindings first binds the
 * generic factory, then binds each asset type to a placed or freshly made instance, with new
 * runtime roots beside them. It then binds interface aliases, scene controllers, the named core
 * events and building-function factories, and finally getters for parts of the runtime state. The
 * steps share the type-to-instance dictionary from BindAssets and rely on their order: interfaces
 * and the phase event need the assets made first. BindAssets also registers content in the
 * serialization asset database and queues condition and effect rules for injection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zenject;
using IXRANEX;
using Junkhive.Audio;
using PC.Achievements;
using PC.Actors;
using PC.Audio;
using PC.Buildings;
using PC.Citizens;
using PC.Citizens.Needs;
using PC.Conditions;
using PC.Effects;
using PC.ContentLock;
using PC.ContentUnit;
using PC.GameEvents;
using PC.Hyperlinks;
using PC.Laws;
using PC.LevelGenerator;
using PC.Localization;
using PC.Logistics;
using PC.Mods;
using PC.Notifications;
using PC.Onboarding;
using PC.PCInput;
using PC.Positions;
using PC.Quests;
using PC.SaveLoad;
using PC.Scenarios;
using PC.Settings;
using PC.StoryChapters;
using PC.TechTree;
using PC.TerrainGrid;
using PC.Tokens;
using PC.Traits;
using EFunctionType = PCDataBuildingsModesTuple.EFunctionType;

namespace PC
{
    /// <summary>
    /// The game scene's installer: binds the manager assets placed on it (and makes the ones
    /// missing), the interfaces the game injects, the scene's controllers, the core events, the
    /// factories and the managers' runtime parts, so every [Inject] member of the game is filled.
    /// </summary>
    public class PCGameInstaller : MonoInstaller
    {
        /// <summary>
        /// The content assets of the scene: the managers and the serialization settings.
        /// </summary>
        [SerializeField] private List<ScriptableObject> Assets = new List<ScriptableObject>();

        /// <summary>
        /// Every ScriptableObject that the game injects by its own type, one per scene.
        /// </summary>
        private static readonly Type[] AssetTypes =
        {
            typeof(VMSerializationAssetDatabase),
            typeof(VMSerializationManager),
            typeof(VMSaveLoadSettings),
            typeof(PCGameManager),
            typeof(PCDefaults),
            typeof(PCModsManager),
            typeof(PCSaveSlotsManager),
            typeof(PCFormulaManager),
            typeof(PCLocalizationManager),
            typeof(PCConditionalKeysManager),
            typeof(PCTilesDefinitionsManager),
            typeof(PCTerrainGridManager),
            typeof(PCTerrainGridSelectionManager),
            typeof(PCLevelGeneratorManager),
            typeof(PCScenarioManager),
            typeof(PCContentUnitManager),
            typeof(PCContentLockManager),
            typeof(PCResourceManager),
            typeof(PCTokensManager),
            typeof(PCPointOfInterestManager),
            typeof(PCBuildingModesManager),
            typeof(PCBuildingDerelictModulesDataManager),
            typeof(PCStructureStatesDataManager),
            typeof(PCResourceDepositSpawnersManager),
            typeof(PCCitizenNeedsDataManager),
            typeof(PCTraitsManager),
            typeof(PCTechTreeManager),
            typeof(PCBuildingManager),
            typeof(PCBuildingServiceAssetManager),
            typeof(PCLogisticManager),
            typeof(PCResourceDepositManager),
            typeof(PCDepositGroupManager),
            typeof(PCActorsManager),
            typeof(PCCitizenTribePresetDetailsManager),
            typeof(PCCitizenLeadersCommentsManager),
            typeof(PCCitizenManager),
            typeof(PCClusterManager),
            typeof(PCTimeManager),
            typeof(PCDayPhaseSettingsManager),
            typeof(PCLawManager),
            typeof(PCQuestManager),
            typeof(PCGameEventsManager),
            typeof(PCGameEventsLagsController),
            typeof(PCStoryChaptersManager),
            typeof(PCOnboardingSequenceManager),
            typeof(PCNotificationManager),
            typeof(PCWaterManager),
            typeof(PCSettingsManager),
            typeof(PCAudioManager),
            typeof(PCAudioDefaults), // not injected: the one asset that the audio manager and its modules link
            typeof(JHSoundManager),
            typeof(PCTelemetryManager),
            typeof(PCCoroutineManager),
            typeof(PCHyperlinkManager),
            typeof(PCConditionManager),
            typeof(PCEffectManager),
            typeof(PCResultDescriptionManager),
            typeof(PCPositionChangeCommandManager),
            typeof(PCUsageSlotsManager),
            typeof(PCExecutorsManager),
            typeof(PCDepositDefaultsAsset),
        };

        /// <summary>
        /// The game's runtime singletons that the game injects by their own type: roots of the save
        /// (written whole, not by name), made anew with each game scene, so a game holds and saves
        /// only its own objects.
        /// </summary>
        private static readonly Type[] RuntimeRootTypes =
        {
            typeof(PCResourceRequestManager),
            typeof(PCConstructionsRequestsManager),
            typeof(PCExploreRequestsManager),
            typeof(PCEventRequestsManager),
            typeof(PCScavengeRequestsManager),
            typeof(PCElectricityGridsManager),
        };

        /// <summary>
        /// The scene's controllers that the game injects.
        /// </summary>
        private static readonly Type[] SceneComponentTypes =
        {
            typeof(PCUpdateController),
            typeof(PCTerrainGridController),
            typeof(PCPathFinding),
            typeof(PCWorldObjectController),
            typeof(PCStructureInstanceLazyInitializationController),
            typeof(PCAchievementsManager),
            typeof(PCLevelGeneratorController),
            typeof(PCInputManager),
            typeof(PCTerrainGridFogOfWarController),
            typeof(PCTerrainRegionAvailabilityController),
        };

        /// <summary>
        /// Each id gets its own VMEventVoid bound with that id, so an injection asking for a
        /// VMEventVoid by id must use one of these exact strings; any other id has no binding here.
        /// </summary>
        private static readonly string[] CoreEventIds =
        {
            "CoreEventConstructionFinished",
            "CoreEventEpidemicStarted",
            "CoreEventExpeditionReturned",
            "CoreEventNewClanDiscovered",
            "CoreEventNewGameEventOrQuestStarted",
            "CoreEventNewNegativeStructureStateAppeared",
            "CoreEventNoteFounded",
            "CoreEventQuestFailed",
            "CoreEventQuestSucceeded",
            "CoreEventRadioTransmissionSignalFound",
            "CoreEventRadioTransmissionSignalNotFound",
            "CoreEventScavengingStarted",
            "CoreEventScavengingSuccessfullyFinished",
            "CoreEventSmallNewGameEventOrQuestStarted",
            "CoreEventStoryComplete",
            "CoreEventTimePause",
            "CoreEventTimePlay",
        };

        /// <summary>
        /// Used by BindFactories: each class is bound under its enum value as a transient
        /// PCBuildingFunctionAbstract, so every resolve with a key builds a new instance of the
        /// mapped class; an enum value left out of this map has no binding.
        /// </summary>
        private static readonly Dictionary<EFunctionType, Type> BuildingFunctionTypes = new Dictionary<EFunctionType, Type>
        {
            { EFunctionType.Shelter, typeof(PCBuildingFunctionCitizenShelter) },
            { EFunctionType.Warehouse, typeof(PCBuildingFunctionResourceWarehouse) },
            { EFunctionType.ScavengerCamp, typeof(PCBuildingFunctionScavengerCamp) },
            { EFunctionType.Encampment, typeof(PCBuildingFunctionEncampment) },
            { EFunctionType.Production, typeof(PCBuildingFunctionResourceProduction) },
            { EFunctionType.ProductionRange, typeof(PCBuildingFunctionRangeResourceProduction) },
            { EFunctionType.ResourceGathering, typeof(PCBuildingFunctionResourceGathering) },
            { EFunctionType.ExperienceGathering, typeof(PCBuildingFunctionExperienceGathering) },
            { EFunctionType.Default, typeof(PCBuildingFunctionDefault) },
            { EFunctionType.PolicePoint, typeof(PCBuildingFunctionPolicePoint) },
            { EFunctionType.AccessPoint, typeof(PCBuildingFunctionAccessPoint) },
            { EFunctionType.Shack, typeof(PCBuildingFunctionCitizenShack) },
            { EFunctionType.Pier, typeof(PCBuildingFunctionPier) },
            { EFunctionType.ElectricityGenerator, typeof(PCBuildingFunctionElectricityGenerator) },
            { EFunctionType.Scavenging, typeof(PCBuildingFunctionScavenge) },
            { EFunctionType.ProgressAction, typeof(PCBuildingFunctionProgressAction) },
            { EFunctionType.Immigration, typeof(PCBuildingFunctionCitizenImmigration) },
            { EFunctionType.Service, typeof(PCBuildingFunctionCitizenService) },
        };

        /// <summary>
        /// Adds a placed asset once, by reference; a second asset of an already present type is
        /// still added, but BindAssets only ever uses the first match of each type.
        /// </summary>
        public void AddAsset(ScriptableObject asset)
        {
            // Unity's bool conversion also rejects destroyed assets, so only live, not yet listed
            // objects get in.
            if (asset && !Assets.Contains(asset))
            {
                Assets.Add(asset);
            }
        }

        /// <summary>
        /// The order matters: BindInterfaces reads the dictionary BindAssets returns, and
        /// BindSceneComponents must run before anything that resolves the scene controllers.
        /// </summary>
        public override void InstallBindings()
        {
            // The factory is handed this container, so objects it builds can draw on the bindings
            // made below.
            Container.Bind<VMSerializableScriptableObject.VMGenericFactory>()
                .FromInstance(new VMSerializableScriptableObject.VMGenericFactory(Container));

            // Maps every asset type and runtime root type to the one instance bound for it;
            // BindInterfaces aliases interfaces to these same instances.
            Dictionary<Type, ScriptableObject> assets = BindAssets();
            BindInterfaces(assets);
            BindSceneComponents();
            BindCoreEvents();
            BindFactories();
            BindRuntimeParts();
        }

        /// <summary>
        /// Makes the assets that are not placed on the installer yet, named after their type,
        /// and returns all of them.
        /// </summary>
        public IReadOnlyList<ScriptableObject> CreateMissingAssets()
        {
            // Matching is by exact type, so an asset of a subclass does not count as present and a
            // base-type instance is still made.
            foreach (Type type in AssetTypes)
            {
                if (!Assets.Any(candidate => candidate && candidate.GetType() == type))
                {
                    // Made in memory only and named after its type, e.g. a missing PCWaterManager
                    // becomes an asset named "PCWaterManager".
                    ScriptableObject asset = ScriptableObject.CreateInstance(type);
                    asset.name = type.Name;
                    Assets.Add(asset);
                }
            }
            // Returns the live list, so placed and newly made assets come back together.
            return Assets;
        }

        private Dictionary<Type, ScriptableObject> BindAssets()
        {
            // Guarantees each type in AssetTypes has an instance, so the First lookup below cannot
            // come up empty.
            CreateMissingAssets();
            Dictionary<Type, ScriptableObject> assets = new Dictionary<Type, ScriptableObject>();
            foreach (Type type in AssetTypes)
            {
                // With several assets of one type, the earliest in the list wins.
                ScriptableObject asset = Assets.First(candidate => candidate && candidate.GetType() == type);
                assets[type] = asset;
                Container.Bind(type).FromInstance(asset);
            }
            foreach (Type type in RuntimeRootTypes)
            {
                // A new root on every install, so no object of a former scene's game carries over.
                ScriptableObject root = ScriptableObject.CreateInstance(type);
                root.name = type.Name;
                // Kept in the dictionary so BindInterfaces can bind IResourceRequestManager to
                // this same root.
                assets[type] = root;
                Container.Bind(type).FromInstance(root);
            }

            // Managers are content: a save refers to them by name. The roots of the save
            // (states and runtime singletons) are written instead.
            VMSerializationAssetDatabase assetDatabase = (VMSerializationAssetDatabase)assets[typeof(VMSerializationAssetDatabase)];
            // Walks Assets rather than AssetTypes, so extra placed assets are registered too,
            // while the runtime roots, which are not in Assets, are left out of the database.
            foreach (ScriptableObject asset in Assets)
            {
                if (asset is VMScriptableObject vmAsset)
                {
                    assetDatabase.AddAsset(vmAsset);
                }
                // A modable manager's asset sets are registered as well, e.g. the logistic
                // manager's road asset set.
                if (asset is IModableManager modableManager)
                {
                    foreach (VMAbstractAssetSet assetSet in modableManager.GetAssetSets())
                    {
                        assetDatabase.AddAssetSet(assetSet);
                    }
                }
            }

            // The condition and effect classes that the rules' registries hold are injected with the scene.
            foreach (ScriptableObject rule in ((PCConditionManager)assets[typeof(PCConditionManager)]).ReadOnlyConditions.Values.SelectMany(byType => byType.Values)
                .Concat<ScriptableObject>(((PCEffectManager)assets[typeof(PCEffectManager)]).ReadOnlyEffects.Values.SelectMany(byType => byType.Values)))
            {
                // Queued so the container injects each rule when it resolves, after all bindings
                // exist.
                Container.QueueForInject(rule);
            }
            return assets;
        }

        /// <summary>
        /// Each interface resolves to the instance already bound by its class, so injecting by
        /// interface or by class yields the same object.
        /// </summary>
        private void BindInterfaces(Dictionary<Type, ScriptableObject> assets)
        {
            PCGameManager gameManager = (PCGameManager)assets[typeof(PCGameManager)];
            Container.Bind<IGameManager>().FromInstance(gameManager);
            Container.Bind<ISerializableRootsProvider>().FromInstance(gameManager);
            Container.Bind<ITimeManager>().FromInstance(assets[typeof(PCTimeManager)]);
            Container.Bind<INotificationManager>().FromInstance(assets[typeof(PCNotificationManager)]);
            Container.Bind<IResourceRequestManager>().FromInstance(assets[typeof(PCResourceRequestManager)]);
            Container.Bind<IClusterManager>().FromInstance(assets[typeof(PCClusterManager)]);
            Container.Bind<ITraitsManager>().FromInstance(assets[typeof(PCTraitsManager)]);
            Container.Bind<IWaterManager>().FromInstance(assets[typeof(PCWaterManager)]);
            // These two are built once by the container on first request rather than taken from
            // the scene.
            Container.Bind<LocalizationManagerState>().AsSingle();
            Container.Bind<GenericMonoFactory>().AsSingle();
        }

        /// <summary>
        /// Binds the controllers under the installer's scene object, adding the missing ones to
        /// a child object, as the game scene holds them.
        /// </summary>
        private void BindSceneComponents()
        {
            // Every controller type ends up bound to exactly one component, found or added.
            foreach (Type type in SceneComponentTypes)
            {
                // Searches the installer's own object and all children, inactive ones included.
                Component component = FindSceneComponent(type);
                if (!component)
                {
                    // A controller absent from the hierarchy is added now, so later lookups find
                    // it.
                    component = AddChildComponent(type);
                }
                Container.Bind(type).FromInstance(component);
            }

            // Finds the same PCInputManager bound above, which the loop has just ensured exists.
            Container.Bind<IInputManager>().FromInstance(FindSceneComponent(typeof(PCInputManager)));

            // Takes the first concrete ISceneInitializator the assembly reports outside the
            // PC.Stubs namespace.
            Type sceneInitializatorType = typeof(PCGameInstaller).Assembly.GetTypes()
                .FirstOrDefault(type => typeof(ISceneInitializator).IsAssignableFrom(type) && !type.IsAbstract && !type.IsInterface
                    && type.Namespace != "PC.Stubs");
            // With no such type, ISceneInitializator gets no binding at all.
            if (sceneInitializatorType != null)
            {
                // A component type is found or added in the hierarchy like the controllers; any
                // other type is made as a new ScriptableObject.
                object sceneInitializator = typeof(Component).IsAssignableFrom(sceneInitializatorType)
                    ? (object)(FindSceneComponent(sceneInitializatorType) ?? AddChildComponent(sceneInitializatorType))
                    : ScriptableObject.CreateInstance(sceneInitializatorType);
                Container.Bind<ISceneInitializator>().FromInstance(sceneInitializator);
            }
        }

        private Component FindSceneComponent(Type type)
        {
            // Matches by IsInstanceOfType, so a subclass of the asked type counts, and the first
            // component in hierarchy order wins.
            return GetComponentsInChildren<Component>(true).FirstOrDefault(component => type.IsInstanceOfType(component));
        }

        /// <summary>
        /// Returns the new component, placed either beside the terrain grid or on its own child
        /// object.
        /// </summary>
        private Component AddChildComponent(Type type)
        {
            // The path finding sits beside the terrain grid, which looks it up on its own object.
            if (type == typeof(PCPathFinding) && FindSceneComponent(typeof(PCTerrainGridController)) is Component grid)
            {
                // If the grid controller exists, PCPathFinding joins the grid's GameObject instead
                // of getting its own child.
                return grid.gameObject.AddComponent(type);
            }
            // Otherwise a new child named after the type, e.g. "PCUpdateController", holds the
            // component.
            GameObject holder = new GameObject(type.Name);
            holder.transform.SetParent(transform);
            return holder.AddComponent(type);
        }

        private void BindCoreEvents()
        {
            foreach (string id in CoreEventIds)
            {
                // A fresh event object per install, named after its id.
                Container.Bind<VMEventVoid>().WithId(id).FromInstance(CreateEvent<VMEventVoid>(id));
            }
            // The phase event is one event asset, which the audio defaults link too.
            Container.Bind<PCCoreEventStringParameter>().WithId("CoreEventNewPhase")
                .FromInstance(Assets.OfType<PCAudioDefaults>().First().CoreEventNewPhase);
            // Parameterized core events are bound under their own types, each with a single id.
            Container.Bind<PCCoreEventStringListParameter>().WithId("CoreEventCityFlagsChanged")
                .FromInstance(CreateEvent<PCCoreEventStringListParameter>("CoreEventCityFlagsChanged"));
            Container.Bind<PCCoreEventPointOfInterestInstanceParameter>().WithId("CoreEventPointOfInterestFoundInRadio")
                .FromInstance(CreateEvent<PCCoreEventPointOfInterestInstanceParameter>("CoreEventPointOfInterestFoundInRadio"));
        }

        private static T CreateEvent<T>(string id) where T : ScriptableObject
        {
            // Created in memory only; its name equals the id it is bound under.
            T coreEvent = ScriptableObject.CreateInstance<T>();
            coreEvent.name = id;
            return coreEvent;
        }

        /// <summary>
        /// Binds the factories for resource sets, buildings and building functions.
        /// </summary>
        private void BindFactories()
        {
            Container.BindFactory<PCResourceSet, PCResourceSet.Factory>();
            Container.BindFactory<PCBuilding, VMScriptableObjectWithFactory<PCBuilding>.Factory>();
            // The function factory is a single shared instance; the bindings below supply the
            // concrete classes it can resolve by key.
            Container.Bind<PCBuildingFunction.FunctionFactory>().AsSingle();
            foreach (KeyValuePair<EFunctionType, Type> function in BuildingFunctionTypes)
            {
                // Transient: each resolve with this key builds a new instance of function.Value.
                Container.Bind<PCBuildingFunctionAbstract>().WithId(function.Key).To(function.Value).AsTransient();
            }
        }

        private bool RunningGame()
        {
            // Resolved on every call, so the answer reflects whether a game has started at the
            // moment of the request.
            return Container.Resolve<IGameManager>().IsGameStarted();
        }

        /// <summary>
        /// Parts of the managers' runtime states that the game injects: read from the running
        /// game on every request, so a load hands out the loaded ones.
        /// </summary>
        private void BindRuntimeParts()
        {
            // The citizens' state of a new game takes the scene's own ones; once a game runs, the
            // ones its state holds (a loaded game's are read from the save).
            PCCitizenScheduleManager schedule = null;
            // The fallbacks are captured by the getters below and made lazily, at most once per
            // install.
            PCCitizenInfluenceManager influence = null;
            PCCitizenTribeRelationManager tribeRelation = null;
            // Example: before a game starts, every request gets the one fallback instance made on
            // first use; once the game runs and the citizen manager holds a schedule manager, that
            // one is returned instead.
            Container.Bind<PCCitizenScheduleManager>().FromResolveGetter<PCCitizenManager>(manager =>
                RunningGame() && manager.ScheduleManager ? manager.ScheduleManager
                    : schedule = schedule ? schedule : Container.Instantiate<PCCitizenScheduleManager>());
            // Same rule as the schedule manager: the running game's instance when present,
            // otherwise one shared fallback.
            Container.Bind<PCCitizenInfluenceManager>().FromResolveGetter<PCCitizenManager>(manager =>
                RunningGame() && manager.InfluenceManager ? manager.InfluenceManager
                    : influence = influence ? influence : Container.Instantiate<PCCitizenInfluenceManager>());
            // Same rule again for the tribe relation manager.
            Container.Bind<PCCitizenTribeRelationManager>().FromResolveGetter<PCCitizenManager>(manager =>
                RunningGame() && manager.TribeRelationManager ? manager.TribeRelationManager
                    : tribeRelation = tribeRelation ? tribeRelation : Container.Instantiate<PCCitizenTribeRelationManager>());
            // Read from the game manager on every resolve, so a loaded game hands out its own
            // flags controller.
            Container.Bind<PCGameEventsFlagsController>().FromResolveGetter<IGameManager>(gameManager => gameManager.FlagsController());
        }
    }
}
