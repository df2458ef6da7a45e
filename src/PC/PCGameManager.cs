using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zenject;
using IXRANEX;
using PC.Actors;
using PC.Buildings;
using PC.Citizens;
using PC.Citizens.Needs;
using PC.ContentLock;
using PC.ContentUnit;
using PC.GameEvents;
using PC.Laws;
using PC.LevelGenerator;
using PC.Localization;
using PC.Logistics;
using PC.Mods;
using PC.Notifications;
using PC.Onboarding;
using PC.Quests;
using PC.SaveLoad;
using PC.Scenarios;
using PC.Statistics;
using PC.StoryChapters;
using PC.TechTree;
using PC.TerrainGrid;
using PC.Tokens;
using PC.Traits;

namespace PC
{
    /// <summary>
    /// Runs one game: starts it on a generated map or from a save, initializes the managers in
    /// order, raises the lifecycle events, saves and loads it, and ends it. It is also the roots
    /// provider of the save: the managers' runtime states and the game's root objects.
    /// </summary>
    [CreateAssetMenu(fileName = "PCGameManager", menuName = "PC/GameManager")]
    public class PCGameManager : VMScriptableObject, IGameManager, ISerializableRootsProvider
    {
        #region Injected

        [Inject] private VMSerializableScriptableObject.VMGenericFactory GenericFactory;
        [Inject] private VMSerializationManager SerializationManager;
        [Inject] private VMSaveLoadSettings SaveLoadSettings;

        [Inject] private PCDefaults Defaults;
        [Inject] private PCModsManager ModsManager;
        [Inject] private PCSaveSlotsManager SaveSlotsManager;
        [Inject] private PCFormulaManager FormulaManager;
        [Inject] private PCLocalizationManager LocalizationManager;
        [Inject] private PCConditionalKeysManager ConditionalKeysManager;
        [Inject] private PCTilesDefinitionsManager TilesDefinitionsManager;
        [Inject] private PCTerrainGridManager TerrainGridManager;
        [Inject] private PCTerrainGridSelectionManager TerrainGridSelectionManager;
        [Inject] private PCLevelGeneratorManager LevelGeneratorManager;
        [Inject] private PCScenarioManager ScenarioManager;
        [Inject] private PCContentUnitManager ContentUnitManager;
        [Inject] private PCContentLockManager ContentLockManager;
        [Inject] private PCResourceManager ResourceManager;
        [Inject] private PCTokensManager TokensManager;
        [Inject] private PCPointOfInterestManager PointOfInterestManager;
        [Inject] private PCBuildingModesManager BuildingModesManager;
        [Inject] private PCBuildingDerelictModulesDataManager BuildingDerelictModulesDataManager;
        [Inject] private PCStructureStatesDataManager StructureStatesDataManager;
        [Inject] private PCResourceDepositSpawnersManager ResourceDepositSpawnersManager;
        [Inject] private PCCitizenNeedsDataManager CitizenNeedsDataManager;
        [Inject] private PCTraitsManager TraitsManager;
        [Inject] private PCTechTreeManager TechTreeManager;
        [Inject] private PCBuildingManager BuildingManager;
        [Inject] private PCLogisticManager LogisticManager;
        [Inject] private PCResourceRequestManager ResourceRequestManager;
        [Inject] private PCConstructionsRequestsManager ConstructionsRequestsManager;
        [Inject] private PCExploreRequestsManager ExploreRequestsManager;
        [Inject] private PCEventRequestsManager EventRequestsManager;
        [Inject] private PCScavengeRequestsManager ScavengeRequestsManager;
        [Inject] private PCElectricityGridsManager _ElectricityGridsManager;
        [Inject] private PCResourceDepositManager ResourceDepositManager;
        [Inject] private PCDepositGroupManager DepositGroupManager;
        [Inject] private PCActorsManager ActorsManager;
        [Inject] private PCCitizenTribePresetDetailsManager CitizenTribePresetDetailsManager;
        [Inject] private PCCitizenLeadersCommentsManager CitizenLeadersCommentsManager;
        [Inject] private PCResultDescriptionManager ResultDescriptionManager;
        [Inject] private PCCitizenManager CitizenManager;
        [Inject] private PCClusterManager ClusterManager;
        [Inject] private PCTimeManager TimeManager;
        [Inject] private PCDayPhaseSettingsManager DayPhaseSettingsManager;
        [Inject] private PCLawManager LawManager;
        [Inject] private PCQuestManager QuestManager;
        [Inject] private PCGameEventsManager GameEventsManager;
        [Inject] private PCStoryChaptersManager StoryChaptersManager;
        [Inject] private PCOnboardingSequenceManager OnboardingSequenceManager;
        [Inject] private PCNotificationManager NotificationManager;
        [Inject] private PCUpdateController UpdateController;
        [Inject] private PC.Achievements.PCAchievementsManager AchievementsManager;
        [Inject(Id = "CoreEventStoryComplete")] private VMEventVoid CoreEventStoryComplete;

