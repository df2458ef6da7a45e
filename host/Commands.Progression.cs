/*
 * Registers console commands that drive the game's progression systems and builds the progression
 * part of the status text. Each handler receives the command's split words, checks their count and
 * subcommand, and resolves a manager from the game's container. It then acts through that manager
 * the way the game's screens do and prints the outcome to standard output. Every refusal is
 * reported as an ArgumentException carrying a usage line or a reason, and several handlers catch
 * other exceptions and rethrow them as ArgumentException. The event and quest handlers advance one
 * frame before reading state back, so the game's update has picked up the change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PC;
using PC.Citizens;
using PC.Conditions;
using PC.Effects;
using PC.GameEvents;
using PC.Laws;
using PC.Quests;
using PC.StoryChapters;
using PC.TechTree;
using PC.Traits;

namespace Host
{
    /// <summary>
    /// Progression: rule strings, formulas, the tech tree, laws, events and their choices, crises,
    /// traits, quests and chapters, daily logs.
    /// </summary>
    public partial class Commands
    {
        /// <summary>
        /// Maps each lowercase command keyword to its handler in JobCommands. Assigning a key again
        /// replaces the earlier handler, so a keyword used elsewhere would be overwritten here.
        /// </summary>
        partial void AddProgressionCommands()
        {
            JobCommands["rule"] = Rule;
            JobCommands["formula"] = Formula;
            JobCommands["research"] = Research;
            JobCommands["law"] = Law;
            JobCommands["event"] = Event;
            JobCommands["choose"] = Choose;
            JobCommands["crisis"] = Crisis;
            JobCommands["trait"] = Trait;
            JobCommands["quest"] = Quest;
            JobCommands["logs"] = Logs;
            JobCommands["text"] = Text;
            JobCommands["tokens"] = Tokens;
            JobCommands["stats"] = Stats;
            JobCommands["advice"] = Advice;
        }

        /// <summary>
        /// The progression line of status: chapter, laws in force, perks unlocked, content locks
        /// active, crisis, quests succeeded and city flags.
        /// </summary>
        public static string ProgressionStatus(Game game)
        {
            // CurrentChapter can be null, which is printed as "none" below.
            PCStoryChapterInstance chapter = game.Container.Resolve<PCStoryChaptersManager>().GetState().CurrentChapter;
            PC.ContentLock.PCContentLockManager locks = game.Container.Resolve<PC.ContentLock.PCContentLockManager>();
            // Static and resolves directly rather than through Get, so it does no readiness check;
            // Game.Status calls it to append this line. Content locks are found by testing every
            // value of the lock enum with IsLockTypeActive and printing the names of those that
            // are active. Every list is joined with single spaces, so an empty list leaves nothing
            // after its label.
            return $"progression: chapter {chapter?.ID ?? "none"}"
                + "; laws in force: " + string.Join(" ", game.Container.Resolve<PCLawManager>().GetState().LawsById.Values.Where(law => law.IsLawInForce).Select(law => law.GetId()))
                + "; perks: " + string.Join(" ", game.Container.Resolve<PCTechTreeManager>().GetState().PerksById.Values.Where(perk => !perk.IsLocked()).Select(perk => perk.GetId()))
                + "; content locks: " + string.Join(" ", Enum.GetValues(typeof(PC.ContentLock.PCContentLockManagerState.EContentLockType))
                    .Cast<PC.ContentLock.PCContentLockManagerState.EContentLockType>().Where(locks.IsLockTypeActive))
                + $"; crisis: {(game.Container.Resolve<PCGameEventsManager>().GetState().AnyCrisisActive() ? "yes" : "no")}"
                + "; quests succeeded: " + string.Join(" ", game.Container.Resolve<PCQuestManager>().GetState().QuestsSucceed)
                + "; city flags: " + string.Join(" ", game.GameManager.FlagsController().GetCityFlags);
        }

        /// <summary>
        /// Resolution with a readiness guard. Each handler makes its first lookup through here, so
        /// a command sent before a game is ready fails with "no game is running". Later lookups in
        /// the same handler call Container.Resolve directly because the check has already passed.
        /// </summary>
        private T Get<T>()
        {
            if (!Game.GameManager.IsGameReadyToPlay())
            {
                throw new ArgumentException("no game is running");
            }
            return Game.Container.Resolve<T>();
        }

        private static string Rest(string[] words, int from)
        {
            // Joins the words from index from onward with single spaces and deletes every double
            // quote. Example: words rule, run, "A.b, c" with from 2 give A.b c.
            return string.Join(" ", words.Skip(from)).Replace("\"", "");
        }

        /// <summary>
        /// rule check &lt;condition&gt;[; &lt;condition&gt;...] [| &lt;dependencies&gt;]: the conditions C1..Cn
        /// checked as the game checks them; rule run &lt;effect&gt;: the effect executed.
        /// </summary>
        private void Rule(string[] words)
        {
            // Needs at least three words, with check or run as the second one.
            if (words.Length < 3 || (words[1] != "check" && words[1] != "run"))
            {
                throw new ArgumentException("usage: rule check <condition>[; <condition>...] [| <dependencies>] | rule run <effect>");
            }
            PCConditionManager conditionManager = Get<PCConditionManager>();
            PCEffectManager effectManager = Game.Container.Resolve<PCEffectManager>();
            // One context from the pool serves both branches. It is injected before any condition
            // or effect sees it, so its own dependencies are filled first.
            PCConditionDefaultContext context = IXRANEX.VMScriptableObjectsPoolingManager.Instance.Create<PCConditionDefaultContext>(conditionManager);
            Game.Container.Inject(context);
            if (words[1] == "run")
            {
                PCEffectDescription effect;
                string raw = Rest(words, 2);
                try
                {
                    // Text starting with "where" is parsed as a conditional effect, anything else
                    // as a plain one. The constructors report malformed text through index range
                    // exceptions, which are turned into a usage error.
                    effect = raw.StartsWith("where") ? new PCEffectConditionalDescription(raw) : new PCEffectDescription(raw);
                }
                catch (Exception e) when (e is ArgumentOutOfRangeException || e is IndexOutOfRangeException)
                {
                    throw new ArgumentException($"'{raw}' is not an effect (Target.type values)");
                }
                // Binding attaches the implementation for the parsed target and type. A null
                // Effect afterwards means no implementation matched that pair.
                RuleTypes.Bind(conditionManager, effectManager, effect);
                if (effect.Effect == null)
                {
                    throw new ArgumentException($"no effect {effect.Target}.{effect.EffectType}");
                }
                // The game refuses an effect (a wrong value count, a tribe not in the context) in an error log only.
                string log;
                try
                {
                    // Runs the effect and returns the engine log written while it ran, which is
                    // checked next. A non-argument exception means a value named nothing the
                    // effect could find.
                    log = EngineLogOf(() => effect.Execute(context));
                }
                catch (Exception e) when (!(e is ArgumentException))
                {
                    // A value that names nothing (a resource, a perk) throws in the effect.
                    throw new ArgumentException($"{effect.Target}.{effect.EffectType} {string.Join(" ", effect.Values)} failed: {e.GetType().Name}: {e.Message}");
                }
                // A refusal appears only as "Error: " in that log, so such a log becomes the
                // failure message. Otherwise the log goes to standard error and a summary, with
                // the city flags after the effect, goes to standard output.
                if (log.Contains("Error: "))
                {
                    throw new ArgumentException(log.Trim());
                }
                Console.Error.Write(log);
                Console.WriteLine($"ran {effect.Target}.{effect.EffectType} {string.Join(" ", effect.Values)}; city flags: "
                    + string.Join(" ", Game.GameManager.FlagsController().GetCityFlags));
                return;
            }

            // Text before the first '|' holds the conditions and text after it holds the
            // dependencies. Anything after a second '|' is ignored.
            string[] parts = Rest(words, 2).Split('|');
            // Conditions are separated by ';', trimmed, and empty pieces dropped before indexing.
            // The index is therefore the position among non-empty pieces: "a; ;b" gives indices 0
            // and 1.
            List<PCConditionDescription> conditions = parts[0].Split(';').Select(text => text.Trim()).Where(text => text.Length > 0)
                .Select((text, i) => new PCConditionDescription(text, i)).ToList();
            foreach (PCConditionDescription condition in conditions)
            {
                // Every condition must bind to an implementation before anything is checked, so
                // one unknown condition aborts the whole check.
                RuleTypes.Bind(conditionManager, effectManager, condition);
                if (condition.Condition == null)
                {
                    throw new ArgumentException($"no condition {condition.Target}.{condition.ConditionType}");
                }
            }
            // Without a '|' the dependencies are null and the plain check is used.
            string dependencies = parts.Length > 1 ? parts[1].Trim() : null;
            bool result;
            try
            {
                // Validates the dependency formula against the number of conditions before
                // evaluating it. Non-argument failures from validation or evaluation are rewrapped
                // with the expected range C1..Cn.
                PCConditionManager.CheckIfDependenciesIsCorrect(dependencies, conditions.Count, "rule check");
                result = dependencies == null
                    ? conditionManager.CheckConditions(conditions, null, context)
                    : conditionManager.CheckConditionsAndSetContext(conditions, dependencies, context, out _);
            }
            catch (Exception e) when (!(e is ArgumentException))
            {
                throw new ArgumentException($"dependencies '{dependencies}' are not a formula over C1..C{conditions.Count}: {e.Message}");
            }
            // Each condition is checked again on its own for the printout, so the per-condition
            // values appear before the combined result. Example: two conditions print their
            // id=True and id=False, then the dependencies if given, then -> and the result.
            Console.WriteLine(string.Join(", ", conditions.Select(c => $"{c.Id}={c.CheckCondition(context)}"))
                + (dependencies == null ? "" : $", {dependencies}") + $" -> {result}");
        }

        /// <summary>
        /// formula &lt;id&gt; [name=value...]: the formula as the formula manager expands it, and its value.
        /// </summary>
        private void Formula(string[] words)
        {
            if (words.Length < 2)
            {
                throw new ArgumentException("usage: formula <id> [name=value...]");
            }
            PCFormulaManager formulas = Get<PCFormulaManager>();
            // For an unknown id, the message starts with whatever TryGetFormula returns for it,
            // followed by every known id.
            if (!formulas.Formulas.dataArray.Any(row => row.ID == words[1]))
            {
                throw new ArgumentException(formulas.TryGetFormula(words[1]) + $" (known: {string.Join(", ", formulas.Formulas.dataArray.Select(row => row.ID))})");
            }
            string formula = formulas.TryGetFormula(words[1]);
            // Variable names are matched without regard to case. A repeated name keeps its last
            // value, so x=1 X=2 sets x to 2.
            Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in words.Skip(2))
            {
                string[] nameValue = pair.Split('=');
                // Each argument needs exactly one '=' and a number in invariant culture: "t=1.5"
                // is accepted, while "t=1,5" and "a=b=1" are rejected.
                if (nameValue.Length != 2 || !double.TryParse(nameValue[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                {
                    throw new ArgumentException($"'{pair}' is not name=number");
                }
                variables[nameValue[0]] = value;
            }
            object result;
            try
            {
                // The expanded formula text is evaluated by the condition manager's default calc
                // engine with the variables as boxed doubles.
                result = Get<PCConditionManager>().EvaluateDefaultCalcEngine(variables, formula);
            }
            catch (Exception e) when (!(e is ArgumentException))
            {
                throw new ArgumentException($"formula {words[1]} = {formula} cannot be evaluated: {e.Message}");
            }
            Console.WriteLine($"formula {words[1]} = {formula} = {Convert.ToString(result, CultureInfo.InvariantCulture)}");
        }

        /// <summary>
        /// research &lt;perk&gt;: the perk bought as the tech tree screen buys it.
        /// </summary>
        private void Research(string[] words)
        {
            // Takes exactly one perk id.
            if (words.Length != 2)
            {
                throw new ArgumentException("usage: research <perk>");
            }
            PCTechTreeManager techTree = Get<PCTechTreeManager>();
            PCTechTreePerk perk = techTree.GetPerkById(words[1]) ?? throw new ArgumentException($"no perk '{words[1]}'");
            PCResource currency = techTree.GetTechTreeCurrencyResource();
            // Buys through the same purchase path as the screen. On refusal the reason is rebuilt
            // by testing, in order: purchasable, already unlocked, parent perks, skills. The first
            // test that fails gives the reason, and when all pass the cost is assumed to exceed
            // the currency.
            if (!perk.TryUnlock(isPurchase: true))
            {
                string why = !perk.IsPurchasable ? "it cannot be bought"
                    : !perk.IsLocked() ? "it is unlocked already"
                    : !perk.ParentPerksConditionFulfilled() ? "its parent perks are locked: " + string.Join(" ", perk.GetParentPerksIDs())
                    : !perk.SkillsConditionFulfilled() ? "its skills are missing"
                    : $"it costs {perk.GetCost()} and there is {currency.GetResourceValue()}";
                throw new ArgumentException($"cannot research {words[1]}: {why}");
            }
            // The cost and the currency are read after the purchase, so the amount shown is what
            // remains.
            Console.WriteLine($"researched {words[1]} for {perk.GetCost()}: unlocked {techTree.IsPerkUnlocked(words[1])}, {currency.GetId()} left {currency.GetResourceValue()}");
        }

        /// <summary>
        /// law pass|suspend|restore &lt;law&gt; [tribe...]: a law passed (city-wide, or for the tribes
        /// named), suspended or restored as the law screen does it.
        /// </summary>
        private void Law(string[] words)
        {
            // Takes the action, then the law, then any number of tribe ids.
            if (words.Length < 3 || !new[] { "pass", "suspend", "restore" }.Contains(words[1]))
            {
                throw new ArgumentException("usage: law pass|suspend|restore <law> [tribe...]");
            }
            PCLawManager laws = Get<PCLawManager>();
            if (!laws.TryGetLawById(words[2], out PCLaw law))
            {
                throw new ArgumentException($"no law '{words[2]}'");
            }
            PCCitizenManager citizens = Game.Container.Resolve<PCCitizenManager>();
            // Every word after the law must name a tribe. One unknown id aborts before the law is
            // touched.
            List<PCCitizenTribe> tribes = words.Skip(3).Select(id => citizens.TryGetTribeById(id, out PCCitizenTribe tribe)
                ? tribe : throw new ArgumentException($"no tribe '{id}'")).ToList();
            string reason = null;
            bool done;
            switch (words[1])
            {
                case "pass":
                    // With tribes, the law is set for those tribes; with none, it is established
                    // city-wide.
                    done = tribes.Count > 0 ? law.TrySetLawForSelectedTribes(tribes, out _) : law.TryToEstablish();
                    // When the tribe selection itself is invalid, the reason depends on the law's
                    // kind: per-tribe laws report their allowed count range, other laws report
                    // that they are city-wide.
                    if (!done && tribes.Count > 0 && !law.CanSelectTribes(tribes))
                    {
                        reason = law.IsPerTribe ? $"choose {law.MinTribesCountToSelect()} to {law.GetMaxTribesCountToSelect()} tribes" : "it is a city-wide law";
                    }
                    else if (!done)
                    {
                        // Otherwise the law's own establishment check supplies the reason, which
                        // can stay null and fall through to the generic message.
                        law.CanBeEstablished(out reason, tribes.Count > 0 ? tribes : null);
                    }
                    break;
                case "suspend":
                    // Passing null instead of an empty list means the whole law rather than no
                    // tribes.
                    done = law.TrySuspend(tribes.Count > 0 ? tribes : null);
                    if (!done)
                    {
                        law.CanSuspend(out reason);
                    }
                    break;
                default:
                    done = law.TryRetrieve(tribes.Count > 0 ? tribes : null);
                    // A reason is built only when CanRetrieve also refuses. If it allows retrieval
                    // although TryRetrieve failed, reason stays null and the generic message is
                    // used.
                    if (!done && !law.CanRetrieve(out List<string> reasons))
                    {
                        // Reasons listed by the law take precedence; otherwise the law is either
                        // not suspended or blocked by an excluding law.
                        reason = reasons.Count > 0 ? string.Join("; ", reasons) : !law.IsSuspended ? "it is not suspended" : "an excluding law is in force";
                    }
                    break;
            }
            if (!done)
            {
                // Every refusal ends here, with the generic text when no reason was found.
                throw new ArgumentException($"cannot {words[1]} {words[2]}: {reason ?? "the law screen refuses it"}");
            }
            // The state after the change, with the manager's cooldown and the current influence.
            Console.WriteLine($"law {words[2]}: in force {law.IsLawInForce}, suspended {law.IsSuspended}, cooldown {laws.GetState().Cooldown}"
                + $", influence {citizens.InfluenceManager.Influence}");
        }

        /// <summary>
        /// event &lt;hub&gt;: the event fired now, with its choices.
        /// </summary>
        private void Event(string[] words)
        {
            if (words.Length != 2)
            {
                throw new ArgumentException("usage: event <hub>");
            }
            PCGameEventsManagerState events = Get<PCGameEventsManager>().GetState();
            PCGameEventInstance instance = events.GetEventByID(words[1]) ?? throw new ArgumentException($"no event '{words[1]}'");
            // Forcing activation can fail; the results dictionary explains why and may be null, in
            // which case the message lists nothing.
            if (!events.TryForceEventActivation(instance, out IReadOnlyDictionary<string, object> results))
            {
                throw new ArgumentException($"event {words[1]} cannot start now: " + string.Join(", ", (results ?? new Dictionary<string, object>()).Select(pair => $"{pair.Key} {pair.Value}")));
            }
            // One frame lets the selection controller take up the activated event before it is
            // read.
            Game.RunFrames(1);
            PCGameEventInstance current = events.GameEventsSelectionController.CurrentEvent;
            // Choices are listed only when this event became the current one, each marked when its
            // availability is false. Any other outcome is printed as queued.
            Console.WriteLine(current == instance
                ? $"event {words[1]} is on; choices: " + string.Join(", ", instance.ChoicesAvailability.Select(c => $"{c.Key.Data.ID}{(c.Value ? "" : " (unavailable)")}"))
                : $"event {words[1]} is queued");
        }

        /// <summary>
        /// choose &lt;choice&gt;: the choice answered on the current event.
        /// </summary>
        private void Choose(string[] words)
        {
            if (words.Length != 2)
            {
                throw new ArgumentException("usage: choose <choice>");
            }
            PCGameEventsManagerState events = Get<PCGameEventsManager>().GetState();
            // A choice needs an event on screen.
            PCGameEventInstance current = events.GameEventsSelectionController.CurrentEvent ?? throw new ArgumentException("no event is on");
            // Looks the choice up by its data ID among the current event's choices and takes the
            // first match.
            PCGameEventChoiceAsset choice = current.ChoicesAvailability.Keys.FirstOrDefault(c => c.Data.ID == words[1])
                ?? throw new ArgumentException($"event {current.HubAsset.Data.ID} has no choice '{words[1]}'");
            if (!current.ChoicesAvailability[choice])
            {
                throw new ArgumentException($"choice {words[1]} is unavailable (its conditions fail)");
            }
            // Selecting can end the event or change the chapter, so both are read back afterwards.
            current.SelectChoice(choice);
            PCStoryChapterInstance chapter = Game.Container.Resolve<PCStoryChaptersManager>().GetState().CurrentChapter;
            Console.WriteLine($"chose {words[1]}: event on {events.GameEventsSelectionController.CurrentEvent?.HubAsset.Data.ID ?? "none"}"
                + $", chapter {chapter?.ID ?? "none"}, city flags: {string.Join(" ", Game.GameManager.FlagsController().GetCityFlags)}");
        }

        /// <summary>
        /// crisis start|stop &lt;crisis&gt; | crisis countdown &lt;crisis&gt; &lt;ticks&gt;.
        /// </summary>
        private void Crisis(string[] words)
        {
            // && binds tighter than ||, so countdown needs exactly four words, while start and
            // stop need at least three and ignore any extra words.
            if (words.Length < 3 || !(words[1] == "start" || words[1] == "stop" || words[1] == "countdown" && words.Length == 4))
            {
                throw new ArgumentException("usage: crisis start|stop <crisis> | crisis countdown <crisis> <ticks>");
            }
            PCGameEventsManagerState events = Get<PCGameEventsManager>().GetState();
            // The id must be one of the crisis assets; that check gives the only meaning to the
            // word beyond its use as a city flag.
            if (!Get<PCGameEventsManager>().CrisesAssetSet.GetAssets().Any(crisis => crisis.Data.ID == words[2]))
            {
                throw new ArgumentException($"no crisis '{words[2]}'");
            }
            PCGameEventsFlagsController flags = Game.GameManager.FlagsController();
            if (words[1] == "start")
            {
                // Starting and stopping work purely through a city flag named after the crisis id.
                flags.AddCityFlag(words[2]);
            }
            else if (words[1] == "stop")
            {
                flags.RemoveCityFlag(words[2]);
            }
            else
            {
                // The tick count is parsed from the fourth word and handed to the state's
                // countdown.
                events.CountdownToCrisis(words[2], ParseCount(words[3]));
            }
            // AnyCrisisActive covers every crisis, not only the one named.
            Console.WriteLine($"crisis {words[2]}: active {events.AnyCrisisActive()}, city flags: {string.Join(" ", flags.GetCityFlags)}");
        }

        /// <summary>
        /// trait add|remove &lt;trait&gt;: an event's trait gained or lost by the city.
        /// </summary>
        private void Trait(string[] words)
        {
            if (words.Length != 3 || (words[1] != "add" && words[1] != "remove"))
            {
                throw new ArgumentException("usage: trait add|remove <trait>");
            }
            PCTraitsManager traits = Get<PCTraitsManager>();
            // The id is validated against known traits before the holder is changed.
            if (!traits.TryGetTraitById(words[2], out PCTrait trait))
            {
                throw new ArgumentException($"no trait '{words[2]}'");
            }
            // Adding records "host" as the trait's source. Both calls return null when nothing
            // changed, which the next check turns into an already on or not on message.
            PCTraitInstance instance = words[1] == "add"
                ? traits.TraitsHolder.AddEventTrait(words[2], "host")
                : traits.TraitsHolder.RemoveEventTrait(words[2]);
            if (instance == null)
            {
                throw new ArgumentException(words[1] == "add" ? $"trait {words[2]} is on already" : $"trait {words[2]} is not on");
            }
            // Lists only trait ids with at least one activated instance, printed as idxcount. A
            // trait that modifies modes also prints the production points of each affected mode.
            Console.WriteLine($"trait {words[2]}: on {traits.TraitsHolder.HasEventTrait(words[2])}, active {instance.IsActivated}; active traits: "
                + string.Join(", ", traits.GetActivatedTraits().Where(pair => pair.Value.Count > 0).Select(pair => $"{pair.Key}x{pair.Value.Count}"))
                + (instance is PCTraitInstanceModifyModeFeature modeTrait ? "; production points: " + string.Join(" ", modeTrait.GetAffectedModes().Select(mode => $"{mode.Asset.Data.ID}={mode.GetProductionPoints()}")) : ""));
        }

        /// <summary>
        /// quest &lt;quest&gt;: the quest started (its starting event comes on), or its state.
        /// </summary>
        private void Quest(string[] words)
        {
            if (words.Length != 2)
            {
                throw new ArgumentException("usage: quest <quest>");
            }
            PCQuestManagerState quests = Get<PCQuestManager>().GetState();
            // The first quest whose asset ID matches is used.
            PCQuest quest = quests.Quests.FirstOrDefault(q => q.Asset.Data.ID == words[1]) ?? throw new ArgumentException($"no quest '{words[1]}'");
            // Only an Available quest is started; a quest in any other state just has its state
            // reported.
            if (quest.State == PCQuest.EQuestState.Available && !quest.TryStartQuest())
            {
                throw new ArgumentException($"quest {words[1]} cannot start (its starting conditions fail)");
            }
            // One frame lets the quest's starting event come on before the state is read.
            Game.RunFrames(1);
            // Counts the running instances that belong to this quest and checks its id in both the
            // succeeded and the failed lists.
            Console.WriteLine($"quest {words[1]}: {quest.State}, running {quests.ActiveQuestInstances.Count(q => q.Quest == quest)}"
                + $", succeeded {quests.QuestsSucceed.Contains(words[1])}, failed {quests.QuestsFailed.Contains(words[1])}"
                + $", event on {Get<PCGameEventsManager>().GetState().GameEventsSelectionController.CurrentEvent?.HubAsset.Data.ID ?? "none"}");
        }

        /// <summary>
        /// text &lt;sequence&gt;: the content units of a sequence whose conditions hold, as the event
        /// screens show them.
        /// </summary>
        private void Text(string[] words)
        {
            if (words.Length != 2)
            {
                throw new ArgumentException("usage: text <sequence>");
            }
            // An empty result is reported as no content for the sequence.
            string text = Get<PC.ContentUnit.PCContentUnitManager>().GetState().ContentForId(words[1]);
            Console.WriteLine(text.Length > 0 ? $"text {words[1]}: {text}" : $"no content for sequence '{words[1]}'");
        }

        /// <summary>
        /// tokens: the tokens each citizen collected while scavenging and how they were resolved on
        /// return, as the game keeps them.
        /// </summary>
        private void Tokens(string[] words)
        {
            // Only citizens with collected tokens or recorded resolutions are listed. Each
            // resolution prints executed for true and skipped for false.
            List<string> lines = Get<PCCitizenManager>().GetState().Citizens.Where(citizen => citizen.TokensController.GetTokens().Count > 0 || citizen.TokensController.TokenExecutionState.Count > 0)
                .Select(citizen => $"citizen {citizen.ID} collected {string.Join(" ", citizen.TokensController.GetTokens().Select(token => token.GetId()))}; resolved: "
                    + string.Join(", ", citizen.TokensController.TokenExecutionState.Select(pair => $"{pair.Key.GetId()}={(pair.Value ? "executed" : "skipped")}"))).ToList();
            // One line per citizen, or a single line when none qualify.
            Console.WriteLine(lines.Count > 0 ? string.Join("\n", lines) : "no citizen has collected a token");
        }

        /// <summary>
        /// stats: each statistic's average over the game so far (time-weighted) and its value now.
        /// </summary>
        private void Stats(string[] words)
        {
            // Get also performs the readiness check before the statistics manager is read.
            PC.Statistics.PCStatisticsManager statistics = Get<PCGameManager>().StatisticsManager();
            float unrestNow = Game.Container.Resolve<PCCitizenManager>().GetCurrentAverageUnrest();
            // Every statistic type is listed with its average formatted to at most two decimals in
            // invariant culture: 3.456 prints 3.46 and 2 prints 2. Only Unrest also shows the
            // citizens' current average, and the current tick is appended once at the end.
            Console.WriteLine(string.Join(", ", Enum.GetValues(typeof(PC.Statistics.PCStatisticsManager.StatusticValueType))
                .Cast<PC.Statistics.PCStatisticsManager.StatusticValueType>()
                .Select(type => $"{type}: average {statistics.GetAvarageValue(type).ToString("0.##", CultureInfo.InvariantCulture)}"
                    + (type == PC.Statistics.PCStatisticsManager.StatusticValueType.Unrest ? $", now {unrestNow.ToString("0.##", CultureInfo.InvariantCulture)}" : "")))
                + $" (tick {Game.Container.Resolve<PC.ITimeManager>().CurrentTick})");
        }

        /// <summary>
        /// advice event &lt;hub&gt; | advice law &lt;law&gt;: what the tribe leaders advise on it, as the
        /// event and law screens show it.
        /// </summary>
        private void Advice(string[] words)
        {
            if (words.Length != 3 || (words[1] != "event" && words[1] != "law"))
            {
                throw new ArgumentException("usage: advice event <hub> | advice law <law>");
            }
            List<(PCCitizenLeader, PCCitizenLeader.Advice)> advices;
            if (words[1] == "event")
            {
                PCGameEventInstance instance = Get<PCGameEventsManager>().GetState().GetEventByID(words[2]) ?? throw new ArgumentException($"no event '{words[2]}'");
                // Event advice comes as the event's best advice per tribe leader.
                advices = instance.GetBestAdvicesByTribeLeader();
            }
            else
            {
                if (!Get<PCLawManager>().TryGetLawById(words[2], out PCLaw law))
                {
                    throw new ArgumentException($"no law '{words[2]}'");
                }
                // Law advice comes from the leader of every active tribe. Each advice is paired
                // with the leader who gave it, so a leader with no advice adds no line and one
                // with several adds several.
                advices = Game.Container.Resolve<PCCitizenManager>().GetActiveTribes().Select(tribe => tribe.TribeLeader)
                    .SelectMany(leader => leader.GiveAdvicesAboutLaw(law), (leader, advice) => (leader, advice)).ToList();
            }
            // One line per advice: leader id, advice level, then its text.
            Console.WriteLine(advices.Count == 0 ? $"no leader advises on {words[2]}"
                : string.Join("\n", advices.Select(pair => $"{pair.Item1.GetId()} ({pair.Item2.Level}): {pair.Item2.Text}")));
        }

        /// <summary>
        /// logs &lt;key...&gt;: the daily logs' rows (one a cycle) for the keys; logs help lists them.
        /// </summary>
        private void Logs(string[] words)
        {
            if (words.Length < 2)
            {
                throw new ArgumentException("usage: logs <key...> | logs help");
            }
            // Called only for the readiness check; the manager it returns is discarded.
            Get<PCGameManager>();
            // Every word after logs is passed as a key to the daily logs manager, including help,
            // which the manager handles itself.
            Console.WriteLine(Game.GameManager.DailyLogsManager().GetLogs(words.Skip(1).ToList()));
        }
    }
}
