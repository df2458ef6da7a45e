using System;
using System.IO;
using IXRANEX.Sheets;
using UnityEngine;
using Zenject;
using PC;

namespace Host
{
    /// <summary>
    /// Does Unity's part: loads the scene's assets and content, runs the installer, creates the
    /// game controller, runs the frames, and hands the typed commands to the game.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            PlayerLoopRunner.RunInitializers();

            GameObject scene = new GameObject("Game");
            scene.SetActive(false);
            PCGameInstaller installer = scene.AddComponent<PCGameInstaller>();
            SceneAssets.Fill(installer.CreateMissingAssets());
            SceneAssets.Set(installer.GetAsset<PCDefaults>(), "DefaultsId", "Default");

            VMGoogleSheetsManager.SetTSVFilePath(Path.Combine(AppContext.BaseDirectory, "data"));
            foreach (ScriptableObject asset in installer.CreateMissingAssets())
            {
                (asset as IModableManager)?.RefreshAssetSet(Commands.WorksheetsOf((IModableManager)asset));
            }

            DiContainer container = new DiContainer();
            container.Inject(installer);
            installer.InstallBindings();
            SceneAssets.FillScene(scene, installer.CreateMissingAssets());
            container.ResolveRoots();
            container.InstantiateComponent<PCGameController>(scene);
            container.InjectGameObject(scene);
            scene.SetActive(true);
            PlayerLoopRunner.RunFrame(Commands.FrameTime);

            Commands commands = new Commands(container.Resolve<PCGameManager>(), container);
            string line;
            while ((line = Console.ReadLine()) != null && commands.Run(line))
            {
            }
            PlayerLoopRunner.Quit();
        }
    }
}
