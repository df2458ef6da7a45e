// Stand-in for Facepunch.Steamworks' SteamClient (Steamworks): Steam is never running here, so Init fails as it does without a Steam client and no user is signed in.
using System;

namespace Steamworks
{
    public static class SteamClient
    {
        public static bool IsValid { get; private set; }

        /// <summary>The signed-in user; nobody is signed in, so this is the empty id.</summary>
        public static SteamId SteamId
        {
            get { return default; }
        }

        public static void Init(uint appid, bool asyncCallbacks)
        {
            IsValid = false;
            throw new Exception($"Steam is not running, so the Steam client for app {appid} cannot start.");
        }

        public static void Shutdown()
        {
            IsValid = false;
        }

        public static void RunCallbacks()
        {
        }
    }
}
