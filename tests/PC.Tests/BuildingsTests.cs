using System;
using System.Collections.Generic;
using System.Linq;
using PC;
using Xunit;

namespace PC.Tests
{
    /// <summary>
    /// One new game on a generated map, as the host runs it, with a warehouse spawned at the start
    /// (it creates the district) and a sawmill spawned beside it; the building commands drive it.
    /// </summary>
    public class BuildingsGame : TestGame
    {
        public string StartOutput { get; }

        public BuildingsGame()
        {
            WarehouseLimitBefore = Resources.GetState().ResourceById["Wood"].ResourceLimit;
            StartOutput = Run("spawn Warehouse 10 10") + Run("spawn Sawmill 16 16");
            // The sawmill's higher level is locked until its research.
            Run("rule run City.add_resource Knowledge 10");
            Run("research Perk_Tools");
        }

        public int WarehouseLimitBefore { get; }

        public PCStructureInstance Structure(int x, int y) => Tile(x, y).Content.GetStructure();

        public PCBuildingInstance Building(int x, int y) => Structure(x, y)?.GetStructureContent() as PCBuildingInstance;

        /// <summary>
        /// Runs the game a minute of frames at a time until done holds, for at most four days
        /// (citizens without food starve after that).
        /// </summary>
        public void RunUntil(Func<bool> done) => Assert.True(RunUntil(done, 4 * 720));
    }

    public class BuildingsTests : IClassFixture<BuildingsGame>
    {
        private readonly BuildingsGame Fixture;

        public BuildingsTests(BuildingsGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void SpawnedWarehouseCreatesDistrictAndRaisesStorageLimits()
        {
            PCBuildingInstance warehouse = Fixture.Building(10, 10);
            Assert.NotNull(warehouse);
            Assert.True(warehouse.IsInCluster());
            Assert.Equal(Fixture.WarehouseLimitBefore + 100, Fixture.Resources.GetState().ResourceById["Wood"].ResourceLimit);
            Assert.True(Fixture.Building(16, 16).IsInCluster());
        }

        [Fact]
        public void PlacingOnTakenTilesIsRefusedAndTheGameGoesOn()
        {
            Assert.Contains("cannot be placed", Fixture.Run("build Tent 16 16"));
            Assert.Contains("no building 'Castle'", Fixture.Run("build Castle 4 4"));
            Assert.Equal("Sawmill", Fixture.Structure(16, 16).GetAssetID());
        }

        [Fact]
        public void PrioritizedThenCancelledConstructionSiteIsGone()
        {
            Assert.Contains("BuildingBuildCommand", Fixture.Run("build Tent 6 18"));
            PCStructureInstance site = Fixture.Structure(6, 18);
            Assert.Contains("top priority", Fixture.Run("prio 6 18 top"));
            Assert.Contains("not a finished building", Fixture.Run("demolish 6 18"));
            Assert.Contains("gone", Fixture.Run("cancel 6 18"));
            Assert.True(site.WasDisposed());
            Assert.Null(Fixture.Structure(6, 18));
        }

        [Fact]
        public void DemolitionCanBeUndoneAndTheLastWarehouseStays()
        {
            Assert.Contains("Building", Fixture.Run("spawn Tent 18 4"));
            Assert.Contains("DeconstructionCommand", Fixture.Run("demolish 18 4"));
            Assert.Equal(EStructureType.DeconstructionCommand, Fixture.Structure(18, 4).GetStructureType());
            Fixture.Run("undemolish 18 4");
            Assert.Equal(EStructureType.Building, Fixture.Structure(18, 4).GetStructureType());

            Assert.Contains("cannot be demolished", Fixture.Run("demolish 10 10"));
            Assert.Equal(EStructureType.Building, Fixture.Structure(10, 10).GetStructureType());
        }

        [Fact]
        public void UpgradeStartsOnlyWhenAffordable()
        {
            Assert.Contains("Building", Fixture.Run("spawn Sawmill 4 8"));
            Assert.Contains("has no higher level", Fixture.Run("upgrade 10 10"));
            int planks = Fixture.Resources.GetResourceAmount("Planks");
            Fixture.Resources.AddResource("Planks", -planks, null);
            Assert.Contains("not enough resources", Fixture.Run("upgrade 4 8"));
            Fixture.Resources.AddResource("Planks", planks, null);

            Assert.Contains("Sawmill2", Fixture.Run("upgrade 4 8"));
            Assert.Equal(EStructureType.BuildingBuildCommand, Fixture.Structure(4, 8).GetStructureType());
        }

        [Fact]
        public void ModeSwitchPauseAndWorkersChangeTheBuilding()
        {
            PCBuildingInstance sawmill = Fixture.Building(16, 16);
            Fixture.Run("mode 16 16 1");
            Assert.Equal("Mode_Firewood", sawmill.ActiveFunction.Function.ID);
            Fixture.Run("mode 16 16 0");
            Assert.Equal("Mode_Planks", sawmill.ActiveFunction.Function.ID);
            Assert.Contains("has no mode 5", Fixture.Run("mode 16 16 5"));

            PCBuildingFunctionModuleProductionSubmodule production = ((IPCBuildingFunctionModuleProductionProvider)sawmill.ActiveFunction).GetProductionSubmodule();
            Assert.Contains("paused", Fixture.Run("prodpause 16 16"));
            Assert.True(production.IsManuallyPaused);
            Fixture.Run("prodresume 16 16");
            Assert.False(production.IsManuallyPaused);

            int workers = sawmill.GetPrimaryWorkforce().GetTotalWorkforceCount();
            Assert.True(workers > 0);
            Fixture.Run("workers 16 16 -1");
            Assert.Equal(workers - 1, sawmill.GetPrimaryWorkforce().GetTotalWorkforceCount());
            Fixture.Run("workers 16 16 +1");
            Assert.Equal(workers, sawmill.GetPrimaryWorkforce().GetTotalWorkforceCount());
            Assert.Contains("does not produce", Fixture.Run("prodpause 10 10"));
        }
    }

