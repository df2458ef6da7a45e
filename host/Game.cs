using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXRANEX;
using UnityEngine;
using Zenject;
using PC;
using PC.Citizens;
using PC.LevelGenerator;

namespace Host
{
    /// <summary>
    /// Unity's part of running the game: loads the content assets once, and for each game loads
    /// the game scene fresh (its installer, its objects, the level generator's preinstall that
    /// places the map squares), then advances frames. Program and the tests start the game
    /// through it.
    /// </summary>
    public class Game
    {
        public const float FrameTime = 1f / 60f;
        private const int MaxWaitFrames = 100000;

        private static Game Current;

        private readonly List<ScriptableObject> Assets;
        private GameObject Scene;
        private bool SceneUsed;

        public DiContainer Container { get; private set; }

        public PCGameManager GameManager => Container.Resolve<PCGameManager>();

        private Game(List<ScriptableObject> assets)
        {
            Assets = assets;
        }

        /// <summary>
        /// Loads the content from the data folder (one TSV per worksheet) into the scene's assets,
        /// and loads the game scene, not started yet.
        /// </summary>
        public static Game Boot(string dataPath = null)
        {
            // The content is loaded once a process, as the engine loads its assets once.
            if (Current != null)
            {
                Time.timeScale = 1f;
                return Current;
            }
            dataPath = dataPath ?? Path.Combine(AppContext.BaseDirectory, "data");
            // Rewired's setup is in place before the game boots, as its editor data is.
            SceneAssets.LoadInputMaps(Path.Combine(dataPath, "InputMaps.tsv"));
            PlayerLoopRunner.RunInitializers();

            GameObject holder = new GameObject("Assets");
            holder.SetActive(false);
            PCGameInstaller installer = holder.AddComponent<PCGameInstaller>();
            List<ScriptableObject> assets = installer.CreateMissingAssets().ToList();
            UnityEngine.Object.DestroyImmediate(holder);

            SceneAssets.Fill(assets);
            SceneAssets.Set(assets.OfType<PCDefaults>().First(), "DefaultsId", "Default");
            SceneAssets.LoadContent(assets, dataPath);
            SceneAssets.ApplyAssetReferences(assets, Path.Combine(dataPath, "AssetReferences.tsv"));
            RuleTypes.Load(assets, Path.Combine(dataPath, "RuleTypes.tsv"));
            SceneAssets.SetDefaultMapSquareTerrain(assets.OfType<PCLevelGeneratorManager>().First());
            SceneAssets.LoadDayPhaseSettings(assets.OfType<PCDayPhaseSettingsManager>().First(), Path.Combine(dataPath, "DayPhaseSettings.tsv"));
            SetWaterPlanePrefab(assets.OfType<PCWaterManager>().First());
            SceneAssets.LoadLocalization(Path.Combine(dataPath, "Localization.tsv"));
            SceneAssets.LoadAudioMixerGroups(assets.OfType<PC.Audio.PCAudioManager>().First(), Path.Combine(dataPath, "AudioMixerGroups.tsv"));
            // The one-shot sounds' event bindings, which the editor fills: none are bound here.
            SceneAssets.Set(assets.OfType<PC.Audio.PCAudioManager>().First().AudioModuleOneShotSounds, "_Bindings", new Dictionary<VMEventVoid, Junkhive.Audio.JHSoundCue>());
            // The mods folder that the game would find under the player's documents is the one in the data folder.
            SceneAssets.Set(assets.OfType<PC.Mods.PCModsManager>().First(), "FolderPath", Path.Combine(dataPath, "Mods"));
            // The save settings' folder name, which the editor sets on the asset: the default one.
            VMSaveLoadSettings saveLoadSettings = assets.OfType<VMSaveLoadSettings>().First();
            saveLoadSettings.SaveDirectoryName = saveLoadSettings.DefaultSaveDirectoryName;

            Game game = new Game(assets);
            game.LoadScene();
            Current = game;
            return game;
        }

