using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using Xunit;

namespace PC.Tests
{
    /// <summary>
    /// One new game on a generated map, as the host runs it, with a warehouse for a district;
    /// the view and status commands show it.
    /// </summary>
    public class ServicesViewGame : TestGame
    {
        public ServicesViewGame()
        {
            Run("spawn Warehouse 10 10");
        }
    }

    public class ServicesViewTests : IClassFixture<ServicesViewGame>
    {
        /// <summary>
        /// A tick is half a second: 30 frames.
        /// </summary>
        private const int FramesPerTick = 30;

        private readonly ServicesViewGame Fixture;

        public ServicesViewTests(ServicesViewGame fixture)
        {
            Fixture = fixture;
        }

        internal static string Line(string output, string start)
        {
            foreach (string line in output.Split('\n'))
            {
                if (line.StartsWith(start))
                {
                    return line.Trim();
                }
            }
            return null;
        }

        [Fact]
        public void RainIsDecidedAPhaseAheadAndWetsTheView()
        {
            PCDayPhaseSettingsManager phases = Fixture.Resolve<PCDayPhaseSettingsManager>();
            EDayPhase phase = phases.GetCurrentPhase();
            bool nextDecided = phases.RainDuringDayPhase[PCDayPhaseSettingsManager.GetPhaseAfterTarget(phase)];
            int rainyPhases = 0;
            bool wetSeen = false;
            for (int tick = 0; tick < 400 && (rainyPhases < 1 || !wetSeen); tick++)
            {
                Fixture.Game.RunFrames(FramesPerTick);
                if (phases.GetCurrentPhase() != phase)
                {
                    phase = phases.GetCurrentPhase();
                    // The new phase rains exactly as decided during the phase before.
                    Assert.Equal(nextDecided, phases.RainDuringDayPhase[phase]);
                    Assert.Contains($"rain: {(nextDecided ? "yes" : "no")}", Fixture.Game.DayPhaseStatus());
                    rainyPhases += nextDecided ? 1 : 0;
                }
                nextDecided = phases.RainDuringDayPhase[PCDayPhaseSettingsManager.GetPhaseAfterTarget(phase)];
                if (phases.RainDuringDayPhase[phase] && Line(Fixture.Run("view"), "rain:").StartsWith("rain: wetness on"))
                {
                    wetSeen = true;
                }
            }
            Assert.True(rainyPhases > 0);
            Assert.True(wetSeen);
        }

        [Fact]
        public void SunMoonAndWaterFollowTheDayPhase()
        {
            PCDayPhaseSettingsManager phases = Fixture.Resolve<PCDayPhaseSettingsManager>();
            Dictionary<EDayPhase, (string Sun, float Shallow)> firstSeen = new Dictionary<EDayPhase, (string, float)>();
            for (int tick = 0; tick < 30 && firstSeen.Count < 4; tick++)
            {
                Fixture.Game.RunFrames(FramesPerTick);
                string view = Fixture.Run("view");
                float shallow = float.Parse(Line(view, "water:").Split(' ').Last(), System.Globalization.CultureInfo.InvariantCulture);
                firstSeen.TryAdd(phases.GetCurrentPhase(), (Line(view, "sun:"), shallow));
            }
            Assert.StartsWith("sun: off", firstSeen[EDayPhase.Night].Sun);
            Assert.EndsWith("lit by moon", firstSeen[EDayPhase.Night].Sun);
            Assert.StartsWith("sun: on", firstSeen[EDayPhase.Day].Sun);
            Assert.EndsWith("lit by sun", firstSeen[EDayPhase.Day].Sun);
            // The water is clearest by day (3) and darkest by night (0.5).
            Assert.True(firstSeen[EDayPhase.Night].Shallow < 1.5f && firstSeen[EDayPhase.Day].Shallow > 1.5f);
        }
    }

    /// <summary>
    /// The builders' construction in a game of its own: the rain test may run for days, in which the citizens, who have
    /// no food, would starve.
    /// </summary>
    public class ServicesConstructionViewTests : IClassFixture<ServicesViewGame>
    {
        private readonly ServicesViewGame Fixture;

        public ServicesConstructionViewTests(ServicesViewGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void BuildingViewFollowsTheConstruction()
        {
            // One warehouse worker, so one builder: two that arrive on the same tick finish the site in that tick.
            Fixture.Run("workers 10 10 -1");
            Assert.Contains("BuildingBuildCommand", Fixture.Run("build Sawmill 20 10"));
            Assert.Equal("building Sawmill at (102.5, 0, 52.5): 0%, under construction, shown:", ServicesViewTests.Line(Fixture.Run("view"), "building Sawmill"));
            PCConstructionProductionCycleCommand construction = (PCConstructionProductionCycleCommand)Fixture.Tile(20, 10).Content.GetStructure().GetStructureContent();

            // The builders build; a production tick reports the construction's progress, half of
            // it here: the view shows the stages up to half with their scaffolding.
            Assert.True(Fixture.RunUntil(() => construction.GetProductionProgress() > 0, 3000, 1));
            Assert.Equal("building Sawmill at (102.5, 0, 52.5): 50%, under construction, shown: Stage1 Scaffolding1 Stage2 Scaffolding2",
                ServicesViewTests.Line(Fixture.Run("view"), "building Sawmill"));

            Assert.True(Fixture.RunUntil(() => Fixture.Tile(20, 10).Content.GetStructure().GetStructureType() == EStructureType.Building, 3000, 30));
            Assert.Equal("building Sawmill at (102.5, 0, 52.5): 100%, built, shown: Stage1 Stage2 Stage3", ServicesViewTests.Line(Fixture.Run("view"), "building Sawmill"));
            Assert.Contains("Sawmill at 20,10: Building", Fixture.Run("building 20 10"));
        }
    }

