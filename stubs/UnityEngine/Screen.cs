// Stand-in for the Unity engine's Screen (UnityEngine): a window whose size and mode keep the values set on them, kept in PlayerPrefs for the next start as the player keeps them.
namespace UnityEngine
{
    public static class Screen
    {
        private const string WidthKey = "Screenmanager Resolution Width";
        private const string HeightKey = "Screenmanager Resolution Height";
        private const string ModeKey = "Screenmanager Fullscreen mode";

        private static readonly Resolution[] Supported =
        {
            new Resolution { width = 1280, height = 720 },
            new Resolution { width = 1920, height = 1080 },
            new Resolution { width = 2560, height = 1440 }
        };

        public static int width
        {
            get { return PlayerPrefs.HasKey(WidthKey) ? PlayerPrefs.GetInt(WidthKey) : 1920; }
        }

        public static int height
        {
            get { return PlayerPrefs.HasKey(HeightKey) ? PlayerPrefs.GetInt(HeightKey) : 1080; }
        }

        public static FullScreenMode fullScreenMode
        {
            get { return PlayerPrefs.HasKey(ModeKey) ? (FullScreenMode)PlayerPrefs.GetInt(ModeKey) : FullScreenMode.FullScreenWindow; }
            set { PlayerPrefs.SetInt(ModeKey, (int)value); }
        }

        public static Resolution[] resolutions
        {
            get { return (Resolution[])Supported.Clone(); }
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            PlayerPrefs.SetInt(WidthKey, width);
            PlayerPrefs.SetInt(HeightKey, height);
            fullScreenMode = fullscreenMode;
        }
    }
}
