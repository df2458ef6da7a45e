/*
 * Tests here drive a running game through the same text commands the host accepts, via the
 * fixture's Run, and then read the outcome from the command's reply or from managers resolved out
 * of the game. xUnit gives each test class one ProgressionGame that all of that class's tests
 * share, so flags, resources and laws set by one test stay in place for the next. For that reason,
 * tests read current amounts before comparing, or clear the state they depend on first. The
 * scenario and story classes each get a game of their own, which the scenario tests restart with
 * the new command.
 */
using System.Collections.Generic;
using System.Linq;
using Host;
using PC.Conditions;
using PC.Effects;
using PC.GameEvents;
using PC.Laws;
using PC.Quests;
using PC.StoryChapters;
using PC.TechTree;
using PC.Traits;
using Xunit;

namespace PC.Tests
{
    /// <summary>
    /// One new game as the host starts it; the progression commands drive it.
    /// </summary>
    public class ProgressionGame : TestGame
    {
        /// <summary>
        /// The conditions parsed and bound as the game's content is, checked by the condition manager.
        /// </summary>
        public bool Check(string dependencies, params string[] conditions)
        {
            // Each condition text is paired with its position, and the tests' formulas refer to
            // the conditions in that order as C1, C2 and so on.
            List<PCConditionDescription> descriptions = conditions.Select((text, i) => new PCConditionDescription(text, i)).ToList();
            // Every description is bound against the resolved condition and effect managers before
            // the check, the same binding step the game's own content goes through.
            descriptions.ForEach(description => RuleTypes.Bind(Resolve<PCConditionManager>(), Resolve<PCEffectManager>(), description));
            // The dependencies string is the formula that combines the conditions; tests pass null
            // when only one condition is given.
            return Resolve<PCConditionManager>().CheckConditions(descriptions, dependencies, null);
        }

        public bool HasFlag(string flag) => Game.GameManager.FlagsController().HasCityFlag(flag);

        public int Amount(string resource) => Resources.GetResourceAmount(resource);
    }

    /// <summary>
    /// The fixture is shared by every test in this class, so no test here may rely on running first
    /// or on a fresh game.
    /// </summary>
    public class ProgressionTests : IClassFixture<ProgressionGame>
    {
        private readonly ProgressionGame Fixture;

