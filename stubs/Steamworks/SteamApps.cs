// Stand-in for Facepunch.Steamworks' SteamApps (Steamworks): the install folder comes from the STEAM_STANDIN_WORKSHOP setting instead of a Steam client.
using System;
using System.IO;

namespace Steamworks
{
    public static class SteamApps
    {
        /// <summary>
        /// Environment variable naming the Steam library folder (the one called "steamapps")
        /// whose workshop/content folder holds the workshop items.
        /// </summary>
        public const string WorkshopSetting = "STEAM_STANDIN_WORKSHOP";

        /// <summary>
        /// The app's folder under common/ in the library the setting names, or an empty string
        /// when the setting is not given.
        /// </summary>
        public static string AppInstallDir(uint appid)
        {
            string library = Environment.GetEnvironmentVariable(WorkshopSetting);
            if (string.IsNullOrEmpty(library))
            {
                return string.Empty;
            }
            return Path.Combine(library, "common", appid.ToString());
        }
    }
}
