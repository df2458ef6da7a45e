// Stand-in for Rewired's ReInput (Rewired): the entry point to the players and controllers; no device is read, a host feeds the players.
using System;
using System.Collections.Generic;

namespace Rewired
{
    public static class ReInput
    {
        public static PlayerHelper players { get; } = new PlayerHelper();

        public static ControllerHelper controllers { get; } = new ControllerHelper();

        /// <summary>Raised where Rewired polls its input sources; the stand-in has none, so it is never raised.</summary>
        public static event Action InputSourceUpdateEvent;

        public class PlayerHelper
        {
            private readonly List<Player> PlayerList = new List<Player> { new Player() };

            public IList<Player> Players
            {
                get { return PlayerList; }
            }
        }

        public class ControllerHelper
        {
            /// <summary>No device is attached, so no controller ever becomes the last active one.</summary>
            public void AddLastActiveControllerChangedDelegate(Action<Controller> callback)
            {
            }
        }
    }
}
