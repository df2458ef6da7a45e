/*
 * Implements IAchievementProvider on top of the Steamworks client. Each public call except
 * Initialize and Shutdown first checks SteamClient.IsValid and does nothing, or returns false or
 * -1, when the client is not running. Stat writes go through TryUnlockAchievements, which compares
 * the stored stat with the goals in AchievementIds and unlocks achievements or reports progress.
 */
using System.Linq;
using PC.Utils;
using Steamworks;
using Steamworks.Data;
using IXRANEX;

namespace PC.Achievements
{
	[JsonIgnoreSerialization]
	public class PCAchievementsSteamHandler : IAchievementProvider
	{

		public void Initialize()
		{
			SteamHandler.InitializeClient();
		}

		public void Update()
		{
			if (!SteamClient.IsValid)
				return;
			
			SteamClient.RunCallbacks();
		}

		public void Shutdown()
		{
			SteamHandler.ShutdownClient();
		}

		public void UnlockAchievement(string id)
		{
			if (!SteamClient.IsValid)
				return;
			
			Achievement achievement = new Achievement(id);
			achievement.Trigger();
		}

		public void SetStat(string statId, int value, bool showProgress)
		{
			if (!SteamClient.IsValid)
				return;
			
			// An unchanged value skips both the write and the goal check.
			if (SteamUserStats.GetStatInt(statId) == value)
				return;
			
			SteamUserStats.SetStat(statId, value);

			TryUnlockAchievements(statId, showProgress);
		}

		public void AddStat(string statId, int amount, bool showProgress)
		{
			if (!SteamClient.IsValid)
				return;
			
			if (amount == 0)
				return;
			
			SteamUserStats.AddStat(statId, amount);
			
			TryUnlockAchievements(statId, showProgress);
		}

		/// <summary>
		/// Finds every achievement mapped to the stat, reads the stored value once and compares it
		/// with each goal; with a value of 5 and showProgress set, Archiver (goal 3) unlocks while
		/// Archiver2 (goal 10) shows 5 of 10.
		/// </summary>
		private void TryUnlockAchievements(string statId, bool showProgress)
		{
			var achievements = AchievementIds.StatByAchievement
				.Where(kvp => kvp.Value == statId)
				.Select(kvp => kvp.Key);
			
			if (achievements.IsNullOrEmpty())
				return;
			
			int value = SteamUserStats.GetStatInt(statId);
			foreach (var id in achievements)
			{
				int goal = AchievementIds.GetAchievementGoalValue(id);
				// A negative goal means the achievement has no entry in AchievementGoal.
				if (goal < 0)
					continue;
				
				if (value >= goal)
				{
					UnlockAchievement(id);
				}
				else if (showProgress && value < goal)
				{
					SteamUserStats.IndicateAchievementProgress(id, value, goal);
				}
			}
		}

		public int GetStatInt(string statId)
		{
			if (!SteamClient.IsValid)
				return -1;
			
			return SteamUserStats.GetStatInt(statId);
		}

		public void ClearAchievement(string id)
		{
			if (!SteamClient.IsValid)
				return;
			 
			Achievement achievement = new Achievement(id);
			achievement.Clear();
		}

		public void ClearAll()
		{
			if (!SteamClient.IsValid)
				return;
			
			SteamUserStats.ResetAll(true);
			// need to notify the server
			SteamUserStats.StoreStats();
			// Apparently we need to get the current stats again for this change to take affect
			SteamUserStats.RequestCurrentStats();
		}

		public bool IsAchievementUnlocked(string id)
		{
			if (!SteamClient.IsValid)
				return false;
			
			Achievement achievement = new Achievement(id);
			return achievement.State;
		}
	}
}