        /// <summary>
        /// Builds the game scene: an installer holding the content assets binds everything, the
        /// scene's objects are injected; the scene stays inactive until StartScene.
        /// </summary>
        private void LoadScene()
        {
            if (Scene)
            {
                UnityEngine.Object.DestroyImmediate(Scene);
            }
            Scene = new GameObject("LevelGenerator");
            Scene.SetActive(false);
            SceneUsed = false;
            PCGameInstaller installer = Scene.AddComponent<PCGameInstaller>();
            foreach (ScriptableObject asset in Assets)
            {
                installer.AddAsset(asset);
            }

            Container = new DiContainer();
            Container.Inject(installer);
            installer.InstallBindings();
            GameObject controller = new GameObject("GameController");
            controller.transform.SetParent(Scene.transform);
            controller.AddComponent<PCGameController>();
            controller.AddComponent<PCSceneInitializator>();
            GameObject camera = new GameObject("Main Camera");
            camera.transform.SetParent(Scene.transform);
            camera.AddComponent<Camera>();
            PC.WorldView.RTS_Camera rtsCamera = camera.AddComponent<PC.WorldView.RTS_Camera>();
            GameObject cameraTarget = new GameObject("CameraTarget");
            cameraTarget.transform.SetParent(Scene.transform);
            rtsCamera.CameraTarget = cameraTarget.transform;
            AddRain();
            AddSky();
            AddWater();
            SceneAssets.FillScene(Scene, Assets);
            Container.ResolveRoots();
        }

