using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using PC.Citizens;
using PC.TerrainGrid;
using Xunit;

namespace PC.Tests
{
    /// <summary>
    /// One new game on a generated map, as the host runs it; the citizens' commands drive it.
    /// </summary>
    public class CitizensGame : IDisposable
    {
        private readonly string StandInData;

        public Game Game { get; }

        public Commands Commands { get; }

        public CitizensGame() : this(false)
        {
        }

        protected CitizensGame(bool withDistrict)
        {
            StandInData = Path.Combine(Path.GetTempPath(), "pc-citizens-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("UNITY_STANDIN_DATA", StandInData);
            Game = Game.Boot();
            Commands = new Commands(Game);
            Game.NewGame(Game.FindRuleset("Default"), 1234);
            if (withDistrict)
            {
                // A warehouse starts the district; three tents shelter 12, a campfire offers leisure.
                Place("Warehouse", 10, 10);
                Place("Tent", 14, 10);
                Place("Tent", 14, 12);
                Place("Tent", 14, 14);
                Place("Campfire", 16, 10);
            }
        }

        private void Place(string buildingId, int x, int y)
        {
            Game.Container.Resolve<PCBuildingManager>().TryGetBuilding(buildingId, out PCBuilding building);
            PCTerrainGridController.Instance.WorldObjectController.CreateNewStructureAtTile(building,
                PCTerrainGridController.Instance.GetTile(x, y), instantBuild: true, checkRegionAvailability: false);
        }

        public PCCluster District => Game.Container.Resolve<PCClusterManager>().GetClusters().First();

        public PCCitizenManager Citizens => Game.Container.Resolve<PCCitizenManager>();

        public PCCitizenTribe Tribe(string assetId) => Citizens.GetTribesByAssetIds(assetId).First();

        public string Run(string line)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Commands.Run(line);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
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

    public class CitizensTests : IClassFixture<CitizensGame>
    {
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
            Assert.Contains($"tribe {settlers.GetId()}: {settlers.Citizens.Count} citizens", output);
            Assert.Contains("needs Food=", output);
        }

        [Fact]
        public void NeedsFallOverTicks()
        {
            PCCitizen citizen = Fixture.Tribe("Settlers").Citizens.First();
            int food = citizen.GetNeedValue("Food");
            Fixture.Run("tick 300");
            Assert.True(citizen.GetNeedValue("Food") < food);
        }

        [Fact]
        public void KillRemovesCitizensOfTheTribe()
        {
            PCCitizenTribe settlers = Fixture.Tribe("Settlers");
            int before = Fixture.Citizens.GetTotalCitizenCount();
            string output = Fixture.Run("kill Settlers 2");
            Assert.Contains("killed 2 of 2", output);
            Assert.Equal(before - 2, Fixture.Citizens.GetTotalCitizenCount());
            Assert.DoesNotContain(Fixture.Citizens.GetState().Citizens, citizen => !citizen.IsAlive());
            Assert.Contains("no tribe 'Nobody'", Fixture.Run("kill Nobody 1"));
            Assert.True(settlers.IsActive());
        }

        [Fact]
        public void TribeGainsExperienceAndIsUpgradedWithASkill()
        {
            PCCitizenTribe settlers = Fixture.Tribe("Settlers");
            int building = settlers.GetSkill("Building").GetLevel();
            Assert.Contains("has no experience tier to commit", Fixture.Run("tribe Settlers upgrade Building"));

            Assert.Contains("ready to upgrade", Fixture.Run("tribe Settlers xp 150"));
            Assert.Contains("no skill 'Cooking'", Fixture.Run("tribe Settlers upgrade Cooking"));
            Fixture.Run("tribe Settlers upgrade Building");
            Assert.Equal(1, settlers.TribeExperience.ExperienceLevel);
            Assert.Equal(building + 1, settlers.GetSkill("Building").GetLevel());
            Assert.False(settlers.TribeExperience.CanLevelUp);
        }

        [Fact]
        public void TribeChangesLeaderButNotToOneLeadingAnother()
        {
            PCCitizenTribe settlers = Fixture.Tribe("Settlers");
            Fixture.Run("tribe Settlers leader Leader_Elder");
            Assert.Equal("Leader_Elder", settlers.TribeLeader.GetAssetId());
            Assert.Contains("already leads", Fixture.Run("tribe Settlers leader Leader_Elder"));
        }

        [Fact]
        public void NewTribesArriveAndEmergeUntilThereAreEnough()
        {
            int active = Fixture.Citizens.GetActiveTribes().Count;
            string arrived = Fixture.Run("tribe arrive 4");
            Assert.Contains("arrived: 4 citizens", arrived);
            Assert.Equal(active + 1, Fixture.Citizens.GetActiveTribes().Count);

            int citizens = Fixture.Citizens.GetTotalCitizenCount();
            Assert.Contains("emerged", Fixture.Run("tribe emerge"));
            Assert.Equal(active + 2, Fixture.Citizens.GetActiveTribes().Count);
            Assert.Equal(citizens, Fixture.Citizens.GetTotalCitizenCount());

            Assert.Contains("Tribe_AlreadyEnoughTribes", Fixture.Run("tribe arrive 4"));
            Assert.Equal(active + 2, Fixture.Citizens.GetActiveTribes().Count);
        }
    }

