/*
 * Tests a colony game's citizen systems end to end by sending text commands through Run, RunAll
 * and RunUntil on a game fixture, then checking both the command output and the managers resolved
 * from the game's container. CitizensGame builds the game and can place a starting district.
 * DistrictGame, WaterGame and EngineErrorsGame derive from it: the first adds those buildings, the
 * second reshapes the terrain in PrepareMap, and the third returns engine errors with each
 * command's output. Each test class takes one fixture through IClassFixture, so xUnit shares a
 * single game among that class's tests, and whatever one test kills, spawns or ticks stays for the
 * next. Many tests advance time in batches of frames and poll a condition until it holds or a
 * budget runs out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.TerrainGrid;
using Xunit;

namespace PC.Tests
{
    /// <summary>
    /// One new game on a generated map, as the host runs it; the citizens' commands drive it.
    /// </summary>
    public class CitizensGame : TestGame
    {
        /// <summary>
        /// Chains to the protected constructor with false, so this fixture places no buildings of
        /// its own.
        /// </summary>
        public CitizensGame() : this(false)
        {
        }

        /// <summary>
        /// Protected so that only derived fixtures such as DistrictGame ask for the starting
        /// buildings; the TestGame constructor has already run when Place is called here.
        /// </summary>
        protected CitizensGame(bool withDistrict)
        {
            if (withDistrict)
            {
                // A warehouse starts the district; three tents shelter 12, a campfire offers leisure, a canteen meals.
                Place("Warehouse", 10, 10);
                // The tents stand at 14,10, 14,12 and 14,14, and later tests look buildings up by
                // these exact coordinates through BuildingAt and commands such as "lock 14 10", so
                // moving one breaks those tests.
                Place("Tent", 14, 10);
                Place("Tent", 14, 12);
                Place("Tent", 14, 14);
                // The campfire's position appears verbatim in the expected "Campfire@16,10" output
                // and in "workers 16 10 1".
                Place("Campfire", 16, 10);
                Place("Canteen", 16, 12);
            }
        }

        /// <summary>
        /// Takes the first cluster in the manager's list; after WallTests splits the district there
        /// are two, and this still returns whichever the manager lists first.
        /// </summary>
        public PCCluster District => Game.Container.Resolve<PCClusterManager>().GetClusters().First();

        public PCCitizenManager Citizens => Game.Container.Resolve<PCCitizenManager>();

        /// <summary>
        /// First() throws when no tribe has the asset id, so a tribe that does not exist fails the
        /// test at once instead of yielding null.
        /// </summary>
        public PCCitizenTribe Tribe(string assetId) => Citizens.GetTribesByAssetIds(assetId).First();

        /// <summary>
        /// The cast assumes the tile holds a structure whose content is a building instance; an
        /// empty tile or another kind of content makes it fail rather than return null.
        /// </summary>
        public PCBuildingInstance BuildingAt(int x, int y) => (PCBuildingInstance)Tile(x, y).Content.GetStructure().GetStructureContent();
    }

    public class CitizensTests : IClassFixture<CitizensGame>
    {
        /// <summary>
        /// One fixture instance is shared by every test in this class, so citizens killed or tribes
        /// added in one test remain for the others.
        /// </summary>
        private readonly CitizensGame Fixture;

        public CitizensTests(CitizensGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void CitizensListsTheStartingTribe()
        {
            PCCitizenTribe settlers = Fixture.Tribe("Settlers");
            string output = Fixture.Run("citizens");
            // The expected count is read from the tribe when the test runs, so the check still
            // holds if another test in this class has already killed settlers.
            Assert.Contains($"tribe {settlers.GetId()}: {settlers.Citizens.Count} citizens", output);
            Assert.Contains("needs FoodNeed=", output);
        }

        [Fact]
        public void KillRemovesCitizensOfTheTribe()
        {
            PCCitizenTribe settlers = Fixture.Tribe("Settlers");
            int before = Fixture.Citizens.GetTotalCitizenCount();
            // "killed 2 of 2" reports how many died against how many were asked for; the next
            // assertion checks the total fell by exactly that many.
            string output = Fixture.Run("kill Settlers 2");
            Assert.Contains("killed 2 of 2", output);
            Assert.Equal(before - 2, Fixture.Citizens.GetTotalCitizenCount());
            // Dead citizens must be removed from the state's list, not only marked as not alive.
            Assert.DoesNotContain(Fixture.Citizens.GetState().Citizens, citizen => !citizen.IsAlive());
            Assert.Contains("no tribe 'Nobody'", Fixture.Run("kill Nobody 1"));
            // Killing part of a tribe leaves it active, since it keeps living citizens.
            Assert.True(settlers.IsActive());
        }

        [Fact]
        public void TribeGainsExperienceAndIsUpgradedWithASkill()
        {
            PCCitizenTribe settlers = Fixture.Tribe("Settlers");
            int building = settlers.GetSkill("Building").GetLevel();
            // Before any experience is added, there is no tier to commit, and an upgrade is
            // refused.
            Assert.Contains("has no experience tier to commit", Fixture.Run("tribe Settlers upgrade Building"));

            // 150 experience is expected to cross at least one tier threshold, which the output
            // reports as ready to upgrade.
            Assert.Contains("ready to upgrade", Fixture.Run("tribe Settlers xp 150"));
            // An unknown skill is refused without committing the ready tier; the later upgrade
            // still lands on experience level 1.
            Assert.Contains("no skill 'Cooking'", Fixture.Run("tribe Settlers upgrade Cooking"));
            Fixture.Run("tribe Settlers upgrade Building");
            Assert.Equal(1, settlers.TribeExperience.ExperienceLevel);
            Assert.Equal(building + 1, settlers.GetSkill("Building").GetLevel());
            // CanLevelUp is false after one upgrade, so 150 experience crossed exactly one
            // threshold.
            Assert.False(settlers.TribeExperience.CanLevelUp);
        }

        [Fact]
        public void TribeChangesLeaderButNotToOneLeadingAnother()
        {
            PCCitizenTribe settlers = Fixture.Tribe("Settlers");
            Fixture.Run("tribe Settlers leader Leader_Elder");
            Assert.Equal("Leader_Elder", settlers.TribeLeader.GetAssetId());
            // A leader already leading one tribe cannot be given to another; the refusal names the
            // tribe it leads.
            Assert.Contains($"already leads {settlers.GetId()}", Fixture.Run("tribe Wanderers leader Leader_Elder"));
            // The null-conditional covers a tribe that has no leader, so the check passes whether
            // Wanderers has none or has another.
            Assert.NotEqual("Leader_Elder", Fixture.Tribe("Wanderers").TribeLeader?.GetAssetId());
            Assert.Equal("Leader_Elder", settlers.TribeLeader.GetAssetId());
        }

        [Fact]
        public void NewTribesArriveAndEmergeUntilThereAreEnough()
        {
            int active = Fixture.Citizens.GetActiveTribes().Count;
            string arrived = Fixture.Run("tribe arrive 4");
            // Arrival makes one new active tribe holding the four citizens asked for.
            Assert.Contains("arrived: 4 citizens", arrived);
            Assert.Equal(active + 1, Fixture.Citizens.GetActiveTribes().Count);

            int citizens = Fixture.Citizens.GetTotalCitizenCount();
            // Emergence forms a tribe without adding citizens, so the total count stays the same
            // while the active tribes grow by one.
            Assert.Contains("emerged", Fixture.Run("tribe emerge"));
            Assert.Equal(active + 2, Fixture.Citizens.GetActiveTribes().Count);
            Assert.Equal(citizens, Fixture.Citizens.GetTotalCitizenCount());

            // At two more active tribes than at the start, a further arrival is refused with this
            // key, and no tribe is added.
            Assert.Contains("Tribe_AlreadyEnoughTribes", Fixture.Run("tribe arrive 4"));
            Assert.Equal(active + 2, Fixture.Citizens.GetActiveTribes().Count);
        }

        [Fact]
        public void AnExperienceJumpPastSeveralThresholdsReadiesEachTier()
        {
            // 600 experience crosses more than one threshold; each crossed tier becomes ready on
            // its own.
            Assert.Contains("ready to upgrade", Fixture.Run("tribe Drifters xp 600"));
            Fixture.Run("tribe Drifters upgrade Building");
            // The second upgrade still finds a tier ready after the first committed one, and it
            // reports level 2.
            Assert.Contains("level 2", Fixture.Run("tribe Drifters upgrade Building"));
        }
    }

    public class CommentsTests : IClassFixture<DistrictGame>
    {
        private readonly DistrictGame Fixture;

        public CommentsTests(DistrictGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void ALeaderSpeaksOnlyWhileTheCommentsConditionHolds()
        {
            // Comment_Stock (data/CitizenLeadersComments.tsv) comes once the stock holds fewer than 20 Firewood; citizens shows
            // the comment on show and hides it.
            bool warned = false;
            // The lambda ORs each sighting into the captured flag, so a comment seen once stays
            // seen even if a later "citizens" output hides it.
            Func<bool> warns = () => warned |= Fixture.Run("citizens").Contains("Keep the stores full");
            // With 50 Firewood added, the stock stays at or above the threshold of 20, so the
            // first wait must pass without the comment.
            Fixture.Run("res Firewood +50");
            // RunUntil returning false means the condition never held within its budget; the flag
            // is still false here, so the second wait starts clean.
            Assert.False(Fixture.RunUntil(warns, 600, 30), "the comment came with 50 Firewood");
            // Taking away 40 of the 50 added drops the stock below 20, and a leader must now
            // speak.
            Fixture.Run("res Firewood -40");
            Assert.True(Fixture.RunUntil(warns, 600, 30), "no leader warned of 10 Firewood");
        }
    }

    /// <summary>
    /// A game with a district: warehouse, tents and a campfire placed at the start.
    /// </summary>
    public class DistrictGame : CitizensGame
    {
        /// <summary>
        /// Passing true places the starting warehouse, tents, campfire and canteen.
        /// </summary>
        public DistrictGame() : base(true)
        {
        }
    }

    public class DistrictTests : IClassFixture<DistrictGame>
    {
        private readonly DistrictGame Fixture;

        public DistrictTests(DistrictGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void CitizensJoinTheDistrictAndAreHousedInShelters()
        {
            // Running 60 ticks lets the generated citizens join the district and settle into the
            // tents before the counts are compared.
            Fixture.Run("tick 60");
            PCClusterCitizenManager district = Fixture.District.ClusterCitizenManager;
            // Every citizen in the game belongs to this one district.
            Assert.Equal(Fixture.Citizens.GetTotalCitizenCount(), district.Citizens.Count);
            Assert.Empty(district.HomelessCitizens);
            Assert.All(district.Citizens, citizen => Assert.True(citizen.HasShelter()));
            // The trailing space stops "district 1 " from matching a longer number such as
            // "district 12".
            Assert.Contains("district 1 ", Fixture.Run("citizens"));
        }

        [Fact]
        public void NeedsFallAndRecoverThroughActivities()
        {
            // Rest falls by the hour and rises while the citizens sleep in their tents.
            List<PCCitizen> citizens = Fixture.District.ClusterCitizenManager.Citizens.ToList();
            // Starts each citizen's lowest Rest at its current value; a fall or a recovery is
            // measured against this running minimum.
            Dictionary<PCCitizen, int> lowest = citizens.ToDictionary(citizen => citizen, citizen => citizen.GetNeedValue("Rest"));
            bool fell = false;
            bool recovered = false;
            // Up to 150 batches of 30 frames, and the loop stops as soon as a recovery is seen.
            for (int i = 0; i < 150 && !recovered; i++)
            {
                Fixture.Game.RunFrames(30);
                // Only living citizens are checked.
                foreach (PCCitizen citizen in citizens.Where(citizen => citizen.IsAlive()))
                {
                    int rest = citizen.GetNeedValue("Rest");
                    // fell is one flag for all citizens, so one citizen's drop followed by
                    // another's rise above its own minimum also counts as recovery.
                    fell |= rest < lowest[citizen];
                    // This compares against the minimum before it is updated on the next line. For
                    // example, values 80, 70, 75 set fell at 70 and recovered at 75, because 75 is
                    // above the lowest of 70.
                    recovered |= fell && rest > lowest[citizen];
                    lowest[citizen] = Math.Min(lowest[citizen], rest);
                }
            }
            Assert.True(fell, "the rest need never fell");
            Assert.True(recovered, "the rest need never recovered through sleep");
        }

        [Fact]
        public void LockedSlotsAndTheTribeFilterEvictResidents()
        {
            Fixture.Run("tick 60");
            PCBuildingInstance tent = Fixture.BuildingAt(14, 10);
            // The tent's active function is cast to the holder provider to reach its slot count; a
            // building whose function is not a provider fails the cast.
            PCBuildingFunctionModuleCitizensHolder holder = ((IPCBuildingFunctionModuleCitizensHolderProvider)tent.ActiveFunction).CitizensHolderModule;
            // Locking two of the tent's four slots leaves two open, and the output reports its two
            // residents.
            Assert.Contains("2 of 4 slots open, 2 residents", Fixture.Run("lock 14 10 2"));
            // Running allow with Settlers switches the tent's tribe filter to refuse them, and the
            // residents are evicted, so no slot stays in use.
            Assert.Contains("not allowed", Fixture.Run("allow 14 10 Settlers"));
            Assert.Equal(0, holder.SlotsInUse);
            // The warehouse houses no one, so locking it is refused.
            Assert.Contains("houses no citizens", Fixture.Run("lock 10 10"));
            Fixture.Run("unlock 14 10 2");
            // Running allow again with the same tribe lets them back in; the test relies on the
            // command switching the filter each time.
            Fixture.Run("allow 14 10 Settlers");
            // Running 300 ticks gives evicted citizens time to find shelter again, so the tent
            // fills and no one is left homeless.
            Fixture.Run("tick 300");
            Assert.NotEqual(0, holder.SlotsInUse);
            Assert.Empty(Fixture.District.ClusterCitizenManager.HomelessCitizens);
        }

        [Fact]
        public void AutoAssignNeedsTheDistrictAutonomyLaw()
        {
            // Without the autonomy law, the command is refused and the assigner is left disabled.
            Assert.Contains("needs the district autonomy law", Fixture.Run("autoassign 1 on"));
            Assert.False(Fixture.District.ClusterCitizenManager.WorkforceDistributor.WorkforceAutoAssigner.Enabled);
        }
    }

    public class EpidemicTests : IClassFixture<DistrictGame>
    {
        private readonly DistrictGame Fixture;

        public EpidemicTests(DistrictGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void ADiseaseSpreadsHealsAndTheEpidemicEnds()
        {
            PCCluster district = Fixture.District;
            // Makes two citizens in district 1 sick; they seed everSick, so spread is shown only
            // by a third case.
            Assert.Contains("2 fell sick", Fixture.Run("sick 1 2"));
            HashSet<PCCitizen> everSick = district.ClusterCitizenManager.Citizens.Where(citizen => citizen.CitizenDiseaseManager.IsSick()).ToHashSet();
            bool healed = false;
            // The disease's timeout (data/Defaults.tsv) is 10 days; the sick heal or worsen by the tick.
            bool ended = Fixture.RunUntil(() =>
            {
                foreach (PCCitizen citizen in district.ClusterCitizenManager.Citizens)
                {
                    // A heal counts only while the district is still contaminated and for someone
                    // seen sick on an earlier pass. The check runs before the add below, so a
                    // citizen first seen sick in this pass cannot count.
                    healed |= district.ClusterDiseaseManager.IsContaminated && everSick.Contains(citizen) && !citizen.CitizenDiseaseManager.IsSick();
                    if (citizen.CitizenDiseaseManager.IsSick())
                    {
                        everSick.Add(citizen);
                    }
                }
                // The epidemic is over once the district is no longer contaminated, and RunUntil
                // stops.
                return !district.ClusterDiseaseManager.IsContaminated;
            }, 20 * 720, 30);
            Assert.True(ended, "the epidemic never ended");
            // More than the two citizens made sick at the start proves the disease passed to
            // others.
            Assert.True(everSick.Count > 2, "the disease never spread");
            Assert.True(healed, "nobody healed");
            Assert.Equal(0, district.ClusterCitizenManager.GetTotalSickCitizens());
        }
    }

    public class RelationsTests : IClassFixture<DistrictGame>
    {
        private readonly DistrictGame Fixture;

        public RelationsTests(DistrictGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void RelationsChangeByTheTicksAndALevelGivesItsStatus()
        {
            // Whichever tribe arrives, its ideology differs from the settlers' (by 2, 4 or 6), and the relation moves off neutral.
            Fixture.Run("tribe arrive 4");
            PCCitizenTribe settlers = Fixture.Tribe("Settlers");
            // Single throws unless exactly one related tribe is active, so the settlers must
            // relate only to the newly arrived tribe.
            PCCitizenTribeRelation relation = settlers.GetRelations().Single(pair => pair.Key.IsActive()).Value;
            Assert.Equal(PCCitizenTribeRelation.NeutralRelationLevel, relation.CurrentRelationLevel);
            Assert.True(Fixture.RunUntil(() => relation.CurrentRelationLevel != PCCitizenTribeRelation.NeutralRelationLevel, 10 * 720), "the relation never changed level");
            // The expected status follows the direction of the level: above neutral gives
            // RelationFriendly, below gives RelationUnfriendly.
            string status = relation.CurrentRelationLevel > PCCitizenTribeRelation.NeutralRelationLevel ? "RelationFriendly" : "RelationUnfriendly";
            Assert.Equal(status, relation.RelationStatus);
            // The status is set on every citizen of both tribes, not only on the relation itself.
            Assert.All(relation.Tribe1.Citizens.Concat(relation.Tribe2.Citizens), citizen => Assert.True(citizen.HasStatus(status), $"{citizen} lacks {status}"));

            // Two of the four killed, ten against two: the contact falls to separation, and the relation returns toward neutral.
            Fixture.Run($"kill {(relation.Tribe1 == settlers ? relation.Tribe2 : relation.Tribe1).GetId()} 2");
            // 50 is taken as the neutral value; for example, a value of 62 gives a distance of 12,
            // and the wait below needs the value to come within 12 of 50.
            float distance = Math.Abs(relation.GetValue() - 50);
            Assert.True(Fixture.RunUntil(() => Math.Abs(relation.GetValue() - 50) < distance, 2 * 720), "the separated relation never returned toward neutral");
            // The last contact must be classed as separation, which is what drives the value back
            // toward neutral.
            Assert.True(relation.IsSeparation(relation.LastContact));
        }
    }

    public class WallTests : IClassFixture<DistrictGame>
    {
        private readonly DistrictGame Fixture;

        public WallTests(DistrictGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void AWallSplitsTheDistrictAndCitizensMoveBetweenThem()
        {
            // A warehouse in the map's top right corner; the wall closes that corner off.
            Fixture.Run("spawn Warehouse 70 70");
            // Ticks let the citizens join district 1 before any are moved.
            Fixture.Run("tick 60");
            // Before the wall there is only one district, so moving to district 2 is refused.
            Assert.Contains("no district '2'", Fixture.Run("move-citizens 1 2 Settlers 1"));
            Assert.Contains("districts 1 -> 2", Fixture.Run("wall 60 79 60 60 79 60"));
            List<PCCluster> districts = Fixture.Resolve<PCClusterManager>().GetClusters().ToList();
            // The wall leaves exactly two clusters, and the second in the manager's list holds the
            // new warehouse's tile.
            Assert.Equal(2, districts.Count);
            Assert.True(districts[1].IsInRange(PCTerrainGridController.Instance.GetTile(70, 70)));

            int first = districts[0].ClusterCitizenManager.Citizens.Count;
            int second = districts[1].ClusterCitizenManager.Citizens.Count;
            Fixture.Run("move-citizens 1 2 Settlers 3");
            // Moving three Settlers takes exactly three from the first district and adds them to
            // the second.
            Assert.Equal(first - 3, districts[0].ClusterCitizenManager.Citizens.Count);
            Assert.Equal(second + 3, districts[1].ClusterCitizenManager.Citizens.Count);
            // Moving citizens to the district they are already in is refused.
            Assert.Contains("in that district already", Fixture.Run("move-citizens 2 2 Settlers 1"));
        }
    }

    /// <summary>
    /// The district game on a map whose squares' terrain, as a map square scene would give it, dips under the water level in a
    /// channel: the generator makes deep water at x 20-22 (shallows at 18-19 and 23), so land east of it is a region of its own.
    /// </summary>
    public class WaterGame : DistrictGame
    {
        protected override void PrepareMap()
        {
            // The heights are written into the default map square terrain's data before the map is
            // generated from it.
            UnityEngine.TerrainData terrain = Game.Container.Resolve<PC.LevelGenerator.PCLevelGeneratorManager>().DefaultMapSquareTerrain.terrainData;
            int size = terrain.heightmapResolution;
            // Unity indexes the heightmap array as [y, x], which is why the inner loop writes
            // heights[y, x].
            float[,] heights = new float[size, size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Unity stores heights as fractions of the terrain's height, so each world
                    // height is divided by size.y. For example, with a size.y of 100, 1.8 becomes
                    // 0.018. Columns 16 to 18 form the low channel; all others stand at 3.2.
                    heights[y, x] = (x >= 16 && x <= 18 ? 1.8f : 3.2f) / terrain.size.y;
                }
            }
            // The array spans the full heightmap resolution from 0,0, so this call replaces every
            // height.
            terrain.SetHeights(0, 0, heights);
            Game.Container.Resolve<PCWaterManager>().SetNewWaterLevel(3f, 2f, 1f);
        }
    }

    public class PierTests : IClassFixture<WaterGame>
    {
        private readonly WaterGame Fixture;

        public PierTests(WaterGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void CitizensCrossTheWaterByPier()
        {
            // A warehouse east of the water starts a second district, and a tent gives it housing.
            Fixture.Run("spawn Warehouse 30 10");
            Fixture.Run("spawn Tent 34 10");
            // A move across water needs a pier in the source district first, then in the target;
            // each refusal names the district lacking one.
            Assert.Contains("District 1 has no pier", Fixture.Run("move-citizens 1 2 Settlers 3"));
            Fixture.Run("spawn Pier 18 10 3");
            Assert.Contains("District 2 has no pier", Fixture.Run("move-citizens 1 2 Settlers 3"));
            Fixture.Run("spawn Pier 23 10 1");

            PCCluster second = Fixture.Resolve<PCClusterManager>().GetClusters().Last();
            // The output names both piers and the three citizens now walking to the first.
            Assert.Contains("by pier Pier@18,10 to pier Pier@23,10 (District 2): 3 walking to the pier", Fixture.Run("move-citizens 1 2 Settlers 3"));
            // The three walkers leave district 1's list at once but are in neither district until
            // they arrive.
            Assert.Equal(7, Fixture.District.ClusterCitizenManager.Citizens.Count);
            Assert.Empty(second.ClusterCitizenManager.Citizens);
            // Up to 60 batches of 60 frames, and the loop stops as soon as anyone reaches the
            // second district.
            for (int i = 0; i < 60 && second.ClusterCitizenManager.Citizens.Count == 0; i++)
            {
                Fixture.Game.RunFrames(60);
            }
            Assert.Equal(3, second.ClusterCitizenManager.Citizens.Count);
            // Once the citizens arrive, no pier transfer is left in the building state.
            Assert.Empty(Fixture.Resolve<PCBuildingManager>().GetState().CreatedStructures.PiersTransfers);
        }
    }

    public class ImmigrationTests : IClassFixture<DistrictGame>
    {
        private readonly DistrictGame Fixture;

        public ImmigrationTests(DistrictGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void ImmigrantsAnsweredByRadioJoinTheTribe()
        {
            Fixture.Run("spawn Gate 12 14");
            // The radio of a newly built gate starts Searching, and with nothing incoming there is
            // nothing to accept.
            Assert.Contains("radio Searching", Fixture.Run("radio 12 14"));
            Assert.Contains("nothing to answer: the radio is Searching", Fixture.Run("radio 12 14 accept"));
            // The warehouse has no immigration handler, so the radio command is refused for it.
            Assert.Contains("receives no immigrants", Fixture.Run("radio 10 10"));

            // The first defined wave (data/Immigration.tsv) is declined, the next group accepted twice.
            Assert.Contains("MarchRequestPending: 4 Wanderers", Fixture.Run("radio 12 14 skip"));
            // Declining returns the radio to Searching.
            Assert.Contains("radio Searching", Fixture.Run("radio 12 14 decline"));
            Fixture.Run("radio 12 14 skip");
            PCBuildingFunctionModuleImmigrationHandler radio = ((IPCBuildingFunctionModuleImmigrationHandlerProvider)Fixture.BuildingAt(12, 14).ActiveFunction).GetImmigrationHandlerModule();
            // The incoming group's tribe and size are read before acceptance, so the final count
            // can be checked against them.
            PCCitizenTribe tribe = radio.IncomingGroup.Tribe;
            int count = radio.IncomingGroup.CitizensCount;
            int before = tribe.Citizens.Count;
            Assert.Contains("radio Marching", Fixture.Run("radio 12 14 accept"));
            // Accepting sets the group Marching, skipping brings it to the entry request, and a
            // second accept admits it.
            Assert.Contains("radio EntryRequestPending", Fixture.Run("radio 12 14 skip"));
            Fixture.Run("radio 12 14 accept");
            Assert.Equal(before + count, tribe.Citizens.Count);
            // After the group joins, the radio goes back to Searching.
            Assert.Equal(PCBuildingFunctionModuleImmigrationHandler.ImmigrantsStatus.Searching, radio.CurrentStatus);
        }
    }

    public class MealsTests : IClassFixture<DistrictGame>
    {
        private readonly DistrictGame Fixture;

        public MealsTests(DistrictGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void CitizensEatAtTheCanteenAndOutliveTheirHunger()
        {
            // The canteen's Food supply is filled from the warehouse; hunger grows by the hour and a meal lowers it.
            PCResourceManager resources = Fixture.Resolve<PCResourceManager>();
            int food = resources.GetResourceAmount("Food");
            List<PCCitizen> citizens = Fixture.Citizens.GetState().Citizens.ToList();
            // Starts each citizen's highest hunger at its current value; a meal shows as a value
            // below the highest seen so far.
            Dictionary<PCCitizen, int> highest = citizens.ToDictionary(citizen => citizen, citizen => citizen.GetNeedValue("FoodNeed"));
            bool recovered = false;
            // Six days: without meals the citizens starve by the fourth or fifth.
            while (Fixture.Resolve<PCTimeManager>().GetCurrentDay() < 7)
            {
                Fixture.Game.RunFrames(30);
                foreach (PCCitizen citizen in citizens)
                {
                    int hunger = citizen.GetNeedValue("FoodNeed");
                    // The comparison runs before the maximum is updated, so any drop from a
                    // citizen's peak counts as a meal.
                    recovered |= hunger < highest[citizen];
                    highest[citizen] = Math.Max(highest[citizen], hunger);
                }
            }
            Assert.True(recovered, "no citizen ever ate");
            // Meals must draw down the Food resource, not only lower hunger.
            Assert.True(resources.GetResourceAmount("Food") < food, "no food was spent");
            Assert.All(citizens, citizen => Assert.True(citizen.IsAlive()));
            // No death may be recorded over the whole run.
            Assert.Empty(Fixture.Citizens.GetState().CitizenDeathsOverTime);
        }
    }

    public class RangeAndPowerTests : IClassFixture<DistrictGame>
    {
        private readonly DistrictGame Fixture;

        public RangeAndPowerTests(DistrictGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void TheCampfireWarmsTheTentsInItsRange()
        {
            // The campfire serves while its worker is at work and firewood is in its supply.
            Fixture.Run("res Firewood +50");
            // Sets one worker at the campfire, which the campfire needs to serve.
            Fixture.Run("workers 16 10 1");
            PCBuildingService warmth = Fixture.Resolve<PCBuildingManager>().GetState().BuildingServiceById["Warmth"];
            PCBuildingServicesInfluenceCache tent = Fixture.BuildingAt(14, 10).GetStructureInstance().FunctionsInfluencesCache;
            // Up to 100 batches of 30 frames, stopping once the tent is in the warmth service's
            // range.
            for (int i = 0; i < 100 && !tent.IsInRangeOfService(warmth); i++)
            {
                Fixture.Game.RunFrames(30);
            }
            Assert.True(tent.IsInRangeOfService(warmth), "the campfire never warmed the tent");
            Assert.Contains("served Warmth by Campfire@16,10", Fixture.Run("services 14 10"));
            // The services command on an empty tile reports that nothing is built there.
            Assert.Contains("nothing is built at 30,30", Fixture.Run("services 30 30"));
        }

        [Fact]
        public void TheGeneratorPowersTheWorkshopsItsEnergyCovers()
        {
            // 10 energy for workshops using 4 each: the grid powers the two nearest, not the third.
            Fixture.Run("res Firewood +50");
            // The generator stands at 20,16, with workshops at 21,16 and 20,17 next to it and one
            // at 24,16 farther away.
            Fixture.Run("spawn Generator 20 16");
            Fixture.Run("spawn Workshop 21 16");
            Fixture.Run("spawn Workshop 20 17");
            Fixture.Run("spawn Workshop 24 16");
            PCBuildingFunctionModuleElectricityService generator = ((IPCBuildingFunctionModuleElectricityServiceProvider)Fixture.BuildingAt(20, 16).ActiveFunction).ElectricityService;
            // The null check runs first, so the count is read only once the generator has joined a
            // grid.
            for (int i = 0; i < 100 && (generator.ElectricityGrid == null || generator.ElectricityGrid.CountOfBuildingsWithDistributedEnergy == 0); i++)
            {
                Fixture.Game.RunFrames(30);
            }
            PCElectricityGrid grid = generator.ElectricityGrid;
            Assert.NotNull(grid);
            // Exactly the two nearer workshops receive energy, and the one at 24,16 is left out.
            Assert.Equal(new[] { Fixture.BuildingAt(21, 16), Fixture.BuildingAt(20, 17) }.ToHashSet(), grid.EnergyDistribution);
            Assert.True(Fixture.BuildingAt(21, 16).ActiveFunction.IsNeededServiceProvided);
            Assert.False(Fixture.BuildingAt(24, 16).ActiveFunction.IsNeededServiceProvided);
            // The services output reports both the needed Electricity and the energy used, with
            // the grid that powers the building.
            Assert.Contains("needs Electricity: provided; uses 4 energy: powered by grid 1", Fixture.Run("services 21 16"));
            Assert.Contains("needs Electricity: not provided; uses 4 energy: not powered", Fixture.Run("services 24 16"));
        }
    }

    public class GeneratorRunTests : IClassFixture<DistrictGame>
    {
        private readonly DistrictGame Fixture;

        public GeneratorRunTests(DistrictGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void TheWorkshopsArePoweredOnlyWhileTheGeneratorGivesEnergyAndItRestarts()
        {
            // The generator burns a Firewood a cycle; once its supply runs dry it gives no energy, and its workshops must
            // lose the service, or they go on asking the porters for Wood ahead of its Firewood and it never restarts.
            Fixture.Run("res Firewood +80");
            Fixture.Run("spawn Generator 10 14");
            Fixture.Run("spawn Workshop 11 14");
            Fixture.Run("spawn Workshop 10 15");
            PCBuildingFunctionModuleElectricityService generator = ((IPCBuildingFunctionModuleElectricityServiceProvider)Fixture.BuildingAt(10, 14).ActiveFunction).ElectricityService;
            PCBuildingInstance[] workshops = { Fixture.BuildingAt(11, 14), Fixture.BuildingAt(10, 15) };
            int stops = 0;
            int restarts = 0;
            bool gave = false;
            // The loop stops at the first restart, or at day 8 if none comes.
            while (restarts == 0 && Fixture.Resolve<PCTimeManager>().GetCurrentDay() < 8)
            {
                Fixture.Game.RunFrames(30);
                // Tracks the generator's output as an edge detector. For example, the readings on,
                // on, off, off, on count one stop at the third reading and one restart at the
                // fifth. Because gave starts false, the first start is not taken as a restart.
                bool gives = generator.ProvidedEnergy > 0;
                stops += gave && !gives ? 1 : 0;
                restarts += stops > 0 && !gave && gives ? 1 : 0;
                gave = gives;
                foreach (PCBuildingInstance workshop in workshops)
                {
                    // Each batch, both workshops must have the service exactly while the generator
                    // gives energy. The interpolated message is built before the call, so the
                    // services command runs on every pass.
                    Assert.True(gives == workshop.ActiveFunction.IsNeededServiceProvided,
                        $"day {Fixture.Resolve<PCTimeManager>().GetCurrentDay()}: the generator gives {generator.ProvidedEnergy} energy and {Fixture.Run("services 11 14")}");
                }
            }
            Assert.True(stops > 0, "the generator never ran out of Firewood");
            Assert.True(restarts > 0, "the generator never started again");
        }
    }

    public class PorterDeathTests : IClassFixture<DistrictGame>
    {
        private readonly DistrictGame Fixture;

        public PorterDeathTests(DistrictGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void PortersWhoDiedAwayFromTheWarehouseDoNotStopTheGeneratorsFuel()
        {
            // The porter who carries the generator its firewood as the work phase ends is let go there, away from the
            // warehouse, and keeps his executor until he is back; when he dies there it stays free in the warehouse's
            // queue, ahead of the porters who take over, and they must still carry the generator its firewood.
            Fixture.RunAll("tribe arrive 4", "spawn Generator 20 16", "res Firewood +80", "kill Settlers_0 8");
            // The wait lasts until the schedule reaches the leisure phase, which follows the end
            // of the work phase.
            Assert.True(Fixture.RunUntil(() => Fixture.Resolve<PCCitizenScheduleManager>().Phase == "Phase_Leisure", 3000));
            // Two more of the tribe die at this point.
            Fixture.Run("kill Settlers_0 2");
            PCBuildingFunctionModuleElectricityService generator = ((IPCBuildingFunctionModuleElectricityServiceProvider)Fixture.BuildingAt(20, 16).ActiveFunction).ElectricityService;
            Assert.True(Fixture.RunUntil(() => Fixture.Resolve<PCTimeManager>().GetCurrentDay() == 3, 1500));
            // By day 3 the generator must still give energy, so the remaining porters kept it
            // supplied.
            Assert.True(generator.ProvidedEnergy > 0, "the generator ran out of firewood");
        }
    }

    /// <summary>
    /// A game whose commands return the engine's errors too.
    /// </summary>
    public class EngineErrorsGame : CitizensGame
    {
        public EngineErrorsGame()
        {
            // Set after the base constructor has built the game, so the commands run from then on
            // include engine errors in their output.
            RunShowsErrors = true;
        }
    }

    public class StuckWorkerTests : IClassFixture<EngineErrorsGame>
    {
        private readonly EngineErrorsGame Fixture;

        public StuckWorkerTests(EngineErrorsGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void WorkerWhoseWorkIsInterruptedAsItStartsChoosesAgain()
        {
            // A demolition, a heap and a site on one frame: a warehouse worker's new Work gets a request at once and is
            // interrupted while it is handed over; the game reports a citizen who stays in one activity for two days.
            Fixture.RunAll("spawn Warehouse 12 12", "spawn Warehouse 30 24", "spawn Tent 16 12", "spawn Tent 16 14",
                "spawn Canteen 18 14", "tick 60", "demolish 30 24", "heap 16 12 Stone 7", "build Tent 22 16");
            // With engine errors included in the output, a stuck citizen reported during the 3000
            // ticks shows up here and fails the test.
            Assert.DoesNotContain("is stuck for", Fixture.Run("tick 3000"));
        }
    }
}