        /// <summary>
        /// The scene's rain: its controller plans rain a phase ahead, its wetness fades the two
        /// decal projectors (during rain, puddles).
        /// </summary>
        private void AddRain()
        {
            GameObject rain = new GameObject("Rain");
            rain.transform.SetParent(Scene.transform);
            PC.WorldView.PCRainWetnessAndPuddles wetness = rain.AddComponent<PC.WorldView.PCRainWetnessAndPuddles>();
            GameObject duringRain = new GameObject("DuringRainDecal");
            duringRain.transform.SetParent(rain.transform);
            wetness.DuringRainDecalProjector = duringRain.AddComponent<UnityEngine.Rendering.HighDefinition.DecalProjector>();
            GameObject puddles = new GameObject("PuddlesDecal");
            puddles.transform.SetParent(rain.transform);
            wetness.PuddlesDecalProjector = puddles.AddComponent<UnityEngine.Rendering.HighDefinition.DecalProjector>();
            SceneAssets.Set(wetness, "TransitionCurve", new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f)));
            rain.AddComponent<PCRainController>();
        }

        /// <summary>
        /// The scene's sun and moon: each a light (with the pipeline's light data) under a root
        /// that the sun light turns by the day phase, and a disk drawn beside the camera.
        /// </summary>
        private void AddSky()
        {
            GameObject sky = new GameObject("Sky");
            sky.transform.SetParent(Scene.transform);
            PC.WorldView.PCSunLight sunLight = sky.AddComponent<PC.WorldView.PCSunLight>();
            sunLight.SunLight = SkyLight(sky.transform, "Sun");
            sunLight.MoonLight = SkyLight(sky.transform, "Moon");
        }

        private static PC.WorldView.PCSunLight.LightData SkyLight(Transform sky, string name)
        {
            GameObject root = new GameObject(name);
            root.transform.SetParent(sky);
            GameObject light = new GameObject(name + "Light");
            light.transform.SetParent(root.transform);
            light.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
            GameObject disk = new GameObject(name + "Disk");
            disk.transform.SetParent(root.transform);
            disk.transform.localPosition = new Vector3(0f, 0f, -1000f);
            return new PC.WorldView.PCSunLight.LightData { UnityLight = light.AddComponent<Light>(), RootTransform = root.transform, DiskTransform = disk.transform };
        }

        /// <summary>
        /// The scene's water: its controller lays the water planes around the land and fades their
        /// material by the day phase; its own plane and reflection probe.
        /// </summary>
        private void AddWater()
        {
            GameObject water = new GameObject("Water");
            water.transform.SetParent(Scene.transform);
            PC.WorldView.PCWaterController controller = water.AddComponent<PC.WorldView.PCWaterController>();
            controller.MeshRenderer = water.AddComponent<MeshRenderer>();
            controller.MyPlanarReflectionProbe = water.AddComponent<UnityEngine.Rendering.HighDefinition.PlanarReflectionProbe>();
        }

        /// <summary>
        /// The water manager's plane prefab, as the editor links it: a plane with its renderer,
        /// kept under an inactive holder as prefab assets stay out of the scene.
        /// </summary>
        private static void SetWaterPlanePrefab(PCWaterManager waterManager)
        {
            GameObject holder = new GameObject("Prefabs");
            holder.SetActive(false);
            GameObject plane = new GameObject("WaterUnderTerrain");
            plane.transform.SetParent(holder.transform);
            GameObject surface = new GameObject("Surface");
            surface.transform.SetParent(plane.transform);
            surface.AddComponent<MeshRenderer>();
            waterManager.WaterUnderTerrainPrefab = plane;
        }

        /// <summary>
        /// The scene's preinstall places the map squares, then its objects wake up and the game
        /// manager starts the game it prepared.
        /// </summary>
        private void StartScene()
        {
            SceneUsed = true;
            // Starting or loading a game activated its mods, whose sheets parsed their rules anew.
            BindRules();
            PCLevelGeneratorController levelGenerator = Scene.GetComponentInChildren<PCLevelGeneratorController>(true);
            Container.Inject(levelGenerator);
            levelGenerator.OnScenePreinstall();
            Container.InjectGameObject(Scene);
            GameManager.EventGameReadyToPlay -= LaunchAudio;
            GameManager.EventGameReadyToPlay += LaunchAudio;
            Scene.SetActive(true);
            RunFrames(1);
        }

        /// <summary>
        /// The game scene's audio starts once the game is ready: volumes from the preferences,
        /// then the music and the phase's ambients.
        /// </summary>
        private void LaunchAudio()
        {
            GameManager.EventGameReadyToPlay -= LaunchAudio;
            // The audio manager's modules (its sub-assets) get the running game's managers.
            PC.Audio.PCAudioManager audio = Container.Resolve<PC.Audio.PCAudioManager>();
            foreach (ScriptableObject module in new ScriptableObject[] { audio.AudioModuleOneShotSounds, audio.AudioModulePhaseAmbients, audio.AudioModuleMusicSystem, audio.AudioModuleWeatherSounds })
            {
                if (module)
                {
                    Container.Inject(module);
                }
            }
            audio.LaunchAudio();
        }

        /// <summary>
        /// The editor's part after mods are activated: the rules that their sheets parsed are bound.
        /// </summary>
        public void BindRules()
        {
            RuleTypes.Bind(Assets);
        }

        private void EnsureFreshScene()
        {
            if (SceneUsed)
            {
                // A new game or a load from a running game: the game's screens mark the reload
                // before the scene goes, so that its teardown sees it.
                PCGameController.SetGameReloading(true);
                LoadScene();
                // The new scene is up: the reload is over.
                PCGameController.SetGameReloading(false);
            }
        }

        public PCMapRulesetAsset FindRuleset(string id)
        {
            return Container.Resolve<PCLevelGeneratorManager>().MapRulesetSet.GetCategory(id);
        }

        public IEnumerable<string> RulesetIds()
        {
            return Container.Resolve<PCLevelGeneratorManager>().MapRulesetSet.GetAssets().Select(asset => asset.Data.ID);
        }

        public void NewGame(PCMapRulesetAsset ruleset, int seed, string scenarioId = null)
        {
            EnsureFreshScene();
            GameManager.StartNewGame(ruleset, seed, scenarioId);
            StartScene();
        }

        /// <summary>
        /// Loads the save (by the given call of the game's, if any) and runs frames until the
        /// game is ready to play or the load failed.
        /// </summary>
        public bool LoadGame(string saveName, Action load = null)
        {
            EnsureFreshScene();
            (load ?? (() => GameManager.Load(saveName)))();
            StartScene();
            WaitFor(() => GameManager.IsGameReadyToPlay() || !GameManager.IsGameLoadingFromSave());
            return GameManager.IsGameReadyToPlay();
        }

        /// <summary>
        /// Saves and waits until the file is written.
        /// </summary>
        public void SaveGame(string saveName)
        {
            GameManager.Save(saveName);
            WaitWhileSaving();
        }

        /// <summary>
        /// Waits until no save is being written (its file is written on a worker thread), as the
        /// screens that list, read or load saves cannot be opened during a save.
        /// </summary>
        public void WaitWhileSaving()
        {
            for (int i = 0; i < MaxWaitFrames && GameManager.IsSaving(); i++)
            {
                System.Threading.Thread.Sleep(1);
            }
        }

        public void RunFrames(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                RunFrame();
            }
        }

        private void WaitFor(Func<bool> done)
        {
            for (int i = 0; i < MaxWaitFrames && !done(); i++)
            {
                RunFrame();
            }
        }

        /// <summary>
        /// One frame; in the engine a frame lasts long enough for the path searches that it
        /// started on pool threads to end, and a save is written in a few frames, so the next
        /// frame waits for them.
        /// </summary>
        private void RunFrame()
        {
            PlayerLoopRunner.RunFrame(FrameTime);
            PC.TerrainGrid.PCAStar.WaitForRunningSearches();
            WaitWhileSaving();
        }

        public IReadOnlyList<PCLevelGeneratorLoader.SectionData> MapSquares()
        {
            return Container.Resolve<PCLevelGeneratorManager>().LevelGeneratorLoader.TerrainSections;
        }

        /// <summary>
        /// The game's state as the managers report it: time, resources, buildings, citizens.
        /// </summary>
        public string Status()
        {
            PCTimeManager time = Container.Resolve<PCTimeManager>();
            PCResourceManager resources = Container.Resolve<PCResourceManager>();
            PCBuildingManager buildings = Container.Resolve<PCBuildingManager>();
            PCCitizenManager citizens = Container.Resolve<PCCitizenManager>();
            return $"time: tick {time.CurrentTick}, day {time.GetCurrentDay()}, {time.GetDebugTimeString(time.CurrentTick)}\n"
                + DayPhaseStatus() + "\n"
                + "resources: " + string.Join(", ", resources.ResourceAssetSet.GetAssets()
                    .Select(asset => $"{asset.Data.ID}={resources.GetResourceAmount(asset.Data.ID)}")) + "\n"
                + "storage limits: " + string.Join(", ", resources.GetState().ResourceById.Values
                    .Select(resource => $"{resource.Asset.Data.ID}={resource.ResourceLimit}")) + "\n"
                + "buildings: " + string.Join(", ", buildings.GetState().CreatedStructures.Structures
                    .GroupBy(structure => structure.GetStructureType() == EStructureType.Building ? structure.GetAssetID() : $"{structure.GetAssetID()}({structure.GetStructureType()})")
                    .Select(group => $"{group.Key}x{group.Count()}")) + "\n"
                + $"citizens: {citizens.GetState().Citizens.Count}\n"
                + RoadsStatus() + "\n"
                + Commands.ProgressionStatus(this);
        }

        /// <summary>
        /// Roads built, by road, and road blueprints waiting for builders.
        /// </summary>
        public string RoadsStatus()
        {
            PC.Logistics.PCLogisticManager logistics = Container.Resolve<PC.Logistics.PCLogisticManager>();
            return "roads: " + string.Join(", ", logistics.GetAllRoads().Values.Select(road => $"{road.GetAssetID()}={road.RoadInstances.Count}"))
                + $", blueprints {Container.Resolve<PCBuildingManager>().GetState().CreatedStructures.Structures.Count(structure => structure.StructureType == EStructureType.RoadBuildCommand)}";
        }

        /// <summary>
        /// The day phase as the day phase settings compute it, with the rain decided for it.
        /// </summary>
        public string DayPhaseStatus()
        {
            PCDayPhaseSettingsManager phases = Container.Resolve<PCDayPhaseSettingsManager>();
            PCTimeManager time = Container.Resolve<PCTimeManager>();
            EDayPhase phase = phases.GetCurrentPhase();
            return $"day phase: {phase} ({(phases.CurrentPhasePercentage() * 100):0}% through), rain: {(phases.RainDuringDayPhase.TryGetValue(phase, out bool rain) && rain ? "yes" : "no")}, "
                + $"next {PCDayPhaseSettingsManager.GetPhaseAfterTarget(phase)} rain: {(phases.RainDuringDayPhase.TryGetValue(PCDayPhaseSettingsManager.GetPhaseAfterTarget(phase), out bool next) && next ? "yes" : "no")}, "
                + $"time {(time.GetTimePaused ? "paused" : "running")} x{time.TimeScale}";
        }

        public void Quit()
        {
            PlayerLoopRunner.Quit();
        }
    }
}
