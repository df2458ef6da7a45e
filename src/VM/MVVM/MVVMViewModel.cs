namespace VM.MVVM
{
    /// <summary>
    /// Shared switch for the per-frame refresh of the game's views. The views themselves are the
    /// game's screens, which are not part of this code, so a refresh has no view to update.
    /// </summary>
    public static class MVVMViewModel
    {
        public static bool RefreshAllNeededViewsEnabled;

        public static void RefreshAllNeededViews()
        {
        }
    }
}
