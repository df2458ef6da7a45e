// Stand-in for the Unity engine's Application (UnityEngine): a running player whose data folder is UNITY_STANDIN_DATA (default ./standin-data).
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>The stand-in's root folder: persistent data, PlayerPrefs and Resources live under it.</summary>
        internal static string DataRoot
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("UNITY_STANDIN_DATA");
                if (string.IsNullOrEmpty(root))
                {
                    root = Path.Combine(Directory.GetCurrentDirectory(), "standin-data");
                }
                return Path.GetFullPath(root);
            }
        }

        public static string persistentDataPath
        {
            get
            {
                string path = Path.Combine(DataRoot, "persistent");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static bool isPlaying
        {
            get { return true; }
        }

        public static bool isFocused
        {
            // Always true here, whereas Unity's isFocused turns false while the player window is
            // not focused.
            get { return true; }
        }

        public static RuntimePlatform platform
        {
            get
            {
                // Only the three desktop player values come out here; Unity also reports editor
                // and other platforms.
                if (OperatingSystem.IsWindows())
                {
                    return RuntimePlatform.WindowsPlayer;
                }
                return OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
            }
        }

        public static int targetFrameRate { get; set; } = -1;

        public static bool runInBackground { get; set; }

        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.BelowNormal;
    }
}
