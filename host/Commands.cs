using System;
using System.Collections.Generic;
using System.Globalization;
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
    /// The typed commands, each passed to the call that the game's screens make.
    /// </summary>
    public class Commands
    {
        public const float FrameTime = 1f / 60f;
        private const int MaxWaitFrames = 100000;

        private readonly PCGameManager GameManager;
        private readonly DiContainer Container;

        public Commands(PCGameManager gameManager, DiContainer container)
        {
            GameManager = gameManager;
            Container = container;
        }

        public static List<Tuple<string, bool>> WorksheetsOf(IModableManager manager)
        {
            return manager.GetAssetSets().Where(set => set && set.GetWorksheetName() != null)
                .Select(set => new Tuple<string, bool>(set.GetWorksheetName(), false)).ToList();
        }

        /// <summary>
        /// Runs one command line; false ends the program.
        /// </summary>
        public bool Run(string line)
        {
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return true;
            }
            try
            {
                switch (words[0])
                {
                    case "new":
                        New(words);
                        break;
                    case "tick":
                        Tick(words.Length == 2 ? ParseCount(words[1]) : throw new ArgumentException("usage: tick <frames>"));
                        break;
                    case "status":
                        Status();
                        break;
                    case "save":
                        Save(words.Length == 2 ? words[1] : throw new ArgumentException("usage: save <name>"));
                        break;
                    case "load":
                        Load(words.Length == 2 ? words[1] : throw new ArgumentException("usage: load <name>"));
                        break;
                    case "quit":
                        return false;
                    default:
                        Console.WriteLine($"unknown command '{words[0]}' (new <ruleset> <seed> [scenario], tick <frames>, status, save <name>, load <name>, quit)");
                        break;
                }
            }
            catch (ArgumentException e)
            {
                Console.WriteLine(e.Message);
            }
            return true;
        }

        private static int ParseCount(string text)
        {
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) || value < 0)
            {
                throw new ArgumentException($"'{text}' is not a number of frames");
            }
            return value;
        }

        private void New(string[] words)
        {
            if (words.Length < 3 || words.Length > 4)
            {
                throw new ArgumentException("usage: new <ruleset> <seed> [scenario]");
            }
            PCLevelGeneratorManager levelGenerator = Container.Resolve<PCLevelGeneratorManager>();
            PCMapRulesetAsset ruleset = levelGenerator.MapRulesetSet.GetCategory(words[1]);
            if (ruleset == null)
            {
                string known = string.Join(", ", levelGenerator.MapRulesetSet.GetAssets().Select(asset => asset.Data.ID));
                throw new ArgumentException($"no map ruleset '{words[1]}' (known: {known})");
            }
            if (!int.TryParse(words[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int seed))
            {
                throw new ArgumentException($"'{words[2]}' is not a seed");
            }
            GameManager.StartNewGame(ruleset, seed, words.Length == 4 ? words[3] : null);
            Tick(1);
            Console.WriteLine(GameManager.IsGameReadyToPlay()
                ? $"new game: ruleset {ruleset.Data.ID}, seed {GameManager.GetSeed()}, {levelGenerator.LevelGeneratorLoader.TerrainSections.Count} map squares: "
                  + string.Join(" ", levelGenerator.LevelGeneratorLoader.TerrainSections.Select(s => $"{s.MapSquareID}@{s.Position.x:0},{s.Position.z:0}"))
                : "the game did not start");
        }

        private static void Tick(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                PlayerLoopRunner.RunFrame(FrameTime);
            }
        }

        private void Status()
        {
            if (!GameManager.IsGameReadyToPlay())
            {
                Console.WriteLine("no game is running");
                return;
            }
            PCTimeManager time = Container.Resolve<PCTimeManager>();
            PCResourceManager resources = Container.Resolve<PCResourceManager>();
            PCBuildingManager buildings = Container.Resolve<PCBuildingManager>();
            PCCitizenManager citizens = Container.Resolve<PCCitizenManager>();
            Console.WriteLine($"time: tick {time.CurrentTick}, day {time.GetCurrentDay()}, {time.GetDebugTimeString(time.CurrentTick)}");
            Console.WriteLine("resources: " + string.Join(", ", resources.ResourceAssetSet.GetAssets()
                .Select(asset => $"{asset.Data.ID}={resources.GetResourceAmount(asset.Data.ID)}")));
            Console.WriteLine("buildings: " + string.Join(", ", buildings.GetState().CreatedStructures.Structures
                .GroupBy(structure => structure.name).Select(group => $"{group.Key}x{group.Count()}")));
            Console.WriteLine($"citizens: {citizens.GetState().Citizens.Count}");
        }

        private void Save(string name)
        {
            if (!GameManager.CanSave(true))
            {
                throw new ArgumentException("cannot save now");
            }
            GameManager.Save(name);
            for (int i = 0; i < MaxWaitFrames && GameManager.IsSaving(); i++)
            {
                System.Threading.Thread.Sleep(1);
            }
            Console.WriteLine($"saved {name}");
        }

        private void Load(string name)
        {
            if (!GameManager.IsSaveExist(name))
            {
                throw new ArgumentException($"no save '{name}'");
            }
            GameManager.Load(name);
            WaitFor(() => GameManager.IsGameReadyToPlay() || !GameManager.IsGameLoadingFromSave());
            Console.WriteLine(GameManager.IsGameReadyToPlay() ? $"loaded {name}" : $"could not load {name}");
        }

        private static void WaitFor(Func<bool> done)
        {
            for (int i = 0; i < MaxWaitFrames && !done(); i++)
            {
                PlayerLoopRunner.RunFrame(FrameTime);
            }
        }
    }
}