        public ProgressionTests(ProgressionGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void RuleCheckAndRunGoThroughTheRegisteredClasses()
        {
            // Nothing in this class adds Ruled before this line, so the first check reads the flag
            // as missing and reports False.
            Assert.Contains("C1=False -> False", Fixture.Run("rule check City.has_flag Ruled = true"));
            Assert.Contains("city flags:", Fixture.Run("rule run City.add_flag Ruled"));
            Assert.True(Fixture.HasFlag("Ruled"));
            // The quotes keep the whole rule as one argument: conditions are split on ';', and the
            // formula follows '|'.
            Assert.Contains("C1=True, C2=False, OR(C1,C2) -> True", Fixture.Run("rule check \"City.has_flag Ruled = true; City.has_flag Nope = true | OR(C1,C2)\""));
            // A well-formed name that has no registered effect is reported differently from a name
            // without the dot separator on the next line.
            Assert.Contains("no effect City.nope", Fixture.Run("rule run City.nope x"));
            Assert.Contains("is not an effect", Fixture.Run("rule run Cityadd_flag x"));
        }

        /// <summary>
        /// Cases are traced with Stone at S: &gt;= S and = S hold, &gt; S and != S fail, &lt; S+1
        /// holds and &lt;= S-1 fails.
        /// </summary>
        [Theory]
        [InlineData(">=", 0, true)]
        [InlineData(">", 0, false)]
        [InlineData("=", 0, true)]
        [InlineData("!=", 0, false)]
        [InlineData("<", 1, true)]
        [InlineData("<=", -1, false)]
        public void ConditionOperatorsCompareAsWritten(string op, int offset, bool expected)
        {
            // Stone is read first so the comparison stays correct whatever other tests in the
            // shared game have done to it.
            int stone = Fixture.Amount("Stone");
            Assert.Equal(expected, Fixture.Check(null, $"City.has_resource Stone {op} {stone + offset}"));
        }

        [Fact]
        public void TwoConditionsFollowTheirFormulaOneIgnoresItAndABrokenFormulaIsRefused()
        {
            // Both conditions bind, but AND needs both to hold and the second one fails.
            Assert.False(Fixture.Check("AND(C1,C2)", "City.has_resource Stone >= 0", "City.has_resource Stone < 0"));
            // With a single condition the formula is not applied, so NOT(C1) still yields the
            // plain result of C1, which is true.
            Assert.True(Fixture.Check("NOT(C1)", "City.has_resource Stone >= 0"));
            // The formula is refused because it is missing its closing bracket.
            Assert.Contains("are not a formula", Fixture.Run("rule check City.has_resource Stone >= 0; City.has_resource Stone >= 0 | AND(C1,C3"));
        }

        [Fact]
        public void WrongValueCountsFailTheConditionAndSkipTheEffect()
        {
            Fixture.Run("rule run City.add_flag Counted");
            Assert.True(Fixture.Check(null, "City.has_flag Counted = true"));
            // One value too many makes the condition false even though the flag exists.
            Assert.False(Fixture.Check(null, "City.has_flag Counted Twice = true"));
            // A condition without its '= true' part also fails instead of defaulting to true.
            Assert.False(Fixture.Check(null, "City.has_flag Counted"));

            // The flag count is taken before an add_flag call with two values, so the test can
            // show that call adds nothing at all.
            int flags = Fixture.Game.GameManager.FlagsController().GetCityFlags.Count;
            Fixture.Run("rule run City.add_flag One Two");
            Assert.Equal(flags, Fixture.Game.GameManager.FlagsController().GetCityFlags.Count);
            Assert.False(Fixture.HasFlag("One"));
        }

        [Fact]
        public void FormulaIsExpandedAndEvaluated()
        {
            // The reply shows the formula with its variable still in brackets and then its value:
            // 3 workers times 10 gives 30.
            Assert.Contains("= [workers] * 10 = 30", Fixture.Run("formula ProductionPerWorker workers=3"));
            Assert.Contains("not found", Fixture.Run("formula Nope"));
        }

        [Fact]
        public void ResearchSpendsTheCurrencyAndUnlocksItsBuilding()
        {
            PCTechTreeManager techTree = Fixture.Resolve<PCTechTreeManager>();
            Assert.Contains("Radio is locked until its research: Perk_Radio", Fixture.Run("build Radio 20 10"));
            Fixture.Run("spawn Sawmill 4 8");
            Assert.Contains("Sawmill2 is locked until its research: Perk_Tools", Fixture.Run("upgrade 4 8"));
            // Adding the difference from 5 sets Knowledge to exactly 5, whatever earlier tests
            // left, even when that difference is negative.
            Fixture.Run($"rule run City.add_resource Knowledge {5 - Fixture.Amount("Knowledge")}");
            Assert.Contains("it costs 10 and there is 5", Fixture.Run("research Perk_Tools"));
            Assert.False(techTree.IsPerkUnlocked("Perk_Tools"));
            // While Perk_Tools is locked, Perk_Radio stops at its parent check; at the last lines,
            // after Perk_Tools is bought, it gets past that check and stops at its cost instead.
            Assert.Contains("parent perks are locked", Fixture.Run("research Perk_Radio"));

            // Knowledge goes from 5 to 15, and researching Perk_Tools for 10 leaves the 5 asserted
            // below.
            Fixture.Run("rule run City.add_resource Knowledge 10");
            Fixture.Run("research Perk_Tools");
            Assert.True(techTree.IsPerkUnlocked("Perk_Tools"));
            Assert.Equal(5, Fixture.Amount("Knowledge"));
            Assert.Contains("Sawmill2 at 4,8: BuildingBuildCommand", Fixture.Run("upgrade 4 8"));
            Assert.Contains("it costs 20 and there is 5", Fixture.Run("research Perk_Radio"));
            // This perk is refused outright, not for lack of Knowledge.
            Assert.Contains("cannot be bought", Fixture.Run("research Perk_ScavengerCampWater"));
        }

        [Fact]
        public void LawIsPassedSuspendedAndKeptByItsCooldowns()
        {
            PCLawManager laws = Fixture.Resolve<PCLawManager>();
            laws.TryGetLawById("Law_Curfew", out PCLaw curfew);
            // Passing Curfew for the tribe Settlers_0 starts a cooldown that stops Rations from
            // being passed straight after.
            Fixture.Run("law pass Law_Curfew Settlers_0");
            Assert.True(curfew.IsLawInForce);
            Assert.Contains("cooldown", Fixture.Run("law pass Law_Rations"));
            laws.TryGetLawById("Law_Rations", out PCLaw rations);
            Assert.False(rations.IsLawInForce);

            Fixture.Run("law suspend Law_Curfew");
            Assert.False(curfew.IsLawInForce);
            Assert.True(curfew.IsSuspended);
            // Suspending starts a restore cooldown, so restoring at once is refused and the law
            // stays suspended.
            Assert.Contains("its restore cooldown is on", Fixture.Run("law restore Law_Curfew"));
            Assert.Contains("not suspendable", Fixture.Run("law suspend Law_Community"));

            // Once the cooldown ends, the law is restored with no tribe named.
            PCLaw retrieved = null;
            // The handler is added before the restore so the retrieval event raised by it is
            // caught.
            laws.GetState().EventLawRetrieval += law => retrieved = law;
            // RunUntil advances the game until the cooldown clears or the 6000 limit is reached,
            // and returns whether the condition became true.
            Assert.True(Fixture.RunUntil(() => !curfew.RetrieveCooldownOn, 6000));
            Fixture.Run("law restore Law_Curfew");
            Assert.False(curfew.IsSuspended);
            Assert.Same(curfew, retrieved);
        }

        [Fact]
        public void CrisisStartsOnItsFlagAndCountsDown()
        {
            PCGameEventsManagerState events = Fixture.Resolve<PCGameEventsManager>().GetState();
            // The countdown is traced through the flag it sets, which is named after the crisis
            // id.
            Fixture.Run("crisis countdown Crisis_Cold 100");
            Assert.True(Fixture.HasFlag("CountdownToCrisis_Crisis_Cold"));
            Fixture.Run("crisis start Crisis_Cold");
            Assert.True(events.AnyCrisisActive());
            Fixture.Run("crisis stop Crisis_Cold");
            Assert.False(events.AnyCrisisActive());
            Assert.Contains("no crisis", Fixture.Run("crisis start Crisis_Nope"));
        }

        [Fact]
        public void TraitIsGainedAndLost()
        {
            PCTraitsHolder holder = Fixture.Resolve<PCTraitsManager>().TraitsHolder;
            // With the trait on, the Planks mode needs 9 production points; removing the trait
            // puts it back to 10.
            Assert.Contains("active True; active traits: ModifyBuildingProductionTimex1; production points: Mode_Planks=9", Fixture.Run("trait add Trait_Hardworking"));
            Assert.True(holder.HasEventTrait("Trait_Hardworking"));
            Assert.Contains("on already", Fixture.Run("trait add Trait_Hardworking"));
            Assert.Contains("production points: Mode_Planks=10", Fixture.Run("trait remove Trait_Hardworking"));
            Assert.False(holder.HasEventTrait("Trait_Hardworking"));
            Assert.Contains("no trait", Fixture.Run("trait add Trait_Nope"));
        }

        [Fact]
        public void ContentUnitsShowTheTextWhoseConditionsHold()
        {
            // The flag is removed first because the shared game may already carry it from an
            // earlier run of this test.
            Fixture.Run("rule run City.remove_flag RadioHeard");
            Assert.Contains("The radio is silent. Static hums", Fixture.Run("text Seq_Radio"));
            Fixture.Run("rule run City.add_flag RadioHeard");
            Assert.Contains("A voice calls from the radio. Static hums", Fixture.Run("text Seq_Radio"));
            Assert.Contains("no content", Fixture.Run("text Seq_Nope"));
        }

        [Fact]
        public void DailyLogsGainARowACycle()
        {
            // 3000 frames are run so at least one cycle passes; the reply is a header line
            // followed by at least one data row.
            Fixture.Game.RunFrames(3000);
            string logs = Fixture.Run("logs CitizensCount");
            Assert.StartsWith("CitizensCount", logs);
            Assert.True(logs.Trim().Split('\n').Length > 1);
        }

        [Fact]
        public void AverageUnrestWeighsEachValueByTheTicksItHeld()
        {
            PC.Statistics.PCStatisticsManager statistics = Fixture.Game.GameManager.StatisticsManager();
            PC.ITimeManager time = Fixture.Resolve<PC.ITimeManager>();
            Fixture.Run("tribe Settlers_0 unrest 40");
            // The tick is read after unrest is set, so the span from start to end is the one in
            // which unrest was 40.
            int start = time.CurrentTick;
            float before = statistics.GetAvarageValue(PC.Statistics.PCStatisticsManager.StatusticValueType.Unrest);
            Fixture.Game.RunFrames(300);
            int end = time.CurrentTick;
            // Without this check, a clock that did not advance would make the formula below
            // meaningless.
            Assert.True(end > start, $"time stands at tick {start}");
            float raised = statistics.GetAvarageValue(PC.Statistics.PCStatisticsManager.StatusticValueType.Unrest);
            // This is a tick-weighted mean; for example, before 10 over 100 ticks and 40 over the
            // next 100 gives (10*100 + 40*100) / 200 = 25.
            Assert.Equal((before * start + 40f * (end - start)) / end, raised, 3);
            Assert.Contains("now 40", Fixture.Run("stats"));
            Fixture.Run("tribe Settlers_0 unrest 0");
            Fixture.Game.RunFrames(300);
            // With unrest at 0, the weighted sum stays the same while the tick count grows, e.g.
            // 25 * 200 / 300 ≈ 16.667.
            Assert.Equal(raised * end / time.CurrentTick, statistics.GetAvarageValue(PC.Statistics.PCStatisticsManager.StatusticValueType.Unrest), 3);
        }

        [Fact]
        public void LeadersAdviseOnAnEventAndALaw()
        {
            Assert.Contains("Leader_Settlers (Ideology): We should think this through together.", Fixture.Run("advice event Hub_Radio"));
            Assert.Contains("Leader_Settlers (None): This law serves my people well.", Fixture.Run("advice law Law_Community"));
            // An unknown law id is echoed back in quotes in the reply.
            Assert.Contains("no law 'Nope'", Fixture.Run("advice law Nope"));
        }

        [Theory]
        [InlineData("is_the_most_supported_ideology OldWorld")]
        [InlineData("is_the_most_supported_ideology_combination OldWorldLiberty")]
        public void MostSupportedIdeologyExpectedFalseIsTheOppositeOfTrue(string condition)
        {
            // Whichever way the real state falls, asking for false must give the opposite answer
            // to asking for true.
            bool expectedTrue = Fixture.Run($"rule check City.{condition} = true").Contains("-> True");
            Assert.Equal(!expectedTrue, Fixture.Run($"rule check City.{condition} = false").Contains("-> True"));
        }
    }


