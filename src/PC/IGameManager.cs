/*
 * Contract for the game session: lifecycle events from start through saving to game over, listener
 * registration for the initialized, late-initialized and started stages, state queries, saving and
 * loading by name, and access to the managers it exposes, such as flags, influence, statistics,
 * citizens, electricity grids and daily logs.
 */
using System;
using System.Collections.Generic;
using PC.Citizens;
using PC.GameEvents;
using PC.LevelGenerator;
using PC.Statistics;

namespace PC {
    public interface IGameManager
    {
        event Action EventGameLoaded;
        event Action EventGameReadyToPlay;
        event Action EventBeforeGameSaved;
        event Action EventAfterGameSaved;
        event Action EventAfterGameSaveCompleted;
        event Action EventGameOver;
        event Action EventGameStarting;

        void OnMainSceneInitialized();

        void OnMainSceneDestroyed();

        void OnApplicationQuit();

        /// <summary>
        /// Initialized, late-initialized and started listeners each have an add and a remove
        /// method.
        /// </summary>
        void AddOnGameInitializedListener(Action listener);
        void RemoveOnGameInitializedListener(Action listener);
        
        void AddOnGameLateInitializedListener(Action listener);
        
        void RemoveOnGameLateInitializedListener(Action listener);

        void AddOnGameStartedListener(Action listener);
        void RemoveOnGameStartedListener(Action listener);

        /// <summary>
        /// Ready-to-play listeners have only this conditional removal here; EventGameReadyToPlay is
        /// the event for that stage.
        /// </summary>
        void RemoveOnGameReadyToPlayListenerIfWasInvoked(Action listener);

        void GameLateInitialize();
        bool IsGameInitialized();

        bool IsGameStarted();

        bool IsGameLoadingFromSave();

        /// <summary>
        /// When true, also yields the ruleset asset and seed through the out parameters.
        /// </summary>
        bool IsGameByLevelGenerator(out PCMapRulesetAsset mapRulesetAsset, out int seed);

        bool IsGameDisposing();

        bool HasActiveLoadingScreen();

        bool IsGameReadyToPlay();

        void SetTerrainScene(string terrainScene);

        /// <summary>
        /// Save the current game under the given name. Can throw FileLoadException.
        /// </summary>
        /// <param name="saveName">The name of the save.</param>
        void Save(string saveName, bool isAutoSave = false, bool isQuickSave = false);
        
        bool IsSaveExist(string saveName);
        
        /// <summary>
        /// Load the saved game. Can throw FileLoadException.
        /// </summary>
        /// <param name="saveName">The name of the save.</param>
        void Load(string saveName);
        
        bool IsSaving();
        
        bool CanSave(bool withLog = false);
        
        bool CanLoad();

        void InvokeGameOver();

        void InvokeStoryComplete();

        //If true we group all methods that should called when not game was loaded under
        //One method call
        void ExitGame(bool gameNotLoaded = false);

        void LoadMainMenu();

        PCGameEventsFlagsController FlagsController();

        PCCitizenInfluenceManager InfluenceManager();

        PCStatisticsManager StatisticsManager();

        PCCitizenManager GetCitizenManager();

        PCElectricityGridsManager ElectricityGridsManager { get; }

        /// <summary>
        /// Save blocking is keyed by an object, so each StartBlockSaveByElement is matched by a
        /// StopBlockSaveByElement with the same object.
        /// </summary>
        void StartBlockSaveByElement(object element);

        void StopBlockSaveByElement(object element);

        string GetQuickSaveID { get; }
        
        void HandleLoadingError();

        List<IModableManager> GetModableManagers();

        PCDailyLogsManager DailyLogsManager();
        
        int GetSeed();
    }
}
