// Stand-in for Facepunch.Steamworks' SteamClient (Steamworks): Steam runs only when the STEAM_STANDIN_USER setting names the signed-in user's id; otherwise Init fails as it does without a Steam client.
using System;

namespace Steamworks
{
    public static class SteamClient
    {
        /// <summary>
        /// Environment variable holding the SteamId of the user signed in to the Steam stand-in.
        /// </summary>
        public const string UserSetting = "STEAM_STANDIN_USER";

        private static SteamId User;

        public static bool IsValid { get; private set; }

        /// <summary>The signed-in user; the empty id when Steam is not running.</summary>
        public static SteamId SteamId
        {
            get { return IsValid ? User : default; }
        }

        public static void Init(uint appid, bool asyncCallbacks)
        {
            IsValid = false;
            string user = Environment.GetEnvironmentVariable(UserSetting);
            if (string.IsNullOrEmpty(user) || !ulong.TryParse(user, out ulong id))
            {
                throw new Exception($"Steam is not running, so the Steam client for app {appid} cannot start.");
            }
            User = new SteamId { Value = id };
            IsValid = true;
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
