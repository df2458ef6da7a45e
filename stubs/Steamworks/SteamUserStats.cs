// Stand-in for Facepunch.Steamworks' SteamUserStats (Steamworks): the signed-in user's stats and achievements are kept in memory, where setting and resetting them succeeds; storing, requesting and the progress popup would reach Steam and report failure.
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamUserStats
    {
        private static readonly Dictionary<string, int> Stats = new Dictionary<string, int>();

        internal static readonly HashSet<string> UnlockedAchievements = new HashSet<string>();

        public static int GetStatInt(string name)
        {
            return Stats.TryGetValue(name, out int value) ? value : 0;
        }

        public static bool SetStat(string name, int value)
        {
            Stats[name] = value;
            return true;
        }

        public static bool AddStat(string name, int amount)
        {
            Stats[name] = GetStatInt(name) + amount;
            return true;
        }

        public static bool IndicateAchievementProgress(string achName, int curProg, int maxProg)
        {
            return false;
        }

        public static bool ResetAll(bool includeAchievements)
        {
            Stats.Clear();
            if (includeAchievements)
            {
                UnlockedAchievements.Clear();
            }
            return true;
        }

        public static bool StoreStats()
        {
            return false;
        }

        public static bool RequestCurrentStats()
        {
            return false;
        }
    }
}