    /// <summary>
    /// The game's own events send logs: a warehouse finished by the builders is logged, listed
    /// with its text, and gone once its display time ends.
    /// </summary>
    public class ServicesNotificationsTests : IClassFixture<ServicesViewGame>
    {
        private readonly ServicesViewGame Fixture;

        public ServicesNotificationsTests(ServicesViewGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void FinishedWarehouseIsLoggedUntilItsDisplayTimeEnds()
        {
            Fixture.Game.RunFrames(400);
            Assert.Equal("notifications: none", Fixture.Run("notifications").Trim());
            Fixture.Run("build Warehouse 10 16");
            string listed = "";
            for (int frames = 0; frames < 6000 && !listed.Contains("BuildingConstructed"); frames += 30)
            {
                Fixture.Game.RunFrames(30);
                listed = Fixture.Run("notifications");
            }
            Assert.Contains("log low BuildingConstructed: Warehouse built (1): 2 workers (stacked 1)", listed);
            Assert.Contains("Warehouse at 10,16: Building", Fixture.Run("building 10 16"));

            // Logs are shown for Defaults' NotificationDisplayTime (5 s).
            Fixture.Game.RunFrames(310);
            Assert.DoesNotContain("BuildingConstructed", Fixture.Run("notifications"));
        }

        [Fact]
        public void StackedLogCountsEachWarehousesWorkersOnce()
        {
            Assert.True(Fixture.RunUntil(() => !Fixture.Run("notifications").Contains("BuildingConstructed"), 1000));
            Fixture.Run("spawn Warehouse 16 10");
            Fixture.Run("spawn Warehouse 16 16");
            Fixture.Run("spawn Warehouse 22 16");
            Assert.Contains("Warehouse built (3): 6 workers (stacked 3)", Fixture.Run("notifications"));
        }

        [Fact]
        public void NearFullTaskKeepsItsTextWhenOneGoodLeavesIt()
        {
            int wood = Fixture.Resources.GetResourceAmount("Wood"), stone = Fixture.Resources.GetResourceAmount("Stone");
            int woodLimit = Fixture.Resources.GetResource("Wood").ResourceLimit, stoneLimit = Fixture.Resources.GetResource("Stone").ResourceLimit;
            Fixture.RunAll($"res Wood +{woodLimit - wood}", $"res Stone +{stoneLimit - stone}");
            Fixture.Game.RunFrames(2);
            Fixture.RunAll($"res Wood -{woodLimit / 10}", $"res Stone -{stoneLimit / 10}");
            Fixture.Game.RunFrames(2);
            Assert.Contains("task StorageLimitAlmostReached: Storage almost full: Wood, Stone (stacked 2)", Fixture.Run("notifications"));
            // Wood leaves the near-full task; Stone's entry stays near full.
            Fixture.Run($"res Wood -{woodLimit - woodLimit / 10 - wood}");
            Fixture.Game.RunFrames(2);
            Assert.Contains("task StorageLimitAlmostReached: Storage almost full: Stone (stacked 1)", Fixture.Run("notifications"));
            Fixture.Run($"res Stone -{stoneLimit - stoneLimit / 10 - stone}");
        }
    }

    /// <summary>
    /// The audio as the game scene launches it when the game is ready to play.
    /// </summary>
    public class ServicesAudioTests
    {
        [Fact]
        public void VolumesFromThePreferencesAreAppliedAtStart()
        {
            string standInData = Path.Combine(Path.GetTempPath(), "pc-audio-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("UNITY_STANDIN_DATA", standInData);
            try
            {
                Game game = Game.Boot();
                Commands commands = new Commands(game);
                PC.Audio.PCAudioManager audio = game.Container.Resolve<PC.Audio.PCAudioManager>();
                Assert.True(commands.Run("volume Music 0.4"));
                // The slider moved again but not kept: the next start applies the kept 0.4.
                audio.SetVolumeForCategoryInNormalisedValue(0.9f, Junkhive.Audio.JHSoundCue.SoundCategory.Music);

                game.NewGame(game.FindRuleset("Default"), 1234);

                audio.GetVolumeForCategoryInNormalisedValue(Junkhive.Audio.JHSoundCue.SoundCategory.Music, out float volume);
                Assert.Equal(0.4f, volume, 2);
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
