using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Host;
using IXRANEX;
using PC;
using PC.Citizens;
using PC.Logistics;
using Xunit;

namespace PC.Tests
{
    /// <summary>
    /// Starts the game as the host does (installer, game scene, game manager), on a generated map.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void NewGameIsReadyAndTimeAdvances()
        {
            string standInData = Path.Combine(Path.GetTempPath(), "pc-start-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("UNITY_STANDIN_DATA", standInData);
            try
            {
                Game game = Game.Boot();
                game.NewGame(game.FindRuleset("Default"), 1234);
                Assert.True(game.GameManager.IsGameReadyToPlay());
                Assert.NotEmpty(game.MapSquares());

                PCTimeManager time = game.Container.Resolve<PCTimeManager>();
                int tickBefore = time.CurrentTick;
                game.RunFrames(600);
                Assert.True(time.CurrentTick > tickBefore);

                PCResourceManager resources = game.Container.Resolve<PCResourceManager>();
                var resourcesBefore = resources.ResourceAssetSet.GetAssets()
                    .Select(asset => (asset.Data.ID, resources.GetResourceAmount(asset.Data.ID))).ToList();
                int tickSaved = time.CurrentTick;
                game.SaveGame("start-test");
                Assert.True(game.GameManager.IsSaveExist("start-test"));

                Assert.True(game.LoadGame("start-test"));
                time = game.Container.Resolve<PCTimeManager>();
                resources = game.Container.Resolve<PCResourceManager>();
                Assert.Equal(tickSaved, time.CurrentTick);
                Assert.Equal(resourcesBefore, resources.ResourceAssetSet.GetAssets()
                    .Select(asset => (asset.Data.ID, resources.GetResourceAmount(asset.Data.ID))).ToList());
            }
            finally
            {
                Environment.SetEnvironmentVariable("UNITY_STANDIN_DATA", null);
                if (Directory.Exists(standInData))
                {
                    Directory.Delete(standInData, true);
                }
            }
        }

        /// <summary>
        /// After a restart of the program, load is the first command and the loaded game is in the saved day phase.
        /// </summary>
        [Fact]
        public void SaveLoadsAfterARestartInItsDayPhase()
        {
            using TestGame test = new TestGame();
            test.Game.RunFrames(1500);
            string phase = test.Game.DayPhaseStatus();
            phase = phase.Substring(0, phase.IndexOf(", rain"));
            test.Run("save restart");

            // The host in a process of its own, with this game's stand-in data folder.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", typeof(Game).Assembly.Location)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using Process host = Process.Start(start);
            host.StandardInput.Write("load restart\nstatus\nquit\n");
            host.StandardInput.Close();
            System.Threading.Tasks.Task<string> errors = host.StandardError.ReadToEndAsync();
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            errors.Wait();
            Assert.Contains("loaded restart", output);
            Assert.Contains(phase, output);
        }

        /// <summary>
        /// A second new game in one process holds none of the first game's objects, which its save would carry.
        /// </summary>
        [Fact]
        public void SecondNewGameHoldsOnlyItsOwnReceivers()
        {
            using TestGame test = new TestGame();
            test.Run("spawn Warehouse 20 20");
            Assert.NotEmpty(test.Resolve<PCResourceRequestManager>().Receivers);
            test.Run("new Default 1234");
            Assert.Empty(test.Resolve<PCResourceRequestManager>().Receivers);
        }

        /// <summary>
        /// The list of saves holds saves only, not one still being written.
        /// </summary>
        [Fact]
        public void SavesListLeavesOutASaveBeingWritten()
        {
            using TestGame test = new TestGame();
            test.Run("save whole");
            File.WriteAllText(Path.Combine(VMSaveLoadCommandAbstract.GetSaveDirectory(test.Resolve<VMSaveLoadSettings>()), "whole@tmp.sav"), "META");
            string saves = test.Run("saves");
            Assert.Contains("whole (save", saves);
            Assert.DoesNotContain("@tmp", saves);
        }

        /// <summary>
        /// A save taken after a leader's comment was checked loads, with the districts that were saved, none more, and
        /// the loaded game plays on: a demolished warehouse is no longer a receiver, a heap is carried in, a site is built.
        /// </summary>
        [Fact]
        public void LoadedGamePlaysOn()
        {
            using TestGame test = new TestGame();
            test.RunAll("spawn Warehouse 10 10", "spawn Warehouse 40 20", "spawn Tent 14 10", "spawn Tent 14 12", "spawn Canteen 16 12", "res Firewood +30");
            Assert.True(test.RunUntil(() => test.Resolve<PCCitizenLeadersCommentsManager>().GetState().AllComments.Any(comment => comment.GetLastCheckResults() != null), 600));
            int districts = test.Resolve<PCClusterManager>().GetClusters().Count();
            test.Run("save playon");
            Assert.Contains("loaded playon", test.Run("load playon"));
            Assert.Equal(districts, test.Resolve<PCClusterManager>().GetClusters().Count());

            PCLogisticRequestReceiver receiver = ((PCBuildingFunctionResourceWarehouse)((PCBuildingInstance)test.Tile(40, 20).Content.GetStructure()
                .GetStructureContent()).ActiveFunction).RequestHandler.GetLogisticRequestReceiver();
            test.Run("demolish 40 20");
            Assert.DoesNotContain(receiver, test.Resolve<PCResourceRequestManager>().Receivers);
            PCResourceHeapManager heaps = test.Tile(14, 10).Content.GetStructure().GetStructureResourceManager().HeapManager;
            test.Run("heap 14 10 Wood 7");
            test.Run("build Tent 20 14");
            Assert.True(test.RunUntil(() => heaps.IsEmpty() && test.Run("building 20 14").StartsWith("Tent at 20,14: Building,"), 3000));
        }

        /// <summary>
        /// A waiting heap request registered again on a heap change is listed twice by its provider and bound twice to
        /// it; the loaded game binds it twice too, so its completion leaves neither entry and the porters play on.
        /// </summary>
        [Fact]
        public void RequestListedTwiceLoadsAndPlaysOn()
        {
            using EngineErrorsGame test = new EngineErrorsGame();
            test.RunAll("spawn Warehouse 10 10", "spawn Tent 14 10", "heap 14 10 Wood 7", "heap 14 10 Wood 3", "save twice");
            Assert.Contains("loaded twice", test.Run("load twice"));
            Assert.DoesNotContain("Exception", test.Run("tick 1500"));
        }

        /// <summary>
        /// A save taken after a load in the running game holds each object once, under an id of its own, and loads.
        /// </summary>
        [Fact]
        public void SaveAfterALoadInTheRunningGameLoads()
        {
            using EngineErrorsGame test = new EngineErrorsGame();
            test.RunAll("spawn Warehouse 10 10", "spawn Tent 14 10", "spawn Tent 14 12", "spawn Canteen 16 12",
                "spawn Campfire 16 10", "res Firewood +60", "tick 3000", "save north", "tick 3000", "load north", "tick 3000");
            Assert.DoesNotContain("same key", test.Run("save south"));
            Assert.Contains("loaded south", test.Run("load south"));
            Assert.DoesNotContain("Exception", test.Run("tick 1500"));
        }

        /// <summary>
        /// A save taken right after a demolition, a heap and a site loads in the running game and plays on: the old
        /// game's delayed calls (a receiver's redistribution) end with it and do not run inside the load.
        /// </summary>
        [Fact]
        public void LoadRightAfterNewRequestsPlaysOn()
        {
            using EngineErrorsGame test = new EngineErrorsGame();
            test.RunAll("spawn Warehouse 10 10", "spawn Warehouse 40 20", "spawn Tent 14 10", "spawn Tent 14 12",
                "spawn Canteen 16 12", "tick 60", "demolish 40 20", "heap 14 10 Wood 7", "build Tent 20 14", "save late");
            string loaded = test.Run("load late");
            Assert.Contains("loaded late", loaded);
            Assert.DoesNotContain("Object reference not set", loaded + test.Run("tick 600"));
        }
    }
}
