using System;
using System.IO;
using Host;
using PC;
using PC.Buildings;
using PC.Logistics;
using PC.TerrainGrid;
using Xunit;

namespace PC.Tests
{
    /// <summary>
    /// One new game on a generated map with a warehouse placed at the start, as the host runs it;
    /// the exploration commands drive it.
    /// </summary>
    public class ExplorationGame : IDisposable
    {
        private readonly string StandInData;

        public Game Game { get; }

        public Commands Commands { get; }

        public ExplorationGame()
        {
            StandInData = Path.Combine(Path.GetTempPath(), "pc-exploration-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("UNITY_STANDIN_DATA", StandInData);
            Game = Game.Boot();
            Commands = new Commands(Game);
            Game.NewGame(Game.FindRuleset("Default"), 1234);
            Game.Container.Resolve<PCBuildingManager>().TryGetBuilding("Warehouse", out PCBuilding warehouse);
            PCTerrainGridController.Instance.WorldObjectController.CreateNewStructureAtTile(warehouse,
                PCTerrainGridController.Instance.GetTile(10, 10), instantBuild: true, checkRegionAvailability: false);
            Game.RunFrames(10);
        }

        public PCTerrainGridTile Tile(int x, int y) => PCTerrainGridController.Instance.GetTile(x, y);

        /// <summary>
        /// Runs the game a second at a time until the condition holds or the frames run out.
        /// </summary>
        public void RunUntil(Func<bool> condition, int maxFrames)
        {
            for (int frames = 0; frames < maxFrames && !condition(); frames += 60)
            {
                Game.RunFrames(60);
            }
        }

        public void Dispose()
        {
            // No Game.Quit(): the engine's quit message is once a process, and later games in this test run would stall.
            Environment.SetEnvironmentVariable("UNITY_STANDIN_DATA", null);
            if (Directory.Exists(StandInData))
            {
                Directory.Delete(StandInData, true);
            }
        }
    }

    public class ExplorationTests : IClassFixture<ExplorationGame>
    {
        private readonly ExplorationGame Fixture;

        public ExplorationTests(ExplorationGame fixture)
        {
            Fixture = fixture;
        }

        private string Run(string line)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Fixture.Commands.Run(line);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void ExplorerWalksToTheFlagAndRevealsTheTilesAround()
        {
            PCLogisticManagerState logistics = Fixture.Game.Container.Resolve<PCLogisticManager>().GetState();
            PCExploreRequestsManager explore = Fixture.Game.Container.Resolve<PCExploreRequestsManager>();
            // 9 tiles east of the flag: beyond what the walking explorer sees, within ExplorationRange (10).
            PCTerrainGridTile far = Fixture.Tile(27, 18);
            Assert.Equal(PCTerrainGridTileVisibilityController.Visibility.Hidden, far.VisibilityController.CurrentVisibility);
            int actions = logistics.CurrentLogisticActions;

            Assert.Contains("exploration point at 18,18 (tile Hidden), requests 1", Run("explore 18 18"));
            Assert.Equal(actions + 1, logistics.CurrentLogisticActions);
            Fixture.RunUntil(() => explore.GetExplorePoints().Count == 0, 6000);

            Assert.NotEqual(PCTerrainGridTileVisibilityController.Visibility.Hidden, far.VisibilityController.CurrentVisibility);
            Assert.Equal(actions, logistics.CurrentLogisticActions);
            Assert.StartsWith("exploration points: 0", Run("explore"));
        }

        [Fact]
        public void RadioDiscoversAHiddenPointOfInterest()
        {
            PCPointOfInterestManagerState points = Fixture.Game.Container.Resolve<PCPointOfInterestManager>().GetState();
            Fixture.Game.Container.Resolve<PCBuildingManager>().TryGetBuilding("Ruin", out PCBuilding ruin);
            PCStructureInstance derelict = PCTerrainGridController.Instance.WorldObjectController
                .CreateNewStructureAtTile(ruin, Fixture.Tile(2, 24), instantBuild: true, lazyInitialize: true).GetStructureInstance();
            derelict.LazyInitialization();
            Run("spawn Gate 12 12");
            int discovered = points.DiscoveredPointsOfInterestCount;

            // No batteries: the radio does not start (ConsumeBatteries).
            Assert.StartsWith("not enough batteries: 10 Battery needed, 0 in stock", Run("poi 12 12"));
            Run("res Battery +20");
            Assert.Contains("searching (RequestReceiving)", Run("poi 12 12"));
            Fixture.RunUntil(() => points.DiscoveredPointsOfInterestCount > discovered, 6000);

            Assert.Equal(discovered + 1, points.DiscoveredPointsOfInterestCount);
            Assert.True(points.IsPointOfInterestDiscovered("Poi_Survivors"));
            Assert.NotEqual(PCTerrainGridTileVisibilityController.Visibility.Hidden, derelict.CenterTile.VisibilityController.CurrentVisibility);
            Assert.Contains("last point Poi_Survivors Discovered on Ruin at 2,24", Run("poi"));
        }
    }
}