        #endregion

        #region Events

        public event Action EventGameLoaded;
        public event Action EventGameReadyToPlay;
        public event Action EventBeforeGameSaved;
        public event Action EventAfterGameSaved;
        public event Action EventAfterGameSaveCompleted;
        public event Action EventGameOver;
        public event Action EventGameStarting;

        private readonly List<Action> OnGameInitializedListeners = new List<Action>();
        private readonly List<Action> OnGameLateInitializedListeners = new List<Action>();
        private readonly List<Action> OnGameStartedListeners = new List<Action>();

        #endregion

        #region Game state

        private VMRoot GameRoot;
        private PCStatisticsManager _StatisticsManager;
        private PCDailyLogsManager _DailyLogsManager;
        private PCGameEventsFlagsController _FlagsController;

        private PCMapRulesetAsset MapRulesetAsset;
        private int Seed;
        private bool GameByLevelGenerator;
        private string TerrainScene;

        private bool MainSceneInitialized;
        private bool GameInitialized;
        private bool GameLateInitialized;
        private bool GameStarted;
        private bool GameReadyToPlay;
        private bool GameLoadingFromSave;
        private bool GameDisposing;
        private bool GameOver;
        private bool LoadingScreenActive;
        private bool LoadingErrorHandled;

        private bool NewGamePending;
        private string LoadPendingSaveName;

        private volatile bool SaveInProgress;
        private readonly HashSet<object> SaveBlockingElements = new HashSet<object>();

        #endregion

        #region Scene lifecycle

        /// <summary>
        /// The game scene is loaded (its map squares placed and its objects awake): the game that
        /// StartNewGame or Load prepared starts in it.
        /// </summary>
        public void OnMainSceneInitialized()
        {
            MainSceneInitialized = true;
            if (NewGamePending)
            {
                NewGamePending = false;
                InitializeManagers();
                FinishStart(false);
            }
            else if (LoadPendingSaveName != null)
            {
                string saveName = LoadPendingSaveName;
                LoadPendingSaveName = null;
                VMGameLoadCommand loadCommand = GenericFactory.Create<VMGameLoadCommand>(null, "LoadCommand");
                loadCommand.Run(saveName, OnSaveLoaded);
            }
        }

        public void OnMainSceneDestroyed()
        {
            MainSceneInitialized = false;
            DisposeGame();
        }

        public void OnApplicationQuit()
        {
            GameDisposing = true;
            PCGameController.SetIsDuringGame(false);
        }

        #endregion

        #region Listeners

        public void AddOnGameInitializedListener(Action listener)
        {
            OnGameInitializedListeners.Add(listener);
        }

        public void RemoveOnGameInitializedListener(Action listener)
        {
            OnGameInitializedListeners.Remove(listener);
        }

        public void AddOnGameLateInitializedListener(Action listener)
        {
            OnGameLateInitializedListeners.Add(listener);
        }

        public void RemoveOnGameLateInitializedListener(Action listener)
        {
            OnGameLateInitializedListeners.Remove(listener);
        }

        public void AddOnGameStartedListener(Action listener)
        {
            OnGameStartedListeners.Add(listener);
        }