    /// <summary>
    /// A game with a district: warehouse, tents and a campfire placed at the start.
    /// </summary>
    public class DistrictGame : CitizensGame
    {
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
            Fixture.Run("tick 60");
            PCClusterCitizenManager district = Fixture.District.ClusterCitizenManager;
            Assert.Equal(Fixture.Citizens.GetTotalCitizenCount(), district.Citizens.Count);
            Assert.Empty(district.HomelessCitizens);
            Assert.All(district.Citizens, citizen => Assert.True(citizen.HasShelter()));
            Assert.Contains("district 1 ", Fixture.Run("citizens"));
        }

        [Fact]
        public void NeedsFallAndRecoverThroughActivities()
        {
            // Rest falls by the hour and rises while the citizens sleep in their tents.
            List<PCCitizen> citizens = Fixture.District.ClusterCitizenManager.Citizens.ToList();
            Dictionary<PCCitizen, int> lowest = citizens.ToDictionary(citizen => citizen, citizen => citizen.GetNeedValue("Rest"));
            bool fell = false;
            bool recovered = false;
            for (int i = 0; i < 150 && !recovered; i++)
            {
                Fixture.Game.RunFrames(30);
                foreach (PCCitizen citizen in citizens.Where(citizen => citizen.IsAlive()))
                {
                    int rest = citizen.GetNeedValue("Rest");
                    fell |= rest < lowest[citizen];
                    recovered |= fell && rest > lowest[citizen];
                    lowest[citizen] = Math.Min(lowest[citizen], rest);
                }
            }
            Assert.True(fell, "the rest need never fell");
            Assert.True(recovered, "the rest need never recovered through sleep");
        }

        [Fact]
        public void SickStartsAnEpidemicInTheDistrict()
        {
            PCCluster district = Fixture.District;
            string output = Fixture.Run("sick 1 3");
            Assert.Contains("3 fell sick", output);
            Assert.Equal(3, district.ClusterCitizenManager.GetTotalSickCitizens());
            Assert.True(district.ClusterDiseaseManager.IsContaminated);
            Assert.Contains("no district '9'", Fixture.Run("sick 9 1"));
            Fixture.Run("cure 1");
            Assert.Equal(0, district.ClusterCitizenManager.GetTotalSickCitizens());
        }

        [Fact]
        public void LockedSlotsAndTheTribeFilterEvictResidents()
        {
            Fixture.Run("tick 60");
            PCBuildingInstance tent = (PCBuildingInstance)PCTerrainGridController.Instance.GetTile(14, 10).Content.GetStructure().GetStructureContent();
            PCBuildingFunctionModuleCitizensHolder holder = ((IPCBuildingFunctionModuleCitizensHolderProvider)tent.ActiveFunction).CitizensHolderModule;
            Assert.Contains("2 of 4 slots open, 2 residents", Fixture.Run("lock 14 10 2"));
            Assert.Contains("not allowed", Fixture.Run("allow 14 10 Settlers"));
            Assert.Equal(0, holder.SlotsInUse);
            Assert.Contains("houses no citizens", Fixture.Run("lock 10 10"));
            Fixture.Run("unlock 14 10 2");
            Fixture.Run("allow 14 10 Settlers");
            Fixture.Run("tick 300");
            Assert.NotEqual(0, holder.SlotsInUse);
            Assert.Empty(Fixture.District.ClusterCitizenManager.HomelessCitizens);
        }

        [Fact]
        public void AutoAssignNeedsTheDistrictAutonomyLaw()
        {
            Assert.Contains("needs the district autonomy law", Fixture.Run("autoassign 1 on"));
            Assert.False(Fixture.District.ClusterCitizenManager.WorkforceDistributor.WorkforceAutoAssigner.Enabled);
        }
    }
}
