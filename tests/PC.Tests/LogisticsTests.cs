using System;
using System.IO;
using System.Linq;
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
    /// the logistics commands drive it.
    /// </summary>
    public class LogisticsGame : IDisposable
    {
        public const int WarehouseX = 10;
        public const int WarehouseY = 10;

        private readonly string StandInData;

        public Game Game { get; }

        public Commands Commands { get; }

        public LogisticsGame()
        {
            StandInData = Path.Combine(Path.GetTempPath(), "pc-logistics-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("UNITY_STANDIN_DATA", StandInData);
            Game = Game.Boot();
            Commands = new Commands(Game);
            Game.NewGame(Game.FindRuleset("Default"), 1234);
            Game.Container.Resolve<PCBuildingManager>().TryGetBuilding("Warehouse", out PCBuilding warehouse);
            PCTerrainGridController.Instance.WorldObjectController.CreateNewStructureAtTile(warehouse,
                PCTerrainGridController.Instance.GetTile(WarehouseX, WarehouseY), instantBuild: true, checkRegionAvailability: false);
            Game.RunFrames(10);
        }

        public PCResourceManager Resources => Game.Container.Resolve<PCResourceManager>();

        public PCLogisticManager Logistics => Game.Container.Resolve<PCLogisticManager>();

        public PCTerrainGridTile Tile(int x, int y) => PCTerrainGridController.Instance.GetTile(x, y);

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

    public class LogisticsTests : IClassFixture<LogisticsGame>
    {
        private readonly LogisticsGame Fixture;

        public LogisticsTests(LogisticsGame fixture)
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
        public void StockIsReadAddedAndSpent()
        {
            int wood = Fixture.Resources.GetResourceAmount("Wood");
            Assert.StartsWith($"Wood={wood + 20} ", Run("res Wood +20"));
            Assert.StartsWith($"Wood={wood + 5} ", Run("res Wood -15"));
            Assert.Equal(wood + 5, Fixture.Resources.GetResourceAmount("Wood"));

            Assert.StartsWith("no resource 'Gold'", Run("res Gold"));
            Assert.StartsWith($"only {wood + 5} Wood", Run($"res Wood -{wood + 6}"));
            Assert.Equal(wood + 5, Fixture.Resources.GetResourceAmount("Wood"));
        }

        [Fact]
        public void StockLimitRisesByTierAndIgnoresTierZero()
        {
            PCResource stone = Fixture.Resources.GetResource("Stone");
            int limit = stone.ResourceLimit;
            Fixture.Resources.IncreaseResourcesLimit(0);
            Assert.Equal(limit, stone.ResourceLimit);
            Fixture.Resources.IncreaseResourcesLimit(2);
            Assert.Equal(limit + stone.Asset.Data.StorageLimitIncreasePerTier[1], stone.ResourceLimit);
            Fixture.Resources.DecreaseResourcesLimit(2);
            Assert.Equal(limit, stone.ResourceLimit);
        }

        [Fact]
        public void WalkingPathIsFoundInTheWarehouseRegion()
        {
            string output = Run("path 12 12 20 16");
            Assert.StartsWith("path: ", output);
            string[] tiles = output.Trim().Split(": ")[2].Split(' ');
            Assert.Equal("12,12", tiles.First());
            Assert.Equal("20,16", tiles.Last());

            Assert.StartsWith("no tile 500,0", Run("path 12 12 500 0"));
        }

        [Fact]
        public void RoadLineGetsBlueprintsAndRefusesTakenTiles()
        {
            string output = Run("road DirtRoad 12 20 16 20");
            Assert.StartsWith("DirtRoad blueprints at 12,20 13,20 14,20 15,20 16,20", output);
            for (int x = 12; x <= 16; x++)
            {
                Assert.Equal(EStructureType.RoadBuildCommand, Fixture.Tile(x, 20).Content.GetStructure().StructureType);
            }

            Assert.StartsWith("no road 'Highway'", Run("road Highway 12 22"));
            Assert.StartsWith("no DirtRoad placed; refused: 10,10", Run($"road DirtRoad {LogisticsGame.WarehouseX} {LogisticsGame.WarehouseY}"));
            Assert.StartsWith("no road or road blueprint at 30,30", Run("unroad 30 30"));
        }

        [Fact]
        public void BuildersBuildTheRoadAndItIsDeconstructed()
        {
            PCLogisticRoad road = Fixture.Logistics.GetAllRoads()["DirtRoad"];
            int built = road.RoadInstances.Count;
            int stone = Fixture.Resources.GetResourceAmount("Stone");
            Assert.StartsWith("DirtRoad blueprints at 8,12", Run("road DirtRoad 8 12"));
            for (int i = 0; i < 3000 && Fixture.Tile(8, 12).Content.GetStructure().StructureType != EStructureType.Road; i++)
            {
                Fixture.Game.RunFrames(1);
            }
            Assert.Equal(EStructureType.Road, Fixture.Tile(8, 12).Content.GetStructure().StructureType);
            Assert.True(road.RoadInstances.Count > built);
            Assert.True(Fixture.Resources.GetResourceAmount("Stone") < stone);

            Assert.StartsWith("DirtRoad at 8,12: deconstructing", Run("unroad 8 12"));
            Assert.Equal(EStructureType.DeconstructionCommand, Fixture.Tile(8, 12).Content.GetStructure().StructureType);
        }

        [Fact]
        public void RoadBlueprintIsCancelledAndItsTileFreed()
        {
            Assert.StartsWith("DirtRoad blueprints at 14,8", Run("road DirtRoad 14 8"));
            Assert.StartsWith("DirtRoad at 14,8: blueprint cancelled", Run("unroad 14 8"));
            Assert.Null(Fixture.Tile(14, 8).Content.GetStructure());
            Assert.StartsWith("DirtRoad blueprints at 14,8", Run("road DirtRoad 14 8"));
        }

        [Fact]
        public void ExplorationPointGetsARequestAndUsesALogisticAction()
        {
            PCLogisticManagerState state = Fixture.Logistics.GetState();
            int actions = state.CurrentLogisticActions;
            Assert.Contains("(tile Hidden), requests 1", Run("explore 30 30"));
            Assert.Equal(actions + 1, state.CurrentLogisticActions);
            while (state.CanStartNewLogisticAction)
            {
                Run("explore 31 31");
            }
            Assert.StartsWith($"all {state.MaxLogisticActions} logistic actions are in use", Run("explore 32 32"));
        }

        [Fact]
        public void SpawnerPlacesDepositsOverTime()
        {
            Assert.StartsWith("spawner TreeSpawner at 30,10: 0 TreeDeposit in range", Run("spawner TreeSpawner 30 10"));
            Fixture.Game.RunFrames(10000);
            Assert.Matches("spawner TreeSpawner at 30,10: [1-9][0-9]* TreeDeposit in range", Run("spawner 30 10"));

            Assert.StartsWith("no spawner 'Geyser'", Run("spawner Geyser 30 10"));
            Assert.StartsWith("no spawner at 31,10", Run("spawner 31 10"));
        }
    }

    /// <summary>
    /// Hauling in a game of its own: the warehouse's porters empty a heap into stock early in the game,
    /// before other jobs keep them busy.
    /// </summary>
    public class HaulingTests : IClassFixture<LogisticsGame>
    {
        private readonly LogisticsGame Fixture;

        public HaulingTests(LogisticsGame fixture)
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
        public void HeapIsHauledIntoStock()
        {
            PCResourceHeapManager heaps = Fixture.Tile(LogisticsGame.WarehouseX, LogisticsGame.WarehouseY).Content.GetStructure()
                .GetStructureResourceManager().HeapManager;
            int planks = Fixture.Resources.GetResourceAmount("Planks");
            Assert.StartsWith("heaps at 10,10: Planks=8", Run("heap 10 10 Planks 8"));
            PCResourceHeap heap = heaps.GetHeapById("Planks");
            Assert.NotEmpty(heap.Requests);
            // The warehouse's porters take it in the work phase of a day.
            for (int i = 0; i < 3000 && Fixture.Resources.GetResourceAmount("Planks") < planks + 8; i++)
            {
                Fixture.Game.RunFrames(1);
            }
            Assert.Equal(planks + 8, Fixture.Resources.GetResourceAmount("Planks"));
            Assert.Equal(0, heap.HeapAmount);

            Assert.StartsWith("no resource 'Gold'", Run("heap 10 10 Gold 5"));
            Assert.StartsWith("no structure at 30,30", Run("heap 30 30 Stone 5"));
        }
    }
}