        public void RemoveOnGameStartedListener(Action listener)
        {
            OnGameStartedListeners.Remove(listener);
        }

        public void RemoveOnGameReadyToPlayListenerIfWasInvoked(Action listener)
        {
            if (GameReadyToPlay)
            {
                EventGameReadyToPlay -= listener;
            }
        }

        /// <summary>
        /// Calls a copy of the listeners, so a listener may remove itself while it runs.
        /// </summary>
        private static void InvokeListeners(List<Action> listeners)
        {
            foreach (Action listener in listeners.ToList())
            {
                listener?.Invoke();
            }
        }

        #endregion

        #region State getters

        public bool IsGameInitialized() => GameInitialized;

        public bool IsGameStarted() => GameStarted;

        public bool IsGameLoadingFromSave() => GameLoadingFromSave;

        public bool IsGameByLevelGenerator(out PCMapRulesetAsset mapRulesetAsset, out int seed)
        {
            mapRulesetAsset = MapRulesetAsset;
            seed = Seed;
            return GameByLevelGenerator;
        }

        public bool IsGameDisposing() => GameDisposing;

        public bool HasActiveLoadingScreen() => LoadingScreenActive;

        public bool IsGameReadyToPlay() => GameReadyToPlay;

        public void SetTerrainScene(string terrainScene)
        {
            TerrainScene = terrainScene;
        }

        public int GetSeed() => Seed;

        public PCGameEventsFlagsController FlagsController() => _FlagsController;

        public PCCitizenInfluenceManager InfluenceManager() => CitizenManager.InfluenceManager;

        public PCStatisticsManager StatisticsManager() => _StatisticsManager;

        public PCCitizenManager GetCitizenManager() => CitizenManager;

        public PCElectricityGridsManager ElectricityGridsManager => _ElectricityGridsManager;

        public PCDailyLogsManager DailyLogsManager() => _DailyLogsManager;

        public string GetQuickSaveID => SaveSlotsManager.GetQuickSaveID();

        /// <summary>
        /// The managers whose content a mod can replace, in the order they take their data.
        /// </summary>
        public List<IModableManager> GetModableManagers()
        {
            return new List<IModableManager>
            {
                Defaults,
                TilesDefinitionsManager,
                LevelGeneratorManager,
                ScenarioManager,
                ResourceManager,
                TokensManager,
                PointOfInterestManager,
                BuildingModesManager,
                BuildingDerelictModulesDataManager,
                ResourceDepositSpawnersManager,
                ResourceDepositManager,
                CitizenNeedsDataManager,
                TraitsManager,
                TechTreeManager,
                BuildingManager,
                LogisticManager,
                ActorsManager,
                CitizenTribePresetDetailsManager,
                CitizenLeadersCommentsManager,
                CitizenManager,
                LawManager,
                QuestManager,
                GameEventsManager,
                StoryChaptersManager,
                OnboardingSequenceManager,
                ConditionalKeysManager,
            };
        }

        #endregion

        #region New game

        /// <summary>
        /// Prepares a new game on a map that the level generator makes from the ruleset and the
        /// seed; the game starts when the game scene is loaded next (OnMainSceneInitialized),
        /// after the scene's preinstall placed the map squares. A null or empty scenario id runs
        /// the first scenario of the scenario set; a null starting tribe leaves the choice to the
        /// scenario.
        /// </summary>
        public void StartNewGame(PCMapRulesetAsset mapRulesetAsset, int seed, string scenarioId = null, PCCitizenTribeAsset startingTribe = null)
        {
            if (mapRulesetAsset == null)
            {
                throw new ArgumentNullException(nameof(mapRulesetAsset));
            }

            DisposeGame();

            MapRulesetAsset = mapRulesetAsset;
            Seed = seed;
            GameByLevelGenerator = true;
            GameLoadingFromSave = false;
            LoadingScreenActive = true;

            if (string.IsNullOrEmpty(scenarioId))
            {
                scenarioId = !string.IsNullOrEmpty(ScenarioManager.ForcedScenarioIdToRun)
                    ? ScenarioManager.ForcedScenarioIdToRun
                    : ScenarioManager.ScenarioSet.GetAssets().FirstOrDefault()?.Data.ID;
            }
            ScenarioManager.SetScenario(scenarioId);
            CitizenManager.SelectedStartingTribe = startingTribe;

            EventGameStarting?.Invoke();
            ModsManager.ActivateMods();

            PreInitializeManagers();
            GenerateMap();
            NewGamePending = true;
        }