    /// <summary>
    /// A game of its own, started again in the Outpost scenario.
    /// </summary>
    public class ProgressionScenarioTests : IClassFixture<ProgressionGame>
    {
        private readonly ProgressionGame Fixture;

        public ProgressionScenarioTests(ProgressionGame fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void ScenarioSetsTheStartAndAContentLockIsLifted()
        {
            // Each test here restarts the game first, so the shared fixture's earlier state does
            // not leak into its asserts.
            Fixture.Run("new Default 1234 Outpost");
            Assert.Equal("Outpost", Fixture.Resolve<PC.Scenarios.PCScenarioManager>().ScenarioToRun.GetId());
            Fixture.Resolve<PCLawManager>().TryGetLawById("Law_Rations", out PCLaw rations);
            Assert.True(rations.IsLawInForce);
            Assert.True(Fixture.Resolve<PCTechTreeManager>().IsPerkUnlocked("Perk_Tools"));
            Assert.Equal(30, Fixture.Amount("Knowledge"));
            Assert.True(Fixture.HasFlag("OutpostFounded"));
            // The scenario starts with the DistrictView lock on; unlock_ui is the effect that
            // lifts it.
            Assert.Contains("content locks: DistrictView;", Fixture.Run("status"));

            PC.ContentLock.PCContentLockManager locks = Fixture.Resolve<PC.ContentLock.PCContentLockManager>();
            Fixture.Run("rule run City.unlock_ui DistrictView");
            Assert.False(locks.IsLockTypeActive(PC.ContentLock.PCContentLockManagerState.EContentLockType.DistrictView));
        }

        [Fact]
        public void AQueuedQuestThatIsNotLoadedLetsTheOtherQuestsStart()
        {
            Fixture.Run("new Default 1234");
            // Queuing an id that no loaded quest has must not block the quests that follow it.
            Fixture.Run("rule run City.start_quest Quest_Nope");
            // The unknown quest is dropped; the stockpile quest is still offered on the first day.
            Assert.True(Fixture.RunUntil(() => Fixture.Resolve<PCGameEventsManager>().GetState().GameEventsSelectionController.CurrentEvent?.HubAsset.Data.ID == "Hub_StockpileQuest", 3000));
        }
    }

