/*
 * Runs the host's console commands against one shared game and checks both their text output and
 * the game state behind it. The areas covered are localization, time control, day phases, ambient
 * music, onboarding, volume preferences, achievements, saves, mods and damaged quick saves. xUnit
 * builds one ServicesGame for the whole of ServicesTests, so tests that change language, sex,
 * pause or mute set them back with closing commands. ServicesSettingsTests starts the host as a
 * separate dotnet process twice over one temporary data directory, so that what the first start
 * writes is read by the second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using I2.Loc;
using IXRANEX;
using PC.Extensions;
using PC.Mods;
using PC.Onboarding;
using PC.SaveLoad;
using PC.Settings;
using Xunit;

namespace PC.Tests
{
    /// <summary>
    /// One new game on a generated map, as the host runs it, with the Steam stand-in signed in;
    /// the services' commands drive it.
    /// </summary>
    public class ServicesGame : TestGame
    {
        public ServicesGame() : base(standInData =>
        {
            Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", "76561197960287930");
            Environment.SetEnvironmentVariable("STEAM_STANDIN_WORKSHOP", Path.Combine(standInData, "steamapps"));
        })
        {
            // Several tests assert on error messages in Run's output, such as an unknown term,
            // language, save or mod, so the flag is set for the whole fixture.
            RunShowsErrors = true;
        }

        /// <summary>
        /// Language, gender hash, time scale and environment variables are process-wide, so they
        /// are reset before the base disposal; otherwise they would leak into the games of later
        /// test classes.
        /// </summary>
        public override void Dispose()
        {
            LocalizationManager.CurrentLanguage = "English";
            LocalizationExtensionMethods.ResetUserGenderHash();
            // Steam is signed out instead of Game.Quit, for later test classes' games.
            Steamworks.SteamClient.Shutdown();
            // The time test leaves timeScale at 5 after its TimeSpeed3 key, which would otherwise
            // speed up later games.
            UnityEngine.Time.timeScale = 1;
            Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", null);
            Environment.SetEnvironmentVariable("STEAM_STANDIN_WORKSHOP", null);
            base.Dispose();
        }
    }

    /// <summary>
    /// One fixture game serves every test in this class, and xUnit does not fix their order, so no
    /// test may rely on another's leftovers.
    /// </summary>
    public class ServicesTests : IClassFixture<ServicesGame>
    {
        private readonly ServicesGame Fixture;

        public ServicesTests(ServicesGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void TermIsTranslatedInBothLanguagesWithItsParameterAndTheReadersGender()
        {
            // The finally block restores sex 0 and English even when an assertion fails, because
            // other tests match English text.
            try
            {
                Assert.Contains("Welcome, settler! The city of Haven awaits you.", Fixture.Run("loc Services/Welcome City=Haven"));
                Assert.Contains("Polski [pl]", Fixture.Run("language pl"));
                Assert.Contains("Witaj, osadniku! Miasto Haven czeka na ciebie.", Fixture.Run("loc Services/Welcome City=Haven"));
                // With UserSex 1 the same Polish term switches to its feminine form, which shows
                // the reader's gender takes part in choosing the text.
                Assert.Contains("UserSex = 1", Fixture.Run("set UserSex 1"));
                Assert.Contains("Witaj, osadniczko!", Fixture.Run("loc Services/Welcome City=Haven"));
                Assert.Contains("no language 'xx'", Fixture.Run("language xx"));
                Assert.Contains("no term 'Services/Nothing'", Fixture.Run("loc Services/Nothing"));
            }
            finally
            {
                Fixture.Run("set UserSex 0");
                Fixture.Run("language en");
            }
        }

        [Fact]
        public void ConditionalKeyShowsEachVariantOnceBeforeRepeating()
        {
            // Three calls in a row must give three different lines, each a variant of the key, so
            // no variant repeats before all of them have been shown.
            List<string> shown = Enumerable.Range(0, 3).Select(_ => Fixture.Run("loc ConditionalKeys/Greeting")).ToList();
            Assert.Equal(3, shown.Distinct().Count());
            Assert.All(shown, line => Assert.Contains("ConditionalKeys/Greeting_VARIANT", line));
        }

        [Fact]
        public void TimeIsPausedByTheKeyResumedAndSpedUp()
        {
            PCTimeManager time = Fixture.Resolve<PCTimeManager>();
            try
            {
                // While paused, running 120 ticks must leave CurrentTick where it was.
                Assert.Contains("time: paused", Fixture.Run("key TogglePauseUnpauseTimeActionName"));
                int tick = time.CurrentTick;
                Fixture.Run("tick 120");
                Assert.Equal(tick, time.CurrentTick);

                Assert.Contains("time: running", Fixture.Run("key TogglePauseUnpauseTimeActionName"));
                // Speed index 1 gives timeScale 3, the fast-forward key gives 5 and TimeSpeed1
                // gives 1.
                Assert.Contains("timeScale 3", Fixture.Run("speed 1"));
                Assert.Contains("timeScale 5", Fixture.Run("key FastForwardTime"));
                Assert.Contains("timeScale 1", Fixture.Run("key TimeSpeed1"));
                // TimeSpeed3 is only pressed under the UIGameplay input map; under UIStandard
                // nothing happens and the scale stays at 1.
                Assert.Contains("TimeSpeed3 not pressed", Fixture.Run("key TimeSpeed3 UIStandard"));
                Assert.Contains("timeScale 5", Fixture.Run("key TimeSpeed3 UIGameplay"));
                Assert.Contains("usage: speed <0..3>", Fixture.Run("speed 9"));
                Assert.Contains("time: paused", Fixture.Run("pause"));
            }
            finally
            {
                // The finally block unpauses even after a failed assertion, and the check after it
                // confirms time runs again.
                Fixture.Run("play");
            }
            Assert.False(time.GetTimePaused);
        }

        [Fact]
        public void DayPhaseChangesOverTheTicks()
        {
            PCDayPhaseSettingsManager phases = Fixture.Resolve<PCDayPhaseSettingsManager>();
            HashSet<EDayPhase> seen = new HashSet<EDayPhase>();
            // There are 24 samples 30 frames apart, 720 frames in all, and every one of the four
            // phases must appear in them.
            for (int i = 0; i < 24; i++)
            {
                Fixture.Game.RunFrames(30);
                seen.Add(phases.GetCurrentPhase());
            }
            Assert.Equal(4, seen.Count);
            Assert.Contains($"day phase: {phases.GetCurrentPhase()}", Fixture.Run("status"));
        }

        [Fact]
        public void AmbientFollowsTheSchedulePhase()
        {
            PC.Citizens.PCCitizenScheduleManager schedule = Fixture.Resolve<PC.Citizens.PCCitizenManager>().ScheduleManager;
            string phase = schedule.Phase;
            // The test waits up to 6000 frames for the schedule phase to change. The music report
            // must then name the ambient built from the new phase, for example Phase_X giving
            // XPhaseAmbient.
            Assert.True(Fixture.RunUntil(() => schedule.Phase != phase, 6000));
            Assert.Contains($"ambient {schedule.Phase.Replace("Phase_", "")}PhaseAmbient", Fixture.Run("volume Music"));
        }

        [Fact]
        public void IntroOnboardingStartsAfterItsDelayAndChainsByNextSequenceId()
        {
            // A new game with seed 4321 shows no sequence at first; the intro one appears only
            // after its delay, inside 400 frames.
            Fixture.Run("new Default 4321");
            PCOnboardingSequenceManagerState onboarding = Fixture.Resolve<PCOnboardingSequenceManager>().GetState();
            Assert.Null(onboarding.CurrentSequence);
            Fixture.Game.RunFrames(400);
            Assert.Contains("onboarding: Seq_Camera_Movement (next Seq_Camera_Movement_2): Move the camera", Fixture.Run("onboarding"));
            Assert.Contains("onboarding: Seq_Camera_Movement_2", Fixture.Run("onboarding next"));
            // Seq_Camera_Movement_2 names no next sequence, so a second "onboarding next" leaves
            // nothing shown.
            Assert.Contains("onboarding: no sequence shown", Fixture.Run("onboarding next"));

            Assert.Contains("onboarding: Seq_TechTree_Button (next none): The tech tree", Fixture.Run("onboarding Seq_TechTree_Button"));
            Assert.Contains("no onboarding sequence 'Bogus'", Fixture.Run("onboarding Bogus"));
            // Closes the sequence this test opened by name.
            Fixture.Run("onboarding next");
        }

        [Fact]
        public void VolumeIsAppliedAndKeptInThePreferences()
        {
            Assert.Contains("volume Music: 0.5", Fixture.Run("volume Music 0.5"));
            Assert.Contains("volume Music: 0.5 (muted)", Fixture.Run("volume Music mute"));
            // The rejected 2 leaves the kept value at 0.5, which the preference check compares to
            // three decimals.
            Assert.Contains("'2' is not a volume in 0..1", Fixture.Run("volume Music 2"));
            Assert.Equal(0.5f, IXRANEX.VMUserPrefsManager.GetValue(IXRANEX.PCUserPrefsKeys.AudioGrouplMusicKey), 3);
            Assert.True(IXRANEX.VMUserPrefsManager.GetValue(IXRANEX.PCUserPrefsKeys.AudioGroupMusicMuteKey));
            // Mute toggles, so running it a second time unmutes the music for later tests.
            Fixture.Run("volume Music mute");
        }

        [Fact]
        public void LawOfCommunityUnlocksItsAchievement()
        {
            Assert.Contains("ach_the_rule_of_law", Fixture.Run("achievements"));
        }

        [Fact]
        public void QuickSaveKeepsOneSlotAndLoadsBack()
        {
            // Two quick saves in a row still leave a single entry marked quicksave in the list
            // split on ", ", so the second save overwrites the one slot.
            Assert.Contains("quick saved", Fixture.Run("quicksave"));
            Fixture.Run("quicksave");
            string quickSave = Fixture.Resolve<PCSaveSlotsManager>().GetQuickSaveID();
            Assert.Single(Fixture.Run("saves").Split(", "), entry => entry.Contains("(quicksave"));
            Assert.Contains("QuickSave = True", Fixture.Run("meta " + quickSave));
            Assert.Contains("no save 'nothing'", Fixture.Run("meta nothing"));

            string loaded = Fixture.Run("quickload");
            Assert.Contains("quick loaded " + quickSave, loaded);
            // The pool threads that fill the loaded objects look assets up while the main thread
            // creates objects: no lookup may fail (five failures of one object fail the load).
            Assert.DoesNotContain("PopulateObject failed", loaded);
        }

        [Fact]
        public void AutosavesRotateThroughTheirSlots()
        {
            // Each round waits 610 frames and then autosaves, so after AutoSaveSlots rounds every
            // autosave slot is filled.
            int slots = Fixture.Resolve<PCDefaults>().Data.AutoSaveSlots;
            List<string> full = null;
            for (int i = 0; i < slots; i++)
            {
                Fixture.Game.RunFrames(61 * 10);
                full = AutosaveEntries(Fixture.Run("autosave"));
            }
            Assert.Equal(slots, full.Count);

            // One more autosave keeps the count at AutoSaveSlots. The one entry missing afterwards
            // must be the first in order of the text after each entry's last comma.
            Fixture.Game.RunFrames(61 * 10);
            List<string> rotated = AutosaveEntries(Fixture.Run("autosave"));
            Assert.Equal(slots, rotated.Count);
            string oldest = full.OrderBy(entry => entry.Substring(entry.LastIndexOf(", ", StringComparison.Ordinal))).First();
            Assert.Equal(new[] { oldest }, full.Except(rotated));
        }

        /// <summary>
        /// autosave lists the saves right after starting its save, whose file a worker thread writes under the
        /// name that each meta read of the list sets: the list waits for it and shows the new autosave.
        /// </summary>
        [Fact]
        public void AutosaveDuringTheSavesListKeepsItsName()
        {
            // After the timer's autosave the next is a minute away and its cooldown over in 10 s: autosave saves.
            bool saved = false;
            // The handler is removed once the timer's autosave has fired, within 2 × 61 × 60
            // frames, so it does not outlive the test.
            Action onSaved = () => saved = true;
            Fixture.Game.GameManager.EventAfterGameSaved += onSaved;
            Fixture.RunUntil(() => saved, 2 * 61 * 60);
            Fixture.Game.GameManager.EventAfterGameSaved -= onSaved;
            Fixture.Game.RunFrames(61 * 10);
            List<string> before = AutosaveEntries(Fixture.Run("saves"));
            // Exactly one autosave entry is new compared with the list taken just before.
            Assert.Single(AutosaveEntries(Fixture.Run("autosave")).Except(before));
        }

        /// <summary>
        /// The list is cut at the last "saves in " and matched for comma-free names after ": " or
        /// ", " that are followed by "(autosave, …)". From "saves in d: a (autosave, t1), b
        /// (manual, t2)" it returns only "a (autosave, t1)". If "saves in " is absent, LastIndexOf
        /// gives -1 and Substring throws.
        /// </summary>
        private static List<string> AutosaveEntries(string saves)
        {
            // Only the list: the save's own log lines come before it.
            return System.Text.RegularExpressions.Regex.Matches(saves.Substring(saves.LastIndexOf("saves in ", StringComparison.Ordinal)), @"(?<=: |, )[^,]+? \(autosave, [^)]+\)")
                .Select(match => match.Value).ToList();
        }

        [Fact]
        public void ModWorksAfterActivationAndLoadAndIsGoneAfterAPlainLoad()
        {
            Assert.Contains("Shipwrights", Fixture.Run("mods"));
            // A save made before the mod is activated; loading it at the end must drop the mod.
            Fixture.Run("save plain");
            Assert.Contains("no version '9.9' of mod Shipwrights", Fixture.Run("mod Shipwrights 9.9"));
            // Activation lists the mod's content, Hut among it, and a second activation is
            // refused.
            Assert.Contains(", Hut", Fixture.Run("mod Shipwrights"));
            Assert.Contains("mod Shipwrights is already loaded", Fixture.Run("mod Shipwrights"));
            Assert.Contains("no mod 'Nothing'", Fixture.Run("mod Nothing"));

            // The active mod carries into a new game: Hut is among its buildings, and the save's
            // meta records the mod with its version.
            Fixture.Run("new Default 77");
            Assert.Contains("Hut", Fixture.Resolve<PCBuildingManager>().GetAllBuildings().Keys);
            Fixture.Run("save modded");
            Assert.Contains("Mods = Shipwrights:1.0", Fixture.Run("meta modded"));
            Assert.Contains("loaded modded", Fixture.Run("load modded"));
            Assert.Contains("Shipwrights", Fixture.Resolve<PCModsManager>().ActiveMods.Keys);
            Assert.Contains("Hut", Fixture.Resolve<PCBuildingManager>().GetAllBuildings().Keys);
            int wood = Fixture.Resources.GetResourceAmount("Wood");
            // The mod's radio choice adds exactly 10 Wood.
            Fixture.Run("event Hub_Radio");
            Fixture.Run("choose Choice_Radio_Shipwrights");
            Assert.Equal(wood + 10, Fixture.Resources.GetResourceAmount("Wood"));

            Assert.Contains("loaded plain", Fixture.Run("load plain"));
            // After loading the plain save, the hub radio event no longer offers the mod's choice.
            Assert.DoesNotContain("Choice_Radio_Shipwrights", Fixture.Run("event Hub_Radio"));
        }

        [Fact]
        public void CutQuickSaveIsReportedByQuickSaveQuickLoadAndAutosave()
        {
            Fixture.Run("quicksave");
            // The quick save file is the save directory plus the quick save ID and ".sav".
            string quickSave = Path.Combine(VMSaveLoadCommandAbstract.GetSaveDirectory(Fixture.Resolve<VMSaveLoadSettings>()), Fixture.Resolve<PCSaveSlotsManager>().GetQuickSaveID() + ".sav");
            byte[] whole = File.ReadAllBytes(quickSave);
            try
            {
                // Cut in its header, and inside its meta.
                foreach ((int length, string reason) in new[] { (4, "was not in a correct format"), (300, "Path '") })
                {
                    // The file is cut to its first 4 bytes, inside the header, and then to 300
                    // bytes, inside the meta. Quicksave, quickload and autosave must each report
                    // the matching parse message.
                    File.WriteAllBytes(quickSave, whole.Take(length).ToArray());
                    // The same 610-frame wait the autosave tests use before calling autosave.
                    Fixture.Game.RunFrames(61 * 10);
                    Assert.Contains(reason, Fixture.Run("quicksave"));
                    Assert.Contains(reason, Fixture.Run("quickload"));
                    Assert.Contains(reason, Fixture.Run("autosave"));
                }
            }
            finally
            {
                // Removing the cut file keeps later tests from meeting it; the closing status
                // check shows the game still runs.
                File.Delete(quickSave);
            }
            Assert.Contains("time: tick", Fixture.Run("status"));
        }
    }

    /// <summary>
    /// A setting chosen in one start of the host is read back in the next one.
    /// </summary>
    public class ServicesSettingsTests
    {
        [Fact]
        public void SettingIsClampedAndKeptAcrossTwoStarts()
        {
            // A fresh temporary directory for each run, so no earlier run's settings are read.
            string standInData = Path.Combine(Path.GetTempPath(), "pc-settings-tests-" + Guid.NewGuid().ToString("N"));
            try
            {
                // 1.7 is clamped to 1, 0.7 is kept, and -1 is refused as an option index.
                string first = RunHost(standInData, "set CameraSpeed 1.7\nset CameraSpeed 0.7\nset UserSex -1\nquit\n");
                // Carriage returns are stripped so that the "\n" after the clamped value matches
                // on any line ending.
                Assert.Contains("CameraSpeed = 1\n", first.Replace("\r", ""));
                Assert.Contains("CameraSpeed = 0.7", first);
                Assert.Contains("'-1' is not an option index", first);
                // The second start prints the kept 0.7 for a set command given no value.
                Assert.Contains("CameraSpeed = 0.7", RunHost(standInData, "set CameraSpeed\nquit\n"));
            }
            finally
            {
                if (Directory.Exists(standInData))
                {
                    Directory.Delete(standInData, true);
                }
            }
        }

        /// <summary>
        /// Runs the host assembly through dotnet with the command script on standard input and
        /// returns its standard output.
        /// </summary>
        private static string RunHost(string standInData, string input)
        {
            System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo("dotnet", typeof(Game).Assembly.Location)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            // The host keeps its settings under this directory, so both starts share them.
            start.Environment["UNITY_STANDIN_DATA"] = standInData;
            using System.Diagnostics.Process host = System.Diagnostics.Process.Start(start);
            host.StandardInput.Write(input);
            // Closing standard input ends the script for the host.
            host.StandardInput.Close();
            // Standard error is drained asynchronously while standard output is read, so neither
            // full pipe can stall the child process; the error text is then dropped.
            System.Threading.Tasks.Task<string> errors = host.StandardError.ReadToEndAsync();
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            errors.Wait();
            return output;
        }

        [Fact]
        public void KeyBindingIsKeptAcrossTwoStartsUntilDefaults()
        {
            string standInData = Path.Combine(Path.GetTempPath(), "pc-settings-tests-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The first start binds Z as primary and X as secondary for Pause Time.
                Assert.Contains("Pause Time: Z, secondary X", RunHost(standInData, "new Default 1234\nbind Pause Time Z\nbind Pause Time X secondary\nquit\n"));
                // The second start lists the kept bindings and then resets them, after which both
                // show None.
                string second = RunHost(standInData, "new Default 1234\nbind\nbind defaults\nquit\n");
                Assert.Contains("Pause Time: Z, secondary X", second);
                Assert.Contains("Pause Time: None, secondary None", second);
            }
            finally
            {
                if (Directory.Exists(standInData))
                {
                    Directory.Delete(standInData, true);
                }
            }
        }
    }
}
