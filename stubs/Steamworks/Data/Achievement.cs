// Stand-in for Facepunch.Steamworks' Achievement (Steamworks.Data): its state is kept in memory for the signed-in user; Trigger and Clear set it and succeed.
namespace Steamworks.Data
{
    public struct Achievement
    {
        private readonly string Value;

        public Achievement(string name)
        {
            Value = name;
        }

        public bool State
        {
            get { return Value != null && SteamUserStats.UnlockedAchievements.Contains(Value); }
        }

        public bool Trigger()
        {
            if (Value != null)
            {
                SteamUserStats.UnlockedAchievements.Add(Value);
            }
            return true;
        }

        public bool Clear()
        {
            if (Value != null)
            {
                SteamUserStats.UnlockedAchievements.Remove(Value);
            }
            return true;
        }
    }
}