    /// <summary>
    /// A game of its own, left to run: the story starts in its first chapter, events come by time,
    /// two quests run and each finishes, and an event's end opens the next chapter.
    /// </summary>
    public class ProgressionStoryTests : IClassFixture<ProgressionGame>
    {
        private readonly ProgressionGame Fixture;

        public ProgressionStoryTests(ProgressionGame fixture)
        {
            Fixture = fixture;
        }

        /// <summary>
        /// This is null while no event is current, so RunUntil keeps waiting instead of throwing.
        /// </summary>
        private string CurrentEvent => Fixture.Resolve<PCGameEventsManager>().GetState().GameEventsSelectionController.CurrentEvent?.HubAsset.Data.ID;

        [Fact]
        public void TheStoryRunsByTimeAndItsQuestsFinish()
        {
            PCStoryChaptersManagerState chapters = Fixture.Resolve<PCStoryChaptersManager>().GetState();
            PCQuestManagerState quests = Fixture.Resolve<PCQuestManager>().GetState();
            // Checked before any time passes: the game opens in its first chapter.
            Assert.Equal("Chapter1", chapters.CurrentChapter?.ID);

            // On the first day the stockpile quest is offered; the radio's event follows by time.
            Assert.True(Fixture.RunUntil(() => CurrentEvent == "Hub_StockpileQuest", 3000));
            Fixture.Run("choose Choice_Stockpile_Accept");
            Assert.True(Fixture.RunUntil(() => CurrentEvent == "Hub_Radio", 3000));
            // The Ignore choice is refused here, so the test answers the radio, which opens
            // Quest_Signal for acceptance.
            Assert.Contains("unavailable", Fixture.Run("choose Choice_Radio_Ignore"));
            Fixture.Run("choose Choice_Radio_Answer");
            Fixture.Run("quest Quest_Signal");
            Fixture.Run("choose Choice_Signal_Accept");
            // Stockpile and Signal are now both running.
            Assert.Equal(2, quests.ActiveQuestInstances.Count);

            Fixture.Run("rule run City.add_flag SignalFound");
            Assert.True(Fixture.RunUntil(() => CurrentEvent == "Hub_SignalFound", 600));
            Assert.True(Fixture.HasFlag("SignalQuestDone"));
            // After success, the quest stays active until its success event is closed; closing it
            // below makes it inactive.
            Assert.Contains("quest Quest_Signal: Active, running 1, succeeded True", Fixture.Run("quest Quest_Signal"));
            Fixture.Run("choose Choice_SignalFound_Close");
            Assert.Contains("quest Quest_Signal: Inactive, running 0, succeeded True", Fixture.Run("quest Quest_Signal"));

            // Without a success event, the stockpile quest finishes as it succeeds.
            Fixture.Run("res Planks +50");
            Assert.True(Fixture.RunUntil(() => quests.QuestsSucceed.Contains("Quest_Stockpile"), 600));
            Assert.Contains("quest Quest_Stockpile: Inactive, running 0", Fixture.Run("quest Quest_Stockpile"));

            Fixture.Run("event Hub_Stranger");
            Fixture.Run("choose Choice_Stranger_Welcome");
            // Once welcomed, the stranger's event no longer meets its second condition, and
            // closing it has moved the story to the second chapter.
            Assert.Contains("cannot start now: C1 True, C2 False", Fixture.Run("event Hub_Stranger"));
            Assert.Equal("Chapter2", chapters.CurrentChapter?.ID);
        }
    }
}