        /// <summary>
        /// Lays out the map squares; the game scene's preinstall creates them.
        /// </summary>
        private void GenerateMap()
        {
            LevelGeneratorManager.CurrentMapRulesetAsset = MapRulesetAsset;
            LevelGeneratorManager.CurrentBaseSeed = Seed;

            LevelGeneratorManager.LevelGeneratorLoader.GenerateTerrainSections(PCLevelGeneratorController.Instance);
            // The generator may have raised the seed until every required square was placed.
            Seed = LevelGeneratorManager.CurrentBaseSeed;
        }

        #endregion

        #region Managers lifecycle

        private void PreInitializeManagers()
        {
            GameDisposing = false;
            GameOver = false;
            if (TimeManager.GetState() != null)
            {
                TimeManager.Reset();
            }

            GameRoot = GenericFactory.Create<VMRoot>(null, "GameRoot");
            // The game's own objects first: the managers' states take them when they are made.
            _FlagsController = GenericFactory.Create<PCGameEventsFlagsController>(GameRoot, "Flags");
            _StatisticsManager = GenericFactory.Create<PCStatisticsManager>(GameRoot, "Statistics");
            _DailyLogsManager = GenericFactory.Create<PCDailyLogsManager>(GameRoot, "DailyLogs");

            ModsManager.PreInitialize();
            FormulaManager.PreInitialize();
            LocalizationManager.PreInitialize();
            ConditionalKeysManager.PreInitialize();
            TilesDefinitionsManager.PreInitialize();
            TerrainGridManager.PreInitialize();
            TerrainGridSelectionManager.PreInitialize();
            LevelGeneratorManager.PreInitialize();
            ScenarioManager.PreInitialize();
            ContentUnitManager.PreInitialize();
            ContentLockManager.PreInitialize();
            ResourceManager.PreInitialize();
            TokensManager.PreInitialize();
            PointOfInterestManager.PreInitialize();
            BuildingModesManager.PreInitialize();
            BuildingDerelictModulesDataManager.PreInitialize();
            StructureStatesDataManager.PreInitialize();
            ResourceDepositSpawnersManager.PreInitialize();
            CitizenNeedsDataManager.PreInitialize();
            TraitsManager.PreInitialize();
            TechTreeManager.PreInitialize();
            BuildingManager.PreInitialize();
            LogisticManager.PreInitialize();
            ResourceDepositManager.PreInitialize();
            DepositGroupManager.PreInitialize();
            ActorsManager.PreInitialize();
            CitizenTribePresetDetailsManager.PreInitialize();
            CitizenLeadersCommentsManager.PreInitialize();
            CitizenManager.PreInitialize();
            ClusterManager.PreInitialize();
            TimeManager.PreInitialize();
            LawManager.PreInitialize();
            QuestManager.PreInitialize();
            GameEventsManager.PreInitialize();
            StoryChaptersManager.PreInitialize();
            OnboardingSequenceManager.PreInitialize();
            NotificationManager.PreInitialize();
            SaveSlotsManager.PreInitialize();

        }

