using System;
using System.IO;
using Host;
using PC.TerrainGrid;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PC.Tests
{
    /// <summary>
    /// One new game on a generated map, as the host runs it, with a stand-in data folder of its own;
    /// the test classes' fixtures derive from it and drive it by the host's commands.
    /// </summary>
    public class TestGame : IDisposable
    {
        private readonly string StandInData;

        public Game Game { get; }

        public Commands Commands { get; }

        public TestGame() : this(null)
        {
        }

        /// <summary>
        /// beforeBoot is given the stand-in data folder, to set up further stand-ins before the game boots.
        /// </summary>
        protected TestGame(Action<string> beforeBoot)
        {
            StandInData = Path.Combine(Path.GetTempPath(), "pc-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("UNITY_STANDIN_DATA", StandInData);
            beforeBoot?.Invoke(StandInData);
            Game = Game.Boot();
            Commands = new Commands(Game);
            PrepareMap();
            Game.NewGame(Game.FindRuleset("Default"), 1234);
        }

        /// <summary>
        /// Before the map is generated: a fixture may give the map squares' terrain its shape (its own process only).
        /// </summary>
        protected virtual void PrepareMap()
        {
        }

        /// <summary>
        /// Whether Run returns the engine's warnings and errors too.
        /// </summary>
        protected bool RunShowsErrors { get; init; }

        public T Resolve<T>() => Game.Container.Resolve<T>();

        public PCResourceManager Resources => Resolve<PCResourceManager>();

        public PCTerrainGridTile Tile(int x, int y) => PCTerrainGridController.Instance.GetTile(x, y);

        /// <summary>
        /// Places a building, built at once, as the map's start does.
        /// </summary>
        public void Place(string buildingId, int x, int y)
        {
            Resolve<PCBuildingManager>().TryGetBuilding(buildingId, out PCBuilding building);
            PCTerrainGridController.Instance.WorldObjectController.CreateNewStructureAtTile(building, Tile(x, y),
                instantBuild: true, checkRegionAvailability: false);
        }

        /// <summary>
        /// Runs the game step frames at a time until done holds or maxFrames have run; returns whether it holds.
        /// </summary>
        public bool RunUntil(Func<bool> done, int maxFrames, int step = 60)
        {
            for (int frames = 0; frames < maxFrames && !done(); frames += step)
            {
                Game.RunFrames(step);
            }
            return done();
        }

        /// <summary>
        /// Runs a command; returns what it printed.
        /// </summary>
        public string Run(string line)
        {
            TextWriter console = Console.Out;
            TextWriter errors = Console.Error;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            if (RunShowsErrors)
            {
                Console.SetError(output);
            }
            try
            {
                Assert.True(Commands.Run(line));
            }
            finally
            {
                Console.SetOut(console);
                Console.SetError(errors);
            }
            return output.ToString();
        }

        /// <summary>
        /// Runs the commands one after another, as typed.
        /// </summary>
        public void RunAll(params string[] lines)
        {
            foreach (string line in lines)
            {
                Run(line);
            }
        }

        public virtual void Dispose()
        {
            // No Game.Quit(): the engine's quit message is once a process, and later games in this test run would stall.
            Environment.SetEnvironmentVariable("UNITY_STANDIN_DATA", null);
            if (Directory.Exists(StandInData))
            {
                Directory.Delete(StandInData, true);
            }
        }
    }
}
