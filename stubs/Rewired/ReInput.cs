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
            private readonly List<Action<Controller>> LastActiveControllerChangedDelegates = new List<Action<Controller>>();

            public void AddLastActiveControllerChangedDelegate(Action<Controller> callback)
            {
                if (callback != null && !LastActiveControllerChangedDelegates.Contains(callback))
                {
                    LastActiveControllerChangedDelegates.Add(callback);
                }
            }

            /// <summary>For a host: tells the listeners that the player switched to a controller of the given type.</summary>
            public void SetLastActiveController(ControllerType type)
            {
                Controller controller = new Controller(type);
                foreach (Action<Controller> callback in LastActiveControllerChangedDelegates.ToArray())
                {
                    callback(controller);
                }
            }
        }
    }
}