        /// <summary>
        /// Defaults and tiles first; the scenario before the resources, citizens, quests and
        /// events that read it; actors before citizens; citizens and time before the day phases.
        /// </summary>
        private void InitializeManagers()
        {
            FormulaManager.Initialize();
            LocalizationManager.Initialize();
            ConditionalKeysManager.Initialize();
            TilesDefinitionsManager.Initialize(GameRoot);
            TerrainGridSelectionManager.Initialize();
            LevelGeneratorManager.Initialize();
            ScenarioManager.Initialize();
            ContentUnitManager.Initialize();
            ContentLockManager.Initialize();
            ResourceManager.Initialize();
            TokensManager.Initialize(GameRoot);
            PointOfInterestManager.Initialize(GameRoot);
            BuildingModesManager.Initialize(GameRoot);
            BuildingDerelictModulesDataManager.Initialize(GameRoot);
            TraitsManager.Initialize();
            CitizenNeedsDataManager.Initialize(GameRoot);
            BuildingManager.Initialize();
            LogisticManager.Initialize(GameRoot);
            // A perk looks up the buildings and roads it unlocks, so they come first.
            TechTreeManager.Initialize();
            ResourceRequestManager.Initialize(GameRoot);
            ConstructionsRequestsManager.Initialize(GameRoot);
            ExploreRequestsManager.Initialize(GameRoot);
            EventRequestsManager.Initialize(GameRoot);
            ScavengeRequestsManager.Initialize(GameRoot);
            _ElectricityGridsManager.Initialize(GameRoot);
            ResourceDepositManager.Initialize();
            // The spawners look up the deposits they spawn, so they come after the deposits.
            ResourceDepositSpawnersManager.Initialize(GameRoot);
            DepositGroupManager.Initialize();
            ActorsManager.Initialize();
            CitizenTribePresetDetailsManager.Initialize();
            CitizenLeadersCommentsManager.Initialize();
            ResultDescriptionManager.Initialize();
            CitizenManager.Initialize();
            ClusterManager.Initialize();
            TimeManager.InitializeAndStart();
            DayPhaseSettingsManager.Initialize();
            LawManager.Initialize();
            // A quest looks up its starting event when it is initialized, so the events come first.
            GameEventsManager.Initialize();
            QuestManager.Initialize();
            StoryChaptersManager.Initialize();
            OnboardingSequenceManager.Initialize();
            NotificationManager.Initialize();
            SaveSlotsManager.Initialize();
            _StatisticsManager.Initialize();
            _DailyLogsManager.Initialize();
        }

        /// <summary>
        /// Runs the managers' LateInitialize once per game, then the late-initialized listeners.
        /// </summary>
        public void GameLateInitialize()
        {
            if (!GameInitialized || GameLateInitialized)
            {
                return;
            }
            GameLateInitialized = true;

            BuildingDerelictModulesDataManager.LateInitialize();
            BuildingModesManager.LateInitialize();
            // The trait conditions' time client and listeners are in the save: a load would add
            // them twice.
            if (!GameLoadingFromSave)
            {
                TraitsManager.LateInitialize();
            }
            TechTreeManager.LateInitialize();
            BuildingManager.LateInitialize();
            CitizenManager.LateInitialize();
            // Districts late-initialize only in a new game: the districts it makes of the regions,
            // their names, the first one's citizens and the listeners it binds are in the save,
            // and a load would add an empty district each time.
            if (!GameLoadingFromSave)
            {
                ClusterManager.LateInitialize();
            }
            // Laws late-initialize only in a new game: what it builds (links, traits, backing
            // effects, the starting laws) is in the save, and adding it again would duplicate it.
            if (!GameLoadingFromSave)
            {
                LawManager.LateInitialize();
            }
            QuestManager.LateInitialize();
            GameEventsManager.GetState().LagsController.LateInitialize();
            _FlagsController.LateInitialize();

            InvokeListeners(OnGameLateInitializedListeners);
        }

