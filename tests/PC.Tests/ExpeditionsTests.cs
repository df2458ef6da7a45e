/*
 * Tests of expedition radios and moving camps. Each test class gets its own ExpeditionGame from
 * xUnit, so tests within one class share a single game and its leftover state. The tests therefore
 * read citizen counts and Food just before acting and compare against those values, not fixed
 * numbers. Commands go through Run and return text, and the tests check that text. Progress is
 * awaited by running frames in bounded loops or with RunUntil, and the outcome is asserted
 * afterwards.
 */
using System.Linq;
using PC.Citizens;
using PC.TerrainGrid;
using Xunit;

namespace PC.Tests
{
    /// <summary>
    /// A new game with a warehouse (the district) and a gate next to it, whose radio sends expeditions; its commands
    /// return the engine's warnings and errors too.
    /// </summary>
    public class ExpeditionGame : CitizensGame
    {
        /// <summary>
        /// Setup runs before RunShowsErrors is switched on, and the 60 frames let both buildings
        /// settle. Every later Run also returns the engine's warnings and errors, which the tests'
        /// Contains checks match.
        /// </summary>
        public ExpeditionGame()
        {
            Run("spawn Warehouse 10 10");
            Run("spawn Gate 14 10");
            Game.RunFrames(60);
            RunShowsErrors = true;
        }

        /// <summary>
        /// Walks from tile 14,10 to the gate's expedition handler. Each cast throws if the tile
        /// holds something else, and Single throws unless the gate has exactly one slot, the "slot
        /// 1" the status text names.
        /// </summary>
        public PCBuildingFunctionModuleExpeditionHandlerExpeditionSlot Slot =>
            ((IPCBuildingFunctionModuleExpeditionHandlerProvider)((PCBuildingInstance)PCTerrainGridController.Instance.GetTile(14, 10)
                .Content.GetStructure().GetStructureContent()).ActiveFunction).ExpeditionHandlerModule.ExpeditionSlots.Single();

        public int Food => Resolve<PCResourceManager>().GetResourceAmount("Food");

        /// <summary>
        /// Counts citizens in the district's cluster, so a crew taken for an expedition leaves this
        /// count and rejoins it when back.
        /// </summary>
        public int InDistrict => District.ClusterCitizenManager.Citizens.Count;
    }

    public class ExpeditionsTests : IClassFixture<ExpeditionGame>
    {
        private readonly ExpeditionGame Fixture;

        public ExpeditionsTests(ExpeditionGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void ExpeditionSetsOutAndComesBackWithItsCrewAndRations()
        {
            int citizens = Fixture.InDistrict;
            int food = Fixture.Food;
            // Arguments are the gate's tile, the destination tile, tribe:count and days. Food and
            // crew are taken as soon as the request is accepted, before anyone moves.
            Assert.Contains("slot 1: in use, preparing", Fixture.Run("expedition 14 10 44 10 Settlers:2 5"));
            Assert.Equal(food - 10, Fixture.Food);
            Assert.Equal(citizens - 2, Fixture.InDistrict);

            // The crew gathers at the radio, the camp sets out with the rations and is built at its destination; called
            // back, it packs up and goes home.
            PCBuildingFunctionModuleExpeditionHandlerExpeditionSlot slot = Fixture.Slot;
            // Polls every 20 frames, at most 100 times (2000 frames). If the camp never arrives,
            // the next assertion fails with the status text.
            for (int i = 0; i < 100 && !Fixture.Run("expedition 14 10").Contains("camp at 44,10"); i++)
            {
                Fixture.Game.RunFrames(20);
            }
            Assert.Contains("slot 1: in use, camp at 44,10: workers 2", Fixture.Run("expedition 14 10"));
            Assert.Contains("called back", Fixture.Run("expedition 14 10 return"));
            // A second return on the same expedition is refused with its own message and changes
            // nothing.
            Assert.Contains("is called back already", Fixture.Run("expedition 14 10 return"));
            // Allows up to 60 × 20 = 1200 frames for the crew to walk home.
            for (int i = 0; i < 60 && slot.IsInUse; i++)
            {
                Fixture.Game.RunFrames(20);
            }
            Assert.False(slot.IsInUse);
            Assert.False(slot.ReturnRequested);
            Assert.Contains("nothing is built at 44,10", Fixture.Run("building 44 10"));
            Assert.Equal(citizens, Fixture.InDistrict);
            Assert.Contains("last return: 2 citizens back in", Fixture.Run("expedition 14 10"));
            // Only checks that some rations came back, not how many.
            Assert.True(Fixture.Food > food - 10, "the rations left did not come back");
        }

        [Fact]
        public void CampPacksUpMovesAndIsUnpackedAtItsTarget()
        {
            Fixture.Run("spawn ScavengerCamp 20 14");
            Fixture.Run("workers 20 14 +2");
            // The move starts with packing at 0 %. The crew of 2 comes from the workers added at
            // 20,14.
            Assert.Contains("ScavengerCamp packing 0 % at 20,14 for 30,14, crew 2", Fixture.Run("camp 20 14 30 14"));
            for (int i = 0; i < 100 && !Fixture.Run("camp").Contains("no camp is on the move"); i++)
            {
                Fixture.Game.RunFrames(20);
            }
            string unpacked = Fixture.Run("building 30 14");
            Assert.Contains("ScavengerCamp at 30,14: Building, mode Mode_ScavengerCamp", unpacked);
            Assert.Contains("workers 2/2", unpacked);
            Assert.Contains("nothing is built at 20,14", Fixture.Run("building 20 14"));
            // A warehouse is refused, unlike the camp.
            Assert.Contains("Warehouse at 10,10 cannot move", Fixture.Run("camp 10 10 30 18"));
        }

        [Fact]
        public void ExpeditionWithTooFewCitizensOrDaysIsNotSent()
        {
            int food = Fixture.Food;
            Assert.Contains("Expedition requires at least: 1 citizens", Fixture.Run("expedition 14 10 44 10 Settlers:0 5"));
            Assert.Contains("Number of expedition days should be at least: 5", Fixture.Run("expedition 14 10 44 10 Settlers:2 2"));
            Assert.Contains("can't have more than: 2 citizens", Fixture.Run("expedition 14 10 44 10 Settlers:3 5"));
            Assert.Contains("Required number of citizens is not available", Fixture.Run("expedition 14 10 44 10 Wanderers:2 5"));
            Assert.Contains("cannot stand at 10,10", Fixture.Run("expedition 14 10 10 10 Settlers:2 5"));
            // 10,10 is the warehouse, which has no expedition slots.
            Assert.Contains("sends no expeditions", Fixture.Run("expedition 10 10"));
            Assert.False(Fixture.Slot.IsInUse);
            Assert.Equal(food, Fixture.Food);
        }

        [Fact]
        public void CancelledExpeditionGivesBackItsRationsAndCrew()
        {
            int citizens = Fixture.InDistrict;
            int food = Fixture.Food;
            Fixture.Run("expedition 14 10 44 10 Settlers:2 5");
            // Right after the request the expedition is still preparing, so return has nothing to
            // act on, but cancel does.
            Assert.Contains("no expedition to call back", Fixture.Run("expedition 14 10 return"));
            Assert.Contains("slot 1: free", Fixture.Run("expedition 14 10 cancel"));
            Assert.Equal(food, Fixture.Food);
            Assert.Equal(citizens, Fixture.InDistrict);
            Assert.Contains("no expedition to cancel", Fixture.Run("expedition 14 10 cancel"));
        }
    }

