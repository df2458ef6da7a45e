using System;
using System.Linq;
using PC;
using PC.Logistics;
using Xunit;

namespace PC.Tests
{
    /// <summary>
    /// One new game on a generated map with a warehouse placed at the start, as the host runs it;
    /// the logistics commands drive it.
    /// </summary>
    public class LogisticsGame : TestGame
    {
        public const int WarehouseX = 10;
        public const int WarehouseY = 10;

        public LogisticsGame()
        {
            Place("Warehouse", WarehouseX, WarehouseY);
            Game.RunFrames(10);
        }

        public PCLogisticManager Logistics => Resolve<PCLogisticManager>();

        /// <summary>
        /// Runs the game a frame at a time until done holds, for at most 4000 frames.
        /// </summary>
        public void RunUntil(Func<bool> done) => RunUntil(done, 4000, 1);
    }

    public class LogisticsTests : IClassFixture<LogisticsGame>
    {
        private readonly LogisticsGame Fixture;

        public LogisticsTests(LogisticsGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void StockIsReadAddedAndSpent()
        {
            int wood = Fixture.Resources.GetResourceAmount("Wood");
            Assert.StartsWith($"Wood={wood + 20} ", Fixture.Run("res Wood +20"));
            Assert.StartsWith($"Wood={wood + 5} ", Fixture.Run("res Wood -15"));
            Assert.Equal(wood + 5, Fixture.Resources.GetResourceAmount("Wood"));

            Assert.StartsWith("no resource 'Gold'", Fixture.Run("res Gold"));
            Assert.StartsWith($"only {wood + 5} Wood", Fixture.Run($"res Wood -{wood + 6}"));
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
            string output = Fixture.Run("path 12 12 20 16");
            Assert.StartsWith("path: ", output);
            string[] tiles = output.Trim().Split(": ")[2].Split(' ');
            Assert.Equal("12,12", tiles.First());
            Assert.Equal("20,16", tiles.Last());

            Assert.StartsWith("no tile 500,0", Fixture.Run("path 12 12 500 0"));
        }

        [Fact]
        public void SpawnerPlacesDepositsOverTime()
        {
            Assert.StartsWith("spawner TreeSpawner at 30,10: 0 TreeDeposit in range", Fixture.Run("spawner TreeSpawner 30 10"));
            Fixture.Game.RunFrames(10000);
            string spawned = Fixture.Run("spawner 30 10");
            // One a spawn event (a day apart), up to the spawner's limit, each a deposit building
            // that gatherers can collect.
            int count = int.Parse(System.Text.RegularExpressions.Regex.Match(spawned, @"30,10: (\d+) TreeDeposit").Groups[1].Value);
            PCSpawnerInstance spawner = Fixture.Resolve<PCResourceDepositSpawnersManager>().GetState().Spawners.Single(s => s.PositionTile == Fixture.Tile(30, 10));
            int limit = spawner.ProvideData.ObjectLimit(Fixture.Resolve<PCDefaults>().CurrentDifficultyLevel);
            Assert.InRange(count, 2, limit);
            Assert.Equal(count, System.Text.RegularExpressions.Regex.Matches(spawned, @"\(Building\)").Count);

            Assert.StartsWith("no spawner 'Geyser'", Fixture.Run("spawner Geyser 30 10"));
            Assert.StartsWith("no spawner at 31,10", Fixture.Run("spawner 31 10"));
        }
    }

    /// <summary>
    /// A road built and taken down over days, in a district whose citizens eat, so that they outlive it.
    /// </summary>
    public class RoadTests : IClassFixture<DistrictGame>
    {
        private readonly DistrictGame Fixture;

