/*
 * Static helpers around the Steamworks client: initialising it once, shutting it down and locating
 * the workshop content folder for AppId. Initialisation errors are logged as warnings and
 * swallowed, so callers see failure only through SteamClient.IsValid.
 */
using System;
using System.IO;
using Steamworks;
using UnityEngine;

namespace PC.Utils
{
    public static class SteamHandler
    {
        private const int AppId = 0;

        public const string WorkshopLegalAgreementURL =
            "https://steamcommunity.com/sharedfiles/workshoplegalagreement";

        public const string WorkshopModURL = "https://steamcommunity.com/workshop/filedetails/?id=";

        public static void InitializeClient()
        {
            const string methodName = nameof(InitializeClient);

            // A client that is already initialised is left untouched, so repeated calls do
            // nothing.
            if (SteamClient.IsValid)
            {
                return;
            }

            try
            {
                SteamClient.Init(AppId, true);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[{nameof(SteamHandler)}.{methodName}] {e}");
                return;
            }

            Debug.Log($"[{nameof(SteamHandler)}.{methodName}] Steam client is initialized.");
        }

        public static void ShutdownClient()
        {
            const string methodName = nameof(ShutdownClient);

            if (!SteamClient.IsValid)
            {
                return;
            }

            SteamClient.Shutdown();

            Debug.Log($"[{nameof(SteamHandler)}.{methodName}] Steam client is shutdown.");
        }

        public static string GetAppsWorkshopRootFolderPath()
        {
            if (!SteamClient.IsValid)
            {
                // Returns an empty string rather than throwing when the client is not running.
                return string.Empty;
            }

            var appInstallDir = Steamworks.SteamApps.AppInstallDir(default);
            // Cuts the install path just after "steamapps" (9 characters), which is found
            // case-insensitively but cut from the original string. It then appends workshop,
            // content and the AppId, so D:/Steam/steamapps/common/Game becomes
            // D:/Steam/steamapps/workshop/content/<AppId>.
            return Path.Combine(Path.Combine(
                    Path.Combine(
                        appInstallDir.Substring(0,
                            appInstallDir.ToLowerInvariant().IndexOf("steamapps") + 9)
                        , "workshop")
                    , "content"), AppId.ToString());
        }
    }
}