        /// <summary>
        /// The common end of a new game and a load: initialized and late-initialized listeners,
        /// the scenario's opening effects (new game only), started listeners, then the game
        /// opens its frames and is ready to play.
        /// </summary>
        private void FinishStart(bool fromSave)
        {
            // Achievements count from here on, for a new game and a loaded one alike.
            AchievementsManager.SetActive(true);
            GameInitialized = true;
            // The walkable regions are flood-filled once the grid and the saved structures exist;
            // warehouses and encampments standing then mark their regions available.
            PCTerrainGridController.Instance.TerrainRegionAvailabilityController.SetRegions(fromSave);
            InvokeListeners(OnGameInitializedListeners);
            GameLateInitialize();

            if (!fromSave)
            {
                ScenarioManager.ExecuteEffects(CitizenManager.GetActiveTribes().ToList(), new List<PCQuest>());
            }

            GameStarted = true;
            InvokeListeners(OnGameStartedListeners);

            if (fromSave)
            {
                EventGameLoaded?.Invoke();
            }

            if (!UpdateController.ContainsRuntimeUpdatable(TimeManager))
            {
                UpdateController.RegisterRuntimeUpdatable(TimeManager);
            }
            PCGameController.SetIsDuringGame(true);
            LoadingScreenActive = false;
            GameLoadingFromSave = false;
            GameReadyToPlay = true;
            EventGameReadyToPlay?.Invoke();
        }

        /// <summary>
        /// Ends the running game: closes the frame gate, stops the clock and drops the game's
        /// listeners, so a new game or a load starts clean.
        /// </summary>
        private void DisposeGame()
        {
            GameDisposing = true;
            PCGameController.SetIsDuringGame(false);
            if (TimeManager.GetState() != null)
            {
                TimeManager.Reset();
            }

            GameInitialized = false;
            GameLateInitialized = false;
            GameStarted = false;
            GameReadyToPlay = false;

            EventGameLoaded = null;
            EventGameReadyToPlay = null;
            EventBeforeGameSaved = null;
            EventAfterGameSaved = null;
            EventAfterGameSaveCompleted = null;
            EventGameOver = null;
            OnGameInitializedListeners.Clear();
            OnGameLateInitializedListeners.Clear();
            OnGameStartedListeners.Clear();
            SaveBlockingElements.Clear();

            GameRoot = null;
            GameDisposing = false;
        }

        #endregion

        #region Save and load

        public bool IsSaving() => SaveInProgress || SerializationManager.Saving;

        public bool CanSave(bool withLog = false)
        {
            string reason = null;
            if (!GameReadyToPlay)
                reason = "no game is running";
            else if (GameOver)
                reason = "the game is over";
            else if (IsSaving())
                reason = "a save is still being written";
            else if (SaveBlockingElements.Count > 0)
                reason = $"saving is blocked by {SaveBlockingElements.Count} element(s)";

            if (reason != null && withLog)
            {
                Debug.LogWarning($"{nameof(PCGameManager)}: cannot save: {reason}.");
            }
            return reason == null;
        }

        public bool CanLoad()
        {
            return !IsSaving() && !GameLoadingFromSave;
        }

        public bool IsSaveExist(string saveName)
        {
            return !string.IsNullOrEmpty(saveName) && VMSaveLoadCommandAbstract.IsFileExist(SaveLoadSettings, saveName);
        }

        public void StartBlockSaveByElement(object element)
        {
            lock (SaveBlockingElements)
            {
                SaveBlockingElements.Add(element);
            }
        }

        public void StopBlockSaveByElement(object element)
        {
            lock (SaveBlockingElements)
            {
                SaveBlockingElements.Remove(element);
            }
        }

        /// <summary>
        /// Writes the running game; the file is on disk once EventAfterGameSaveCompleted is
        /// raised (IsSaving is false again).
        /// </summary>
        public void Save(string saveName, bool isAutoSave = false, bool isQuickSave = false)
        {
            if (!CanSave(true))
            {
                return;
            }

            SaveInProgress = true;
            EventBeforeGameSaved?.Invoke();

            VMGameSaveCommand saveCommand = GenericFactory.Create<VMGameSaveCommand>(null, "SaveCommand");
            (string, string)[] metas =
            {
                (SaveLoadSettings.MetaKeyGameID, SaveSlotsManager.GetState().CurrentGameID.ToString()),
                (SaveLoadSettings.MetaKeyAutosave, isAutoSave.ToString()),
                (SaveLoadSettings.MetaKeyQuicksave, isQuickSave.ToString()),
                (SaveLoadSettings.MetaKeyCreationDate, DateTime.Now.Ticks.ToString()),
                (SaveLoadSettings.MetaKeyTerrainScene, TerrainScene ?? string.Empty),
                (SaveLoadSettings.MetaKeyLevelGeneratorRulesetID, MapRulesetAsset != null ? MapRulesetAsset.Data.ID : string.Empty),
                (SaveLoadSettings.MetaKeyLevelGeneratorSeed, Seed.ToString()),
                (SaveLoadSettings.MetaKeyLevelGeneratorMapSquares, LevelGeneratorManager.GenerateMapSquaresSaveData(saveCommand)),
                (SaveLoadSettings.Mods, ModsManager.GenerateModsSaveData()),
            };

            saveCommand.Run(saveName,
                () => EventAfterGameSaved?.Invoke(),
                () =>
                {
                    SaveInProgress = false;
                    EventAfterGameSaveCompleted?.Invoke();
                },
                null, metas);
        }