        public RoadTests(DistrictGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void RoadLineCostsItsTilesAndPriceAndItsTakeDownGivesNoMoreBack()
        {
            int walk = PathCost(Fixture.Run("path 12 20 15 20"));
            int stone = Fixture.Resources.GetResourceAmount("Stone");
            Assert.StartsWith("DirtRoad blueprints at 12,20 13,20 14,20 15,20", Fixture.Run("road DirtRoad 12 20 15 20"));
            Assert.StartsWith("no road 'Highway'", Fixture.Run("road Highway 12 22"));
            Assert.StartsWith("no DirtRoad placed; refused: 10,10", Fixture.Run($"road DirtRoad {LogisticsGame.WarehouseX} {LogisticsGame.WarehouseY}"));
            Assert.StartsWith("no road or road blueprint at 30,30", Fixture.Run("unroad 30 30"));

            Assert.True(Fixture.RunUntil(() => Enumerable.Range(12, 4).All(x => Fixture.Tile(x, 20).Content.GetStructure().StructureType == EStructureType.Road), 4000));
            // Each tile's Stone*1, brought by porters, and the price, Stone*1 from stock once every
            // RoadTilesPerPrice (4) tiles.
            Assert.Equal(stone - 5, Fixture.Resources.GetResourceAmount("Stone"));
            Assert.True(PathCost(Fixture.Run("path 12 20 15 20")) < walk);

            Assert.StartsWith("DirtRoad at 14,20: deconstructing", Fixture.Run("unroad 14 20"));
            Assert.Equal(EStructureType.DeconstructionCommand, Fixture.Tile(14, 20).Content.GetStructure().StructureType);
            foreach (int x in new[] { 12, 13, 15 })
            {
                Fixture.Run($"unroad {x} 20");
            }
            // Each tile gives back its Stone*1 × DemountFactor (rounded up) on a heap, and the price
            // counter its price: the line's cost, no more.
            Assert.True(Fixture.RunUntil(() => Enumerable.Range(12, 4).All(x => Fixture.Tile(x, 20).Content.GetStructure() == null), 4000));
            Fixture.RunUntil(() => Fixture.Resources.GetResourceAmount("Stone") >= stone, 4000);
            Fixture.Game.RunFrames(600);
            Assert.Equal(stone, Fixture.Resources.GetResourceAmount("Stone"));
        }

        private static int PathCost(string output) => int.Parse(System.Text.RegularExpressions.Regex.Match(output, @"cost (\d+):").Groups[1].Value);
    }

    /// <summary>
    /// A short road line whose price is not in stock, in a district whose citizens eat: the porters who
    /// bring its materials don't wait on site for a start that the price refuses.
    /// </summary>
    public class RoadPriceTests : IClassFixture<DistrictGame>
    {
        private readonly DistrictGame Fixture;

        public RoadPriceTests(DistrictGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void RoadLineWaitingForItsPriceLetsItsPortersGoAndIsBuiltOnceThePriceIsInStock()
        {
            int food = Fixture.Resources.GetResourceAmount("Food");
            // Stone for the two tiles' materials (Stone*1 each) and none for the line's price (Stone*1).
            Fixture.Run($"res Stone -{Fixture.Resources.GetResourceAmount("Stone") - 2}");
            Assert.StartsWith("DirtRoad blueprints at 12,20 13,20", Fixture.Run("road DirtRoad 12 20 13 20"));
            Assert.True(Fixture.RunUntil(() => Fixture.Run("building 12 20").Contains("delivered Stone*1") && Fixture.Run("building 13 20").Contains("delivered Stone*1"), 720));

            // The warehouse's two workers brought them; the refused start sends them back, and they
            // carry the canteen's Food the same day.
            Assert.True(Fixture.RunUntil(() => Fixture.Resources.GetResourceAmount("Food") < food, 720),
                $"Food {Fixture.Resources.GetResourceAmount("Food")} of {food}: no load reached the canteen");
            Assert.Equal(EStructureType.RoadBuildCommand, Fixture.Tile(12, 20).Content.GetStructure().StructureType);
            Assert.Equal(0, Fixture.Resources.GetResourceAmount("Stone"));

            // The line's price check is kept through a save and a load.
            Fixture.Run("save road");
            Assert.Contains("loaded road", Fixture.Run("load road"));
            Fixture.Run("res Stone +10");
            Assert.True(Fixture.RunUntil(() => Enumerable.Range(12, 2).All(x => Fixture.Tile(x, 20).Content.GetStructure().StructureType == EStructureType.Road), 1440));
            // The delivered materials are kept, and the price is taken once.
            Assert.Equal(9, Fixture.Resources.GetResourceAmount("Stone"));
        }
    }

    /// <summary>
    /// Road blueprints cancelled before their start, in a game of their own, so that the road's price
    /// counter starts at 0.
    /// </summary>
    public class RoadBlueprintCancelTests : IClassFixture<DistrictGame>
    {
        private readonly DistrictGame Fixture;

