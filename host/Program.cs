using System;

namespace Host
{
    /// <summary>
    /// Boots the game (content and game scene) and hands the typed commands to it, one a line.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Game game = Game.Boot();
            Commands commands = new Commands(game);
            string line;
            while ((line = Console.ReadLine()) != null && commands.Run(line))
            {
            }
            game.Quit();
        }
    }
}
