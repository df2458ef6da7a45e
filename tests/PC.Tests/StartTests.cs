using System;
using System.IO;
using System.Linq;
using Host;
using PC;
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
    }
}
