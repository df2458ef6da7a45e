/*
 * Achievement backend contract. It covers setup, per-update and shutdown calls, unlocking or
 * clearing achievements by string id, and integer stats that can be set, increased or read.
 */
namespace PC.Achievements
{
    public interface IAchievementProvider
    {
        void Initialize();
        void Update();
        void Shutdown();

        void UnlockAchievement(string id);
        void ClearAchievement(string id);
        void ClearAll();

        void SetStat(string statId, int value, bool showProgress);
        void AddStat(string statId, int amount, bool showProgress);
        int GetStatInt(string statId);

        bool IsAchievementUnlocked(string id);
    }
}
