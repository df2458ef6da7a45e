using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PC.LevelGenerator;

namespace Host
{
    /// <summary>
    /// The typed commands, each passed to the call that the game's screens make.
    /// </summary>
    public partial class Commands
    {
        private const string Usage = "new <ruleset> <seed> [scenario], tick <frames>, status, save <name>, load <name>, quit";

        private readonly Game Game;

        /// <summary>
        /// The commands of each job, by name; each job's file adds its own.
        /// </summary>
        private readonly Dictionary<string, Action<string[]>> JobCommands = new Dictionary<string, Action<string[]>>();

        public Commands(Game game)
        {
            Game = game;
            AddBuildingCommands();
            AddLogisticsCommands();
            AddCitizenCommands();
            AddProgressionCommands();
            AddServiceCommands();
            AddExplorationCommands();
            AddExpeditionCommands();
        }

        partial void AddBuildingCommands();
        partial void AddLogisticsCommands();
        partial void AddCitizenCommands();
        partial void AddProgressionCommands();
        partial void AddServiceCommands();
        partial void AddExplorationCommands();
        partial void AddExpeditionCommands();

        /// <summary>
        /// Runs one command line; false ends the program. A wrong command prints why.
        /// </summary>
        public bool Run(string line)
        {
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return true;
            }
            try
            {
                switch (words[0])
                {
                    case "new":
                        New(words);
                        break;
                    case "tick":
                        Game.RunFrames(words.Length == 2 ? ParseCount(words[1]) : throw new ArgumentException("usage: tick <frames>"));
                        Console.WriteLine($"ticked {words[1]} frames");
                        break;
                    case "status":
                        Console.WriteLine(Game.GameManager.IsGameReadyToPlay() ? Game.Status() : "no game is running");
                        break;
                    case "save":
                        Save(words.Length == 2 ? words[1] : throw new ArgumentException("usage: save <name>"));
                        break;
                    case "load":
                        Load(words.Length >= 2 ? string.Join(" ", words.Skip(1)) : throw new ArgumentException("usage: load <name>"));
                        break;
                    case "quit":
                        return false;
                    default:
                        if (JobCommands.TryGetValue(words[0], out Action<string[]> jobCommand))
                        {
                            jobCommand(words);
                            break;
                        }
                        Console.WriteLine($"unknown command '{words[0]}' ({Usage}, {string.Join(", ", JobCommands.Keys)})");
                        break;
                }
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is Newtonsoft.Json.JsonException)
            {
                // The last two are a cut save's, whose meta the game reads for quicksave, quickload and autosave
                // as it lists every save (see RunMetaCommand): the game's reason is printed and the game goes on.
                Console.WriteLine(e.Message);
            }
            return true;
        }

        /// <summary>
        /// Runs a game call and returns the warnings and errors that the engine logged meanwhile, instead of printing them:
        /// where the game answers only in its log, the host prints that answer.
        /// </summary>
        private static string EngineLogOf(Action call)
        {
            TextWriter errors = Console.Error;
            StringWriter log = new StringWriter();
            Console.SetError(log);
            try
            {
                call();
            }
            finally
            {
                Console.SetError(errors);
            }
            return log.ToString();
        }

        private static int ParseCount(string text)
        {
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) || value < 0)
            {
                throw new ArgumentException($"'{text}' is not a count");
            }
            return value;
        }

        private void New(string[] words)
        {
            if (words.Length < 3 || words.Length > 4)
            {
                throw new ArgumentException("usage: new <ruleset> <seed> [scenario]");
            }
            PCMapRulesetAsset ruleset = Game.FindRuleset(words[1]);
            if (ruleset == null)
            {
                throw new ArgumentException($"no map ruleset '{words[1]}' (known: {string.Join(", ", Game.RulesetIds())})");
            }
            if (!int.TryParse(words[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int seed))
            {
                throw new ArgumentException($"'{words[2]}' is not a seed");
            }
            Game.NewGame(ruleset, seed, words.Length == 4 ? words[3] : null);
            Console.WriteLine(Game.GameManager.IsGameReadyToPlay()
                ? $"new game: ruleset {ruleset.Data.ID}, seed {Game.GameManager.GetSeed()}, {Game.MapSquares().Count} map squares: "
                  + string.Join(" ", Game.MapSquares().Select(s => $"{s.MapSquareID}@{s.Position.x:0},{s.Position.z:0}"))
                : "the game did not start");
        }

        private void Save(string name)
        {
            if (!Game.GameManager.CanSave())
            {
                throw new ArgumentException("cannot save now (no game is running, or a save is being written)");
            }
            Game.SaveGame(name);
            Console.WriteLine($"saved {name}");
        }

        private void Load(string name)
        {
            if (!Game.GameManager.IsSaveExist(name))
            {
                throw new ArgumentException($"no save '{name}'");
            }
            if (!Game.GameManager.CanLoad())
            {
                throw new ArgumentException("cannot load now (a save is being written or a game is loading)");
            }
            // The load screen lists only the saves whose meta it reads.
            ReadMeta(name);
            Console.WriteLine(Game.LoadGame(name) ? $"loaded {name}" : $"could not load {name}");
        }
    }
}