    /// <summary>
    /// A game of its own: the construction takes days, in which the other tests' citizens, who have no food, would starve.
    /// </summary>
    public class BuildingsConstructionTests : IClassFixture<BuildingsGame>
    {
        /// <summary>
        /// A day is 24 ticks of half a second: 720 frames; builders work in the day's work phase.
        /// </summary>
        private const int FramesPerDay = 720;

        private readonly BuildingsGame Fixture;

        public BuildingsConstructionTests(BuildingsGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void BuildersCarryMaterialsAndFinishTheConstruction()
        {
            int wood = Fixture.Resources.GetResourceAmount("Wood");
            int stone = Fixture.Resources.GetResourceAmount("Stone");
            Assert.Contains("BuildingBuildCommand", Fixture.Run("build Sawmill 20 10"));
            Assert.Equal(EStructureType.BuildingBuildCommand, Fixture.Structure(20, 10).GetStructureType());

            Fixture.RunUntil(() => Fixture.Structure(20, 10).GetStructureType() == EStructureType.Building);

            Assert.Equal(EStructureType.Building, Fixture.Structure(20, 10).GetStructureType());
            Assert.True(Fixture.Building(20, 10).IsInCluster());
            Assert.True(Fixture.Resources.GetResourceAmount("Wood") <= wood - 20);
            Assert.Equal(stone - 10, Fixture.Resources.GetResourceAmount("Stone"));
            // A day later too: the finished building asks for no second load of its materials.
            Fixture.Game.RunFrames(FramesPerDay);
            Assert.Equal(stone - 10, Fixture.Resources.GetResourceAmount("Stone"));
        }
    }

    /// <summary>
    /// A game of its own, where nothing else uses stone: the materials delivered to a cancelled
    /// construction site go onto heaps there, and porters carry them back to the stock.
    /// </summary>
    public class BuildingsCancelTests : IClassFixture<BuildingsGame>
    {
        private readonly BuildingsGame Fixture;

