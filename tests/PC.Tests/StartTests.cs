using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Host;
using IXRANEX;
using PC;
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
        /// A loaded game holds the districts that were saved, none more.
        /// </summary>
        [Fact]
        public void LoadHoldsTheSavedDistricts()
        {
            using TestGame test = new TestGame();
            test.Run("spawn Warehouse 20 20");
            int saved = test.Resolve<PCClusterManager>().GetClusters().Count();
            test.Run("save districts");
            test.Run("load districts");
            Assert.Equal(saved, test.Resolve<PCClusterManager>().GetClusters().Count());
        }
    }
}
