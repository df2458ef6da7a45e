/*
 * Static helpers for display settings. They list supported resolutions, save and read the chosen
 * resolution and window mode in user prefs, apply them to Screen, and reset saved values to the
 * current screen state. Resolutions are stored as a formatted string and window modes as an int.
 * Reads match the saved string against the supported list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;

namespace PC.Video
{
    public static class PCVideoManager
    {
        public static event Action WindowModeChanged;
        /// <summary>
        /// Refresh rate is dropped, so modes that differ only in Hz compare equal and Distinct
        /// keeps one of them. Results are sorted by pixel count, so 2560x1440 comes before
        /// 1920x1080.
        /// </summary>
        public static List<Resolution> GetSupportedResolutions()
        {
            //clean up the select to get rid of hz
            return Screen.resolutions.Select(r => new Resolution { width = r.width, height = r.height })
                .Distinct()
                .OrderByDescending(x => x.width * x.height).ToList();
        }

        public static List<FullScreenMode> GetWindowModesPC()
        {
            return new List<FullScreenMode>
            {
                FullScreenMode.Windowed,
                FullScreenMode.FullScreenWindow,
                FullScreenMode.ExclusiveFullScreen
            };
        }

        public static Resolution GetCurrentResolution()
        {
            var resolutions = GetSupportedResolutions();
            if (VMUserPrefsManager.HasKey<string>(PCUserPrefsKeys.VideoGroupResolutionKey))
            {
                var resolutionValueFromPrefs = VMUserPrefsManager.GetValue(PCUserPrefsKeys.VideoGroupResolutionKey);
                foreach (var resolution in resolutions)
                {
                    var resolutionValueFromList = ResolutionToString(resolution);
                    // A saved width:1920,height:1080 matches only if that exact size is still in
                    // the supported list; otherwise the current screen size is looked up instead.
                    if (resolutionValueFromPrefs == resolutionValueFromList)
                    {
                        return resolution;
                    }
                }
            }
            // Returns a default Resolution with width and height 0 when the screen size is not in
            // the list.
            return resolutions.FirstOrDefault(r => r.width == Screen.width && r.height == Screen.height);
        }

        private static string ResolutionToString(Resolution resolution)
        {
            return $"width:{resolution.width},height:{resolution.height}";
        }

        public static FullScreenMode GetCurrentWindowMode()
        {
            // The saved int written by SaveWindowModeToUserPrefs is cast back to FullScreenMode.
            return VMUserPrefsManager.HasKey<string>(PCUserPrefsKeys.VideoGroupResolutionKey)
                ? (FullScreenMode)VMUserPrefsManager.GetValue(PCUserPrefsKeys.VideoGroupWindowModeKey)
                : Screen.fullScreenMode;
        }

        public static void SaveResolutionToUserPrefs(Resolution resolution)
        {
            VMUserPrefsManager.SetValue(PCUserPrefsKeys.VideoGroupResolutionKey, ResolutionToString(resolution));
        }

        public static void SaveWindowModeToUserPrefs(FullScreenMode mode)
        {
            VMUserPrefsManager.SetValue(PCUserPrefsKeys.VideoGroupWindowModeKey, (int)mode);
        }

        public static void TrySetResolution(Resolution resolution)
        {
            // Only the size changes; the current fullscreen mode is kept and WindowModeChanged is
            // not raised.
            Screen.SetResolution(resolution.width, resolution.height, Screen.fullScreenMode);
        }

        public static void SetWindowMode(FullScreenMode mode)
        {
            Screen.fullScreenMode = mode;
            // Listeners are notified after the mode is assigned.
            WindowModeChanged?.Invoke();
        }

        public static void RestoreDefaults()
        {
            SaveWindowModeToUserPrefs(Screen.fullScreenMode);
            // If the current screen size is missing from the supported list, the default 0x0
            // Resolution is saved.
            var supportedResolution = GetSupportedResolutions()
                .FirstOrDefault(r => r.width == Screen.width && r.height == Screen.height);
            SaveResolutionToUserPrefs(supportedResolution);
        }
    }
}