        public BuildingsCancelTests(BuildingsGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void CancelledSiteGivesDeliveredMaterialsBack()
        {
            int stone = Fixture.Resources.GetResourceAmount("Stone");
            Fixture.Run("build Sawmill 20 10");
            PCStructureInstance site = Fixture.Structure(20, 10);
            PCResourceSupplyManager supplies = site.GetSupplyManager();
            Fixture.RunUntil(() => supplies.Supplies.Any(supply => supply.SupplyAmount > 0));
            Assert.Equal(EStructureType.BuildingBuildCommand, site.GetStructureType());
            Dictionary<string, int> delivered = supplies.Supplies.Where(supply => supply.SupplyAmount > 0)
                .ToDictionary(supply => supply.Resource.GetId(), supply => supply.SupplyAmount);

            Assert.Contains("cancelled", Fixture.Run("cancel 20 10"));
            foreach (KeyValuePair<string, int> pair in delivered)
            {
                Assert.Equal(pair.Value, site.GetHeapManager().Heaps.Single(heap => heap.Resource.GetId() == pair.Key).HeapAmount);
            }

            Fixture.RunUntil(() => site.WasDisposed());
            Assert.Null(Fixture.Structure(20, 10));
            Assert.Equal(stone, Fixture.Resources.GetResourceAmount("Stone"));
        }
    }

    /// <summary>
    /// A game of its own: a finished demolition leaves the building's cost times DismantleFactor
    /// (0.5) on heaps, which porters carry to the stock; a production cycle it stops gives back
    /// its materials.
    /// </summary>
    public class BuildingsDemolitionTests : IClassFixture<BuildingsGame>
    {
        private readonly BuildingsGame Fixture;

        public BuildingsDemolitionTests(BuildingsGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void FinishedDemolitionRefundsByDismantleFactor()
        {
            Fixture.Run("spawn Sawmill 4 8");
            PCStructureInstance structure = Fixture.Structure(4, 8);
            PCStructureInstance running = Fixture.Structure(16, 16);
            int stone = Fixture.Resources.GetResourceAmount("Stone");
            // The sawmills make a plank of Wood*2: Wood + 2 × Planks stays, but for the refunds.
            int wood = Fixture.Resources.GetResourceAmount("Wood") + 2 * Fixture.Resources.GetResourceAmount("Planks");
            PCProductionCycle cycle = ((IPCBuildingFunctionModuleProductionProvider)Fixture.Building(16, 16).ActiveFunction).GetProductionSubmodule().ProductionCycle;
            Assert.True(Fixture.RunUntil(() => cycle.IsRunning(), 4 * 720, 1));

            Assert.Contains("refund Wood*10 Stone*5", Fixture.Run("demolish 4 8"));
            // Demolished mid-cycle: the cycle's Wood*2 goes back onto the heaps too.
            Fixture.Run("demolish 16 16");
            Fixture.RunUntil(() => structure.WasDisposed() && running.WasDisposed());
            Assert.Null(Fixture.Structure(4, 8));
            Fixture.Game.RunFrames(600);
            Assert.Equal(stone + 10, Fixture.Resources.GetResourceAmount("Stone"));
            Assert.Equal(wood + 20, Fixture.Resources.GetResourceAmount("Wood") + 2 * Fixture.Resources.GetResourceAmount("Planks"));
        }
    }

    /// <summary>
    /// A game of its own: builders carry the upgrade's materials (the higher level's cost less
    /// what the old level gives back) and the building is rebuilt as its higher level in place;
    /// what the old level gives back beyond that cost, and the materials of a cycle the upgrade
    /// stops, go onto heaps.
    /// </summary>
    public class BuildingsUpgradeTests : IClassFixture<BuildingsGame>
    {
        private readonly BuildingsGame Fixture;

