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
            string spawned = Run("spawner 30 10");
            // One a spawn event (a day apart), up to the spawner's limit, each a deposit building
            // that gatherers can collect.
            int count = int.Parse(System.Text.RegularExpressions.Regex.Match(spawned, @"30,10: (\d+) TreeDeposit").Groups[1].Value);
            PCSpawnerInstance spawner = Fixture.Game.Container.Resolve<PCResourceDepositSpawnersManager>().GetState().Spawners.Single(s => s.PositionTile == Fixture.Tile(30, 10));
            int limit = spawner.ProvideData.ObjectLimit(Fixture.Game.Container.Resolve<PCDefaults>().CurrentDifficultyLevel);
            Assert.InRange(count, 2, limit);
            Assert.Equal(count, System.Text.RegularExpressions.Regex.Matches(spawned, @"\(Building\)").Count);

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

    /// <summary>
    /// Gathering in a game of its own: a gatherers' building and a marked area empty deposits, by
    /// the warehouse's scavengers in the work phase.
    /// </summary>
    public class GatheringTests : IClassFixture<LogisticsGame>
    {
        private readonly LogisticsGame Fixture;

        public GatheringTests(LogisticsGame fixture)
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

        private int DepositAmount(int x, int y, string resource)
        {
            return Fixture.Tile(x, y).Content.GetStructure().GetResourceDepositInstance().ResourceDepositsCollection.TryGetResourceValueById(resource);
        }

        private void RunUntil(Func<bool> done)
        {
            for (int i = 0; i < 4000 && !done(); i++)
            {
                Fixture.Game.RunFrames(1);
            }
        }

        [Fact]
        public void GatherersBuildingAndMarkedAreaEmptyDepositsIntoStock()
        {
            Run("spawn TreeDeposit 14 14");
            Run("spawn StoneDeposit 16 14");
            Assert.Contains("Lumberjack at 13,12", Run("spawn Lumberjack 13 12"));
            Assert.Contains("gatherers, 1 deposits 14,14(Wood=", Run("gather"));
            PCLogisticManagerState state = Fixture.Logistics.GetState();
            int actions = state.CurrentLogisticActions;
            Assert.Matches(@"\d+: area, 1 deposits 16,14\(Stone=50, requests Waiting=1\); gathering Stone=on", Run("gather 16 13 16 15"));
            Assert.Equal(actions + 1, state.CurrentLogisticActions);

            int wood = DepositAmount(14, 14, "Wood");
            int stone = Fixture.Resources.GetResourceAmount("Stone");
            // A scavenger takes one load (10) from the deposit; porters carry it into stock.
            RunUntil(() => Fixture.Resources.GetResourceAmount("Stone") > stone);
            Assert.Equal(stone + 10, Fixture.Resources.GetResourceAmount("Stone"));
            Assert.Equal(40, DepositAmount(16, 14, "Stone"));
            RunUntil(() => DepositAmount(14, 14, "Wood") < wood);
            Assert.True(DepositAmount(14, 14, "Wood") < wood);

            Assert.StartsWith("no deposit to gather between 1,1 and 2,2", Run("gather 1 1 2 2"));
            Assert.StartsWith("no deposit group 9", Run("gather-off 9 Wood"));
        }

        [Fact]
        public void SwitchingOffTheOnlyResourceRemovesTheArea()
        {
            Run("spawn StoneDeposit 20 12");
            Run("gather 20 12 20 12");
            PCLogisticManagerState state = Fixture.Logistics.GetState();
            int actions = state.CurrentLogisticActions;
            int group = Fixture.Game.Container.Resolve<PC.Buildings.PCDepositGroupManager>().Groups.Count - 1;
            Assert.StartsWith($"group {group} holds no Wood (it holds Stone)", Run($"gather-off {group} Wood"));
            Assert.StartsWith($"group {group}: nothing left to gather, group removed", Run($"gather-off {group} Stone"));
            Assert.Equal(actions - 1, state.CurrentLogisticActions);
        }
    }

    /// <summary>
    /// Derelicts in a game of their own, early, while the citizens are fed: one scavenged, one
    /// approached for its event and then scavenged.
    /// </summary>
    public class DerelictTests : IClassFixture<LogisticsGame>
    {
        private readonly LogisticsGame Fixture;

        public DerelictTests(LogisticsGame fixture)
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

        private void RunUntil(Func<bool> done)
        {
            for (int i = 0; i < 4000 && !done(); i++)
            {
                Fixture.Game.RunFrames(1);
            }
        }

        [Fact]
        public void DerelictIsScavengedIntoStock()
        {
            Assert.Contains("modules OldShelter=Seen OldCrate=Seen, left Planks=10 Wood=10 Stone=5", Run("derelict Ruin 8 13"));
            Assert.StartsWith("no scavenging to cancel at 8,13", Run("scavenge 8 13 cancel"));
            int planks = Fixture.Resources.GetResourceAmount("Planks");
            Assert.Contains("scavenging yes", Run("scavenge 8 13"));
            RunUntil(() => Fixture.Resources.GetResourceAmount("Planks") >= planks + 10 && Run("derelict 8 13").Contains("scavenging no"));
            Assert.Equal(planks + 10, Fixture.Resources.GetResourceAmount("Planks"));
            Assert.Contains("modules OldShelter=Scavenged OldCrate=Scavenged, left nothing, scavenging no", Run("derelict 8 13"));

            Assert.StartsWith("the derelict at 8,13 cannot be scavenged: nothing left in it", Run("scavenge 8 13"));
            Assert.StartsWith("the derelict at 8,13 cannot be approached", Run("approach 8 13"));
            Assert.StartsWith("no derelict at 30,30", Run("scavenge 30 30"));
        }

        [Fact]
        public void ApproachedDerelictPlaysItsEventAndIsThenScavenged()
        {
            Assert.Contains("modules OldRadio=Seen, left Wood=5", Run("derelict Wreck 13 8"));
            Assert.StartsWith("the derelict at 13,8 cannot be scavenged: a module's event comes first", Run("scavenge 13 8"));
            Assert.Contains("approaching yes", Run("approach 13 8"));
            Assert.StartsWith("the derelict at 13,8 cannot be approached: it is being approached", Run("approach 13 8"));
            PC.GameEvents.PCGameEventsManagerState events = Fixture.Game.Container.Resolve<PC.GameEvents.PCGameEventsManager>().GetState();
            // An explorer walks there; the module's event starts on arrival.
            RunUntil(() => events.GameEventsSelectionController.CurrentEvent?.HubAsset.Data.ID == "Hub_Wreck");
            Assert.Equal("Hub_Wreck", events.GameEventsSelectionController.CurrentEvent?.HubAsset.Data.ID);

            int wood = Fixture.Resources.GetResourceAmount("Wood");
            Assert.StartsWith("chose Choice_Wreck_Salvage", Run("choose Choice_Wreck_Salvage"));
            // The event's end lets the scavengers in at once.
            Assert.Contains("scavenging yes, approaching no", Run("derelict 13 8"));
            RunUntil(() => Run("derelict 13 8").Contains("scavenging no"));
            Assert.Contains("modules OldRadio=Scavenged, left nothing", Run("derelict 13 8"));
        }
    }
}