    public class ExpeditionPhaseTests : IClassFixture<ExpeditionGame>
    {
        private readonly ExpeditionGame Fixture;

        public ExpeditionPhaseTests(ExpeditionGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void ExpeditionCrewGathersAtTheRadioInTheWorkAndInTheLeisurePhase()
        {
            // A crew taken from the shacks keeps the Work it already walks to the radio with. Citizens moved from their
            // shacks into tents wait on a failed activity search's retry, a day long. Taken out of the district for a
            // crew, they can only work: they gather at the radio at once, whatever the phase.
            PCCitizenScheduleManager schedule = Fixture.Resolve<PCCitizenScheduleManager>();
            // A second gate, since the first gate's only slot stays in use with the first
            // expedition.
            Fixture.Run("spawn Gate 20 10");
            Assert.Equal("Phase_Work", schedule.Phase);
            Fixture.Run("expedition 14 10 44 10 Settlers:2 5");
            Assert.DoesNotContain("Position change command already started!", Fixture.Run("tick 60"));
            Assert.True(Fixture.RunUntil(() => !Fixture.Slot.HasInitialData || schedule.Phase != "Phase_Work", 3000, 20));
            Assert.Equal("Phase_Work", schedule.Phase);
            Assert.Contains("ScavengerCamp moving", Fixture.Run("expedition 14 10"));
            Fixture.Run("spawn Tent 14 14");
            Fixture.Run("spawn Tent 16 14");
            Assert.True(Fixture.RunUntil(() => schedule.Phase == "Phase_Leisure", 3000, 20));
            Fixture.Run("expedition 20 10 44 14 Settlers:2 5");
            // Same pattern in Leisure: the second crew must get its camp moving before the phase
            // ends.
            Assert.True(Fixture.RunUntil(() => Fixture.Run("expedition 20 10").Contains("ScavengerCamp moving") || schedule.Phase != "Phase_Leisure", 3000, 20));
            Assert.Equal("Phase_Leisure", schedule.Phase);
        }
    }

    public class ExpeditionLoadTests : IClassFixture<ExpeditionGame>
    {
        private readonly ExpeditionGame Fixture;

        public ExpeditionLoadTests(ExpeditionGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void ExpeditionSavedAndLoadedWhileAwayReportsItsReturn()
        {
            Fixture.Run("expedition 14 10 44 10 Settlers:2 5");
            Assert.True(Fixture.RunUntil(() => Fixture.Run("expedition 14 10").Contains("camp at 44,10"), 2000, 20));
            // The save is taken while the camp stands at its destination, so the load must restore
            // an expedition that is away.
            Fixture.Run("save away");
            Assert.Contains("loaded away", Fixture.Run("load away"));
            Assert.Contains("called back", Fixture.Run("expedition 14 10 return"));
            Assert.True(Fixture.RunUntil(() => !Fixture.Slot.IsInUse, 1200, 20));
            Assert.Contains("last return: 2 citizens back in", Fixture.Run("expedition 14 10"));
        }
    }
}