        /// <summary>
        /// Prepares the saved game: its mods and map squares. The states are read once the game
        /// scene is loaded next (OnMainSceneInitialized), over the following frames; the game is
        /// ready to play when EventGameReadyToPlay is raised.
        /// </summary>
        public void Load(string saveName)
        {
            if (!CanLoad())
            {
                Debug.LogWarning($"{nameof(PCGameManager)}: cannot load [{saveName}] now.");
                return;
            }

            VMReadMetaCommand readMetaCommand = GenericFactory.Create<VMReadMetaCommand>(null, "ReadMetaCommand");
            VMSerializationSaveDataMeta saveMeta = readMetaCommand.Run(saveName);
            if (saveMeta == null || saveMeta.Meta == null)
            {
                throw new System.IO.FileLoadException($"Save [{saveName}] cannot be read.", saveName);
            }
            Dictionary<string, string> meta = saveMeta.Meta;

            DisposeGame();

            GameLoadingFromSave = true;
            LoadingErrorHandled = false;
            LoadingScreenActive = true;

            meta.TryGetValue(SaveLoadSettings.MetaKeyLevelGeneratorRulesetID, out string rulesetId);
            MapRulesetAsset = LevelGeneratorManager.MapRulesetSet.GetCategory(rulesetId);
            GameByLevelGenerator = MapRulesetAsset != null;
            Seed = meta.TryGetValue(SaveLoadSettings.MetaKeyLevelGeneratorSeed, out string seedText) && int.TryParse(seedText, out int savedSeed) ? savedSeed : 0;
            meta.TryGetValue(SaveLoadSettings.MetaKeyTerrainScene, out TerrainScene);

            if (meta.TryGetValue(SaveLoadSettings.Mods, out string modsData) && !ModsManager.LoadModsFromSaveData(modsData))
            {
                HandleLoadingError();
                return;
            }

            ModsManager.ActivateMods();
            PreInitializeManagers();

            LevelGeneratorManager.CurrentMapRulesetAsset = MapRulesetAsset;
            LevelGeneratorManager.CurrentBaseSeed = Seed;
            if (meta.TryGetValue(SaveLoadSettings.MetaKeyLevelGeneratorMapSquares, out string mapSquares) && !string.IsNullOrEmpty(mapSquares))
            {
                LevelGeneratorManager.LevelGeneratorLoader.PrepareTerrainSectionsFromLoad(LevelGeneratorManager.GetMapSquaresFromSaveData(mapSquares));
            }
            LoadPendingSaveName = saveName;
        }

        /// <summary>
        /// The saved states are in place: the managers rebind to them and the game starts.
        /// </summary>
        private void OnSaveLoaded()
        {
            if (LoadingErrorHandled)
            {
                return;
            }

            // The loaded objects' game-start hooks subscribe while the states are read.
            EventGameStarting?.Invoke();
            TimeManager.PrepareToPlay();
            TilesDefinitionsManager.OnGameLoaded();
            ScenarioManager.OnGameLoaded();
            BuildingManager.OnGameLoaded();
            CitizenManager.OnGameLoaded();
            CitizenNeedsDataManager.GetState().OnGameLoaded();
            _ElectricityGridsManager.OnGameLoaded();
            // The phase tables and the rain plan are not saved: they are computed from the loaded tick.
            DayPhaseSettingsManager.Initialize();

            FinishStart(true);
        }