        public RoadBlueprintCancelTests(DistrictGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void BlueprintsCancelledBeforeTheirStartGiveNoPriceBackAndTheNextLinePaysIt()
        {
            int stone = Fixture.Resources.GetResourceAmount("Stone");
            for (int i = 0; i < 4; i++)
            {
                Fixture.Run("road DirtRoad 12 20");
                Assert.StartsWith("DirtRoad at 12,20: blueprint cancelled", Fixture.Run("unroad 12 20"));
            }
            Assert.Equal(stone, Fixture.Resources.GetResourceAmount("Stone"));

            Fixture.Run("road DirtRoad 12 20 13 20");
            Assert.True(Fixture.RunUntil(() => Enumerable.Range(12, 2).All(x => Fixture.Tile(x, 20).Content.GetStructure().StructureType == EStructureType.Road), 4000));
            // Each tile's Stone*1 and the line's price, Stone*1.
            Assert.Equal(stone - 3, Fixture.Resources.GetResourceAmount("Stone"));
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

        [Fact]
        public void HeapIsHauledIntoStock()
        {
            PCResourceHeapManager heaps = Fixture.Tile(LogisticsGame.WarehouseX, LogisticsGame.WarehouseY).Content.GetStructure()
                .GetStructureResourceManager().HeapManager;
            int planks = Fixture.Resources.GetResourceAmount("Planks");
            Assert.StartsWith("heaps at 10,10: Planks=8", Fixture.Run("heap 10 10 Planks 8"));
            PCResourceHeap heap = heaps.GetHeapById("Planks");
            Assert.NotEmpty(heap.Requests);
            // The warehouse's porters take it in the work phase of a day.
            for (int i = 0; i < 3000 && Fixture.Resources.GetResourceAmount("Planks") < planks + 8; i++)
            {
                Fixture.Game.RunFrames(1);
            }
            Assert.Equal(planks + 8, Fixture.Resources.GetResourceAmount("Planks"));
            Assert.Equal(0, heap.HeapAmount);

            Assert.StartsWith("no resource 'Gold'", Fixture.Run("heap 10 10 Gold 5"));
            Assert.StartsWith("no structure at 30,30", Fixture.Run("heap 30 30 Stone 5"));
        }
    }

    /// <summary>
    /// Two warehouses at the same straight distance from the canteen: when one is demolished, the
    /// other still supplies it.
    /// </summary>
    public class EqualDistanceWarehouseTests : IClassFixture<TestGame>
    {
        private readonly TestGame Fixture;

        public EqualDistanceWarehouseTests(TestGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void CanteenIsFedAfterOneOfTwoEquallyNearWarehousesIsDemolished()
        {
            // The canteen at 14,4 is at squared distance 52 from both 10,10 and 18,10.
            Fixture.RunAll("spawn Warehouse 10 10", "spawn Warehouse 40 20", "spawn Tent 14 14", "spawn Tent 16 14", "spawn Tent 44 24",
                "spawn Canteen 14 4", "spawn Warehouse 18 10", "tick 60", "demolish 18 10");
            int food = Fixture.Resources.GetResourceAmount("Food");
            Assert.True(Fixture.RunUntil(() => Fixture.Resources.GetResourceAmount("Food") < food, 1440),
                $"Food {food}: no Food for the canteen in 2 days");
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

        private int DepositAmount(int x, int y, string resource)
        {
            return Fixture.Tile(x, y).Content.GetStructure().GetResourceDepositInstance().ResourceDepositsCollection.TryGetResourceValueById(resource);
        }

        [Fact]
        public void GatherersBuildingAndMarkedAreaEmptyDepositsIntoStock()
        {
            Fixture.Run("spawn TreeDeposit 14 14");
            Fixture.Run("spawn StoneDeposit 16 14");
            Assert.Contains("Lumberjack at 13,12", Fixture.Run("spawn Lumberjack 13 12"));
            Assert.Contains("gatherers, 1 deposits 14,14(Wood=", Fixture.Run("gather"));
            PCLogisticManagerState state = Fixture.Logistics.GetState();
            int actions = state.CurrentLogisticActions;
            Assert.Matches(@"\d+: area, 1 deposits 16,14\(Stone=50, requests Waiting=1\); gathering Stone=on", Fixture.Run("gather 16 13 16 15"));
            Assert.Equal(actions + 1, state.CurrentLogisticActions);

            int wood = DepositAmount(14, 14, "Wood");
            int stone = Fixture.Resources.GetResourceAmount("Stone");
            // A scavenger takes one load (10) from the deposit; porters carry it into stock.
            Fixture.RunUntil(() => Fixture.Resources.GetResourceAmount("Stone") > stone);
            Assert.Equal(stone + 10, Fixture.Resources.GetResourceAmount("Stone"));
            Assert.Equal(40, DepositAmount(16, 14, "Stone"));
            Fixture.RunUntil(() => DepositAmount(14, 14, "Wood") < wood);
            Assert.True(DepositAmount(14, 14, "Wood") < wood);

            Assert.StartsWith("no deposit to gather between 1,1 and 2,2", Fixture.Run("gather 1 1 2 2"));
            Assert.StartsWith("no deposit group 9", Fixture.Run("gather-off 9 Wood"));
        }

        [Fact]
        public void SwitchingOffTheOnlyResourceRemovesTheArea()
        {
            Fixture.Run("spawn StoneDeposit 20 12");
            Fixture.Run("gather 20 12 20 12");
            PCLogisticManagerState state = Fixture.Logistics.GetState();
            int actions = state.CurrentLogisticActions;
            int group = Fixture.Resolve<PC.Buildings.PCDepositGroupManager>().Groups.Count - 1;
            Assert.StartsWith($"group {group} holds no Wood (it holds Stone)", Fixture.Run($"gather-off {group} Wood"));
            Assert.StartsWith($"group {group}: nothing left to gather, group removed", Fixture.Run($"gather-off {group} Stone"));
            Assert.Equal(actions - 1, state.CurrentLogisticActions);
        }

        [Fact]
        public void AreaStartingOnABuildingsRightColumnFindsTheDepositBesideIt()
        {
            // The warehouse covers 9,9 to 10,10; the area starts on its right column.
            Fixture.Run("spawn StoneDeposit 11 9");
            Assert.Matches(@"\d+: area, 1 deposits 11,9\(Stone=50", Fixture.Run("gather 10 9 11 9"));
            int group = Fixture.Resolve<PC.Buildings.PCDepositGroupManager>().Groups.Count - 1;
            Assert.StartsWith($"group {group}: nothing left to gather, group removed", Fixture.Run($"gather-off {group} Stone"));
        }
    }

    /// <summary>
    /// An area gathered in a district whose citizens eat: the warehouse's two workers share the
    /// scavenging and the carrying by the roles' quotas.
    /// </summary>
    public class GatheringSupplyTests : IClassFixture<DistrictGame>
    {
        private readonly DistrictGame Fixture;

        public GatheringSupplyTests(DistrictGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void CanteenKeepsGettingFoodWhileAnAreaIsGathered()
        {
            Fixture.Run("spawn StoneDeposit 8 16");
            Fixture.Run("spawn TreeDeposit 10 17");
            Fixture.Run("spawn StoneDeposit 12 18");
            Fixture.Run("gather 7 15 13 19");
            Fixture.Run("heap 14 14 Stone 10");
            int food = Fixture.Resources.GetResourceAmount("Food");
            // On day 1 one worker scavenges and the other carries the canteen's Food; back while the
            // first is on the deposit, he still carries (the heap) rather than scavenge too.
            Assert.True(Fixture.RunUntil(() => Fixture.Run("heap 14 14").Contains("none"), 720),
                Fixture.Run("heap 14 14") + " after a day");
            Assert.True(Fixture.Resources.GetResourceAmount("Food") < food, "no Food for the canteen on day 1");
            // A worker whose scavenge ends outside the work phase is let go on the deposit, to eat or rest,
            // and his loot waits on the heaps for the next shift's porters: in the Leisure phase only the
            // workers still on a deposit are in Work, and each day a worker let go eats.
            for (int day = 2; day <= 4; day++)
            {
                Fixture.RunUntil(() => Fixture.Run("status").Contains($", day {day},") && Fixture.Run("citizens").Contains("schedule Phase_Leisure"), 1440, 30);
                bool ate = false;
                for (string citizens = Fixture.Run("citizens"); citizens.Contains("schedule Phase_Leisure"); citizens = Fixture.Run("citizens"))
                {
                    int working = int.Parse("0" + System.Text.RegularExpressions.Regex.Match(citizens, @"activities [^,]*?Work=(\d+)").Groups[1].Value);
                    int onDeposits = new[] { "building 8 16", "building 10 17", "building 12 18" }
                        .Sum(line => int.Parse(System.Text.RegularExpressions.Regex.Match(Fixture.Run(line), @"workers (\d+)/").Groups[1].Value));
                    Assert.True(working <= onDeposits, $"day {day}: {working} in Work, {onDeposits} on the deposits: {citizens}");
                    ate |= Fixture.Citizens.GetState().Citizens.Any(citizen => citizen.Workplace != null
                        && citizen.NeedManager.CurrentExecutionCommand?.ActivityInstance.Asset.Data.ID == "Eat");
                    Fixture.Game.RunFrames(30);
                }
                Assert.True(ate, $"day {day}: no warehouse worker ate in the Leisure phase");
            }
        }
    }

    /// <summary>
    /// A warehouse worker killed while he scavenges a derelict: his scavenge and the carry of its
    /// loot lock his activity, so he dies once home.
    /// </summary>
    public class DeadScavengerTests : IClassFixture<DistrictGame>
    {
        private readonly DistrictGame Fixture;

        public DeadScavengerTests(DistrictGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void DerelictsLootReachesTheStockThoughItsScavengerIsKilled()
        {
            // The kill takes the free citizens at once and then a worker on the derelict, who dies
            // after carrying his loot home (a derelict's loot is its scavenger's to carry, also
            // outside the work phase).
            int planks = Fixture.Resources.GetResourceAmount("Planks");
            Fixture.RunAll("spawn Tent 16 14", "tribe arrive 4", "derelict Ruin 8 13", "scavenge 8 13", "tick 180", "kill Settlers_0 9");
            Fixture.RunUntil(() => Fixture.Resources.GetResourceAmount("Planks") >= planks + 10, 1440);
            Assert.Equal(planks + 10, Fixture.Resources.GetResourceAmount("Planks"));
        }
    }

    /// <summary>
    /// A gathering area beside a warehouse whose Stone is 5 below its limit: loot left on the deposit's
    /// heap outside the work shift keeps the room its scavenger reserved, so the stock never goes over its limit.
    /// </summary>
    public class GatheringLimitTests : IClassFixture<TestGame>
    {
        private readonly TestGame Fixture;

        public GatheringLimitTests(TestGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void StoneStaysWithinItsLimitWhileAnAreaIsGathered()
        {
            Fixture.RunAll("new Default 77", "res Stone +25", "spawn Warehouse 20 18");
            Assert.Contains("Stone=295 (limit 300)", Fixture.Run("res Stone +190"));
            Fixture.RunAll("spawn StoneDeposit 24 22", "gather 24 22 24 22");
            for (int i = 0; i < 36; i++)
            {
                Fixture.Run("tick 50");
                string stone = Fixture.Run("res Stone");
                Assert.True(Fixture.Resources.GetResourceAmount("Stone") <= 300, $"after {(i + 1) * 50} frames: {stone}");
            }
            Assert.Equal(300, Fixture.Resources.GetResourceAmount("Stone"));
        }

        [Fact]
        public void RoomHeldForLootIsFreedWhenItsWarehouseIsDemolished()
        {
            Fixture.RunAll("new Default 77", "res Stone +25", "spawn Warehouse 20 18", "spawn Canteen 16 22", "spawn Warehouse 22 28", "res Stone +155",
                "spawn StoneDeposit 24 22", "spawn StoneDeposit 27 24", "gather 23 21 28 25", "tick 650");
            // In the Rest phase a worker of 20,18, let go outside the shift, has left his loot on the heap.
            Assert.Contains("Stone=10", Fixture.Run("heap 24 22"));
            Fixture.RunAll("demolish 20 18", "save loot");
            Assert.Contains("loaded loot", Fixture.Run("load loot"));
            Fixture.RunAll("tick 2400", "tick 1000");
            Assert.Contains("none", Fixture.Run("heap 24 22"));
            Fixture.Run("res Stone -50");
            Assert.Contains("Stone=300 (limit 300)", Fixture.Run("res Stone +1000"));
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

        [Fact]
        public void DerelictIsScavengedIntoStock()
        {
            Assert.Contains("modules OldShelter=Seen OldCrate=Seen, left Planks=10 Wood=10 Stone=5", Fixture.Run("derelict Ruin 8 13"));
            Assert.StartsWith("no scavenging to cancel at 8,13", Fixture.Run("scavenge 8 13 cancel"));
            int planks = Fixture.Resources.GetResourceAmount("Planks");
            Assert.Contains("scavenging yes", Fixture.Run("scavenge 8 13"));
            Fixture.RunUntil(() => Fixture.Resources.GetResourceAmount("Planks") >= planks + 10 && Fixture.Run("derelict 8 13").Contains("scavenging no"));
            Assert.Equal(planks + 10, Fixture.Resources.GetResourceAmount("Planks"));
            Assert.Contains("modules OldShelter=Scavenged OldCrate=Scavenged, left nothing, scavenging no", Fixture.Run("derelict 8 13"));
            Assert.Contains("Token_Scrap=executed", Fixture.Run("tokens"));

            Assert.Contains("cannot be scavenged; derelict at 8,13 (", Fixture.Run("scavenge 8 13"));
            Assert.StartsWith("the derelict at 8,13 cannot be approached", Fixture.Run("approach 8 13"));
            Assert.StartsWith("no derelict at 30,30", Fixture.Run("scavenge 30 30"));
        }

        [Fact]
        public void ApproachedDerelictPlaysItsEventAndIsThenScavenged()
        {
            Assert.Contains("modules OldRadio=Seen, left Wood=5", Fixture.Run("derelict Wreck 13 8"));
            Assert.StartsWith("the derelict at 13,8 cannot be scavenged; ", Fixture.Run("scavenge 13 8"));
            Assert.Contains("approaching yes", Fixture.Run("approach 13 8"));
            Assert.Contains("cannot be approached; derelict at 13,8 (", Fixture.Run("approach 13 8"));
            PC.GameEvents.PCGameEventsManagerState events = Fixture.Resolve<PC.GameEvents.PCGameEventsManager>().GetState();
            // An explorer walks there; the module's event starts on arrival.
            Fixture.RunUntil(() => events.GameEventsSelectionController.CurrentEvent?.HubAsset.Data.ID == "Hub_Wreck");
            Assert.Equal("Hub_Wreck", events.GameEventsSelectionController.CurrentEvent?.HubAsset.Data.ID);

            Assert.StartsWith("chose Choice_Wreck_Salvage", Fixture.Run("choose Choice_Wreck_Salvage"));
            // The event's end lets the scavengers in at once.
            Assert.Contains("scavenging yes, approaching no", Fixture.Run("derelict 13 8"));
            Fixture.RunUntil(() => Fixture.Run("derelict 13 8").Contains("scavenging no"));
            Assert.Contains("modules OldRadio=Scavenged, left nothing", Fixture.Run("derelict 13 8"));
        }
    }

    /// <summary>
    /// A derelict's token in a game of its own, with one warehouse worker, who scavenges and then hauls.
    /// </summary>
    public class TokenLoadTests : IClassFixture<LogisticsGame>
    {
        private readonly LogisticsGame Fixture;

        public TokenLoadTests(LogisticsGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void ResolvedTokenDoesNotRunAgainAfterALoad()
        {
            Fixture.Run("workers 10 10 -1");
            int wood = Fixture.Resources.GetResourceAmount("Wood");
            Fixture.Run("derelict Ruin 8 13");
            Assert.Contains("scavenging yes", Fixture.Run("scavenge 8 13"));
            // The crate's Wood*10 and Token_Scrap's Wood 5, resolved on his delivery.
            Fixture.RunUntil(() => Fixture.Resources.GetResourceAmount("Wood") >= wood + 15 && Fixture.Run("derelict 8 13").Contains("scavenging no"));
            Assert.Contains("Token_Scrap=executed", Fixture.Run("tokens"));

            Fixture.Run("save token");
            Assert.Contains("loaded token", Fixture.Run("load token"));
            // His next delivery runs his tokens: none was collected since, so Wood stays.
            int planks = Fixture.Resources.GetResourceAmount("Planks");
            Fixture.Run("heap 10 10 Planks 8");
            Fixture.RunUntil(() => Fixture.Resources.GetResourceAmount("Planks") >= planks + 8);
            Assert.Equal(planks + 8, Fixture.Resources.GetResourceAmount("Planks"));
            Assert.Equal(wood + 15, Fixture.Resources.GetResourceAmount("Wood"));
        }
    }
}