        public BuildingsUpgradeTests(BuildingsGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void FinishedUpgradeLeavesTheHigherLevel()
        {
            // A canteen, so that the citizens outlive the upgrade and the demolition (day 4 or 5).
            Fixture.Run("spawn Canteen 13 16");
            int stone = Fixture.Resources.GetResourceAmount("Stone");
            // The sawmill makes a plank of Wood*2: Wood + 2 × Planks stays, but for the upgrade's
            // cost and what the old level and the demolition give back.
            int wood = Fixture.Resources.GetResourceAmount("Wood") + 2 * Fixture.Resources.GetResourceAmount("Planks");
            PCProductionCycle cycle = ((IPCBuildingFunctionModuleProductionProvider)Fixture.Building(16, 16).ActiveFunction).GetProductionSubmodule().ProductionCycle;
            Assert.True(Fixture.RunUntil(() => cycle.IsRunning(), 4 * 720, 1));
            // Without workers the cycle stays running until the upgrade is finished, which stops
            // it: its Wood*2 goes back onto the heaps.
            Fixture.Run($"workers 16 16 -{Fixture.Building(16, 16).GetPrimaryWorkforce().GetTotalWorkforceCount()}");
            Assert.Contains("materials Planks*20 Stone*5", Fixture.Run("upgrade 16 16"));

            Assert.True(Fixture.RunUntil(() => Fixture.Structure(16, 16).GetStructureType() == EStructureType.Building, 4 * 720, 1));
            Assert.Equal("Sawmill2", Fixture.Building(16, 16).Building.GetAssetID());
            Assert.Equal("Mode_Planks2", Fixture.Building(16, 16).ActiveFunction.Function.ID);
            Assert.Equal(stone - 5, Fixture.Resources.GetResourceAmount("Stone"));
            // Demolished before it makes a plank (Sawmill2 makes Planks*2 of Wood*2), so that its
            // supply and heaps go back to the stock too: Planks*10 Stone*5.
            PCStructureInstance structure = Fixture.Structure(16, 16);
            Assert.Contains("refund Planks*10 Stone*5", Fixture.Run("demolish 16 16"));
            Fixture.RunUntil(() => structure.WasDisposed());
            // Planks*20 brought for the upgrade, Wood*10 from the old level, Planks*10 from the
            // demolition; once porters have carried everything in, nothing more comes.
            wood += -40 + 10 + 20;
            Fixture.RunUntil(() => Fixture.Resources.GetResourceAmount("Wood") + 2 * Fixture.Resources.GetResourceAmount("Planks") >= wood, 4 * 720);
            Fixture.Game.RunFrames(600);
            Assert.Equal(stone, Fixture.Resources.GetResourceAmount("Stone"));
            Assert.Equal(wood, Fixture.Resources.GetResourceAmount("Wood") + 2 * Fixture.Resources.GetResourceAmount("Planks"));
        }
    }

    /// <summary>
    /// A game of its own: the staffed sawmill makes planks that porters carry to the warehouse
    /// while it runs, and none while it is paused.
    /// </summary>
    public class BuildingsProductionTests : IClassFixture<BuildingsGame>
    {
        private readonly BuildingsGame Fixture;

        public BuildingsProductionTests(BuildingsGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void StaffedSawmillRaisesPlanksUntilPaused()
        {
            int planks = Fixture.Resources.GetResourceAmount("Planks");
            for (int frames = 0; frames < 3 * 720 && Fixture.Resources.GetResourceAmount("Planks") <= planks; frames += 60)
            {
                Fixture.Game.RunFrames(60);
            }
            Assert.True(Fixture.Resources.GetResourceAmount("Planks") > planks);

            Assert.Contains("paused", Fixture.Run("prodpause 16 16"));
            // Planks made before the pause still lie on the sawmill's heap until porters carry them.
            Fixture.RunUntil(() => Fixture.Structure(16, 16).GetHeapManager().IsEmpty());
            Fixture.Game.RunFrames(240);
            int paused = Fixture.Resources.GetResourceAmount("Planks");
            Fixture.Game.RunFrames(600);
            Assert.Equal(paused, Fixture.Resources.GetResourceAmount("Planks"));

            Assert.DoesNotContain("paused", Fixture.Run("prodresume 16 16"));
        }
    }
}