        /// <summary>
        /// A load failed: the half-loaded game is dropped and the player is back in the menu.
        /// </summary>
        public void HandleLoadingError()
        {
            if (LoadingErrorHandled)
            {
                return;
            }
            LoadingErrorHandled = true;
            Debug.LogError($"{nameof(PCGameManager)}: the save could not be loaded.");
            GameLoadingFromSave = false;
            LoadingScreenActive = false;
            LoadMainMenu();
        }

        #endregion

        #region Roots

        /// <summary>
        /// The objects a save starts from: each manager's runtime state and the game's own
        /// objects that the container hands out.
        /// </summary>
        public IEnumerable<VMSerializableScriptableObject> GetRoots()
        {
            return new List<VMSerializableScriptableObject>
            {
                ModsManager.GetState(),
                FormulaManager.GetState(),
                LocalizationManager.GetState(),
                ConditionalKeysManager.GetState(),
                TilesDefinitionsManager.GetState(),
                TerrainGridManager.GetState(),
                TerrainGridSelectionManager.GetState(),
                LevelGeneratorManager.GetState(),
                ScenarioManager.GetState(),
                ContentUnitManager.GetState(),
                ContentLockManager.GetState(),
                ResourceManager.GetState(),
                TokensManager.GetState(),
                PointOfInterestManager.GetState(),
                BuildingModesManager.GetState(),
                BuildingDerelictModulesDataManager.GetState(),
                StructureStatesDataManager.GetState(),
                ResourceDepositSpawnersManager.GetState(),
                CitizenNeedsDataManager.GetState(),
                TraitsManager.GetState(),
                TechTreeManager.GetState(),
                BuildingManager.GetState(),
                LogisticManager.GetState(),
                ResourceDepositManager.GetState(),
                DepositGroupManager.GetState(),
                ActorsManager.GetState(),
                CitizenTribePresetDetailsManager.GetState(),
                CitizenLeadersCommentsManager.GetState(),
                CitizenManager.GetState(),
                // The container hands these out to the objects that a load creates before the game
                // runs: as roots, the load reads the saved ones into those.
                CitizenManager.ScheduleManager,
                CitizenManager.TribeRelationManager,
                CitizenManager.InfluenceManager,
                ClusterManager.GetState(),
                TimeManager.GetState(),
                LawManager.GetState(),
                QuestManager.GetState(),
                GameEventsManager.GetState(),
                StoryChaptersManager.GetState(),
                OnboardingSequenceManager.GetState(),
                NotificationManager.GetState(),
                SaveSlotsManager.GetState(),
                ResourceRequestManager,
                ConstructionsRequestsManager,
                ExploreRequestsManager,
                EventRequestsManager,
                ScavengeRequestsManager,
                _ElectricityGridsManager,
                _StatisticsManager,
                _DailyLogsManager,
                _FlagsController,
            }.Where(root => root != null);
        }

        public VMSerializableScriptableObject GetRoot(Type type)
        {
            return type == null ? null : GetRoots().FirstOrDefault(root => root.GetType() == type);
        }

        #endregion

        #region End of game

        public void InvokeGameOver()
        {
            if (GameOver)
            {
                return;
            }
            GameOver = true;
            TimeManager.Pause();
            EventGameOver?.Invoke();
        }

        public void InvokeStoryComplete()
        {
            CoreEventStoryComplete.Invoke();
        }

        public void ExitGame(bool gameNotLoaded = false)
        {
            if (!gameNotLoaded)
            {
                DisposeGame();
            }
            GameDisposing = true;
            PCGameController.SetGameReloading(false);
            PCGameController.SetIsDuringGame(false);
        }

        public void LoadMainMenu()
        {
            DisposeGame();
            GameByLevelGenerator = false;
            MapRulesetAsset = null;
        }

        #endregion
    }
}
