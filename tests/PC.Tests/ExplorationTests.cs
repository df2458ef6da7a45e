/*
 * Tests of exploration and the point-of-interest radio on one shared game, set up with a warehouse
 * at 10,10. One test plants an exploration flag, checks that it adds exactly one logistic action,
 * and waits until the flag is gone and a far tile is no longer hidden. The other creates a Ruin
 * derelict and a gate, and checks that the radio first refuses for lack of batteries and then
 * discovers one point of interest on the Ruin.
 */
using System;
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
    public class ExplorationGame : TestGame
    {
        public ExplorationGame()
        {
            Place("Warehouse", 10, 10);
            Game.RunFrames(10);
        }
    }

    public class ExplorationTests : IClassFixture<ExplorationGame>
    {
        private readonly ExplorationGame Fixture;

        public ExplorationTests(ExplorationGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void ExplorerWalksToTheFlagAndRevealsTheTilesAround()
        {
            // The state object is kept, and its counter is read live before and after the
            // exploration.
            PCLogisticManagerState logistics = Fixture.Resolve<PCLogisticManager>().GetState();
            PCExploreRequestsManager explore = Fixture.Resolve<PCExploreRequestsManager>();
            // 9 tiles east of the flag: beyond what the walking explorer sees, within ExplorationRange (10).
            PCTerrainGridTile far = Fixture.Tile(27, 18);
            Assert.Equal(PCTerrainGridTileVisibilityController.Visibility.Hidden, far.VisibilityController.CurrentVisibility);
            int actions = logistics.CurrentLogisticActions;

            Assert.Contains("exploration point at 18,18 (tile Hidden), requests 1", Fixture.Run("explore 18 18"));
            Assert.Equal(actions + 1, logistics.CurrentLogisticActions);
            // The result of RunUntil is ignored, and the assertions that follow decide the
            // outcome.
            Fixture.RunUntil(() => explore.GetExplorePoints().Count == 0, 6000);

            Assert.NotEqual(PCTerrainGridTileVisibilityController.Visibility.Hidden, far.VisibilityController.CurrentVisibility);
            Assert.Equal(actions, logistics.CurrentLogisticActions);
            Assert.StartsWith("exploration points: 0", Fixture.Run("explore"));
        }

        [Fact]
        public void RadioDiscoversAHiddenPointOfInterest()
        {
            PCPointOfInterestManagerState points = Fixture.Resolve<PCPointOfInterestManager>().GetState();
            // The result of the lookup is not checked, so the Ruin building must exist in the game
            // data.
            Fixture.Resolve<PCBuildingManager>().TryGetBuilding("Ruin", out PCBuilding ruin);
            // The structure is created with lazyInitialize and then initialised explicitly on the
            // next line, before the radio starts searching.
            PCStructureInstance derelict = PCTerrainGridController.Instance.WorldObjectController
                .CreateNewStructureAtTile(ruin, Fixture.Tile(2, 24), instantBuild: true, lazyInitialize: true).GetStructureInstance();
            derelict.LazyInitialization();
            Fixture.Run("spawn Gate 12 12");
            int discovered = points.DiscoveredPointsOfInterestCount;

            // No batteries: the radio does not start (ConsumeBatteries).
            Assert.StartsWith("not enough batteries: 10 Battery needed, 0 in stock", Fixture.Run("poi 12 12"));
            // Twenty in stock covers the 10 the radio needs.
            Fixture.Run("res Battery +20");
            Assert.Contains("searching (RequestReceiving)", Fixture.Run("poi 12 12"));
            Fixture.RunUntil(() => points.DiscoveredPointsOfInterestCount > discovered, 6000);

            // Exactly one new point is discovered, the one on the Ruin at 2,24.
            Assert.Equal(discovered + 1, points.DiscoveredPointsOfInterestCount);
            Assert.True(points.IsPointOfInterestDiscovered("Poi_Survivors"));
            Assert.NotEqual(PCTerrainGridTileVisibilityController.Visibility.Hidden, derelict.CenterTile.VisibilityController.CurrentVisibility);
            Assert.Contains("last point Poi_Survivors Discovered on Ruin at 2,24", Fixture.Run("poi"));
        }
    }
}
