/*
 * Scene component that fronts an IAchievementProvider, created in Awake as the Steam handler and
 * shut down on application quit. SetActive toggles a flag that gates provider updates, unlock
 * checks, unlocks and stat calls, while the clear and show methods skip that flag and reach the
 * provider directly.
 */
using System.Collections.Generic;
using Sirenix.OdinInspector;
using UnityEngine;

namespace PC.Achievements
{
	public class PCAchievementsManager : SerializedMonoBehaviour
	{
		private IAchievementProvider AchievementProvider;

		/// <summary>
		/// False until SetActive(true) is called, so a fresh component ignores unlocks and stats
		/// and reports -1 for stats.
		/// </summary>
		private bool AchievementsEnabled;

		public void SetActive(bool value)
		{
			AchievementsEnabled = value;
		}

		private static Dictionary<string, string> BuildingRelatedAchievements = new Dictionary<string, string>
		{
			{ AchievementIds.BuildingId_LetsGetDirty, AchievementIds.LetsGetDirty },
			{ AchievementIds.BuildingId_KeepItClean, AchievementIds.KeepItClean },
			{ AchievementIds.BuildingId_TeachAManToFish, AchievementIds.TeachAManToFish },
			{ AchievementIds.BuildingId_PierPressure, AchievementIds.PierPressure },
		};

		private void Awake()
		{
			AchievementProvider = new PCAchievementsSteamHandler();
			AchievementProvider?.Initialize();
		}

		private void Update()
		{
			if (!AchievementsEnabled)
				return;
			
			AchievementProvider?.Update();
		}

		private void OnApplicationQuit()
		{
			AchievementProvider?.Shutdown();
		}

		/// <summary>
		/// Reports false while disabled or when no provider exists.
		/// </summary>
		public bool IsAchievementUnlocked(string id)
		{
			if (!AchievementsEnabled)
				return false;
			
			return AchievementProvider?.IsAchievementUnlocked(id) ?? false;
		}

		public void UnlockAchievement(string id)
		{
			// Checks the unlock state first so an already unlocked achievement is not triggered
			// again.
			if (!AchievementsEnabled || IsAchievementUnlocked(id))
				return;
			
			AchievementProvider?.UnlockAchievement(id);
		}

		/// <summary>
		/// Tests each key with Contains rather than equality, so a building id that holds
		/// CoalPowerPlant with extra text around it still unlocks the mapped achievement; one
		/// building id can match more than one key.
		/// </summary>
		public void UnlockBuildingRelatedAchievement(string buildingId)
		{
			foreach (var achievement in BuildingRelatedAchievements)
			{
				if (buildingId.Contains(achievement.Key))
				{
					UnlockAchievement(achievement.Value);
				}
			}
		}

		public void UnlockLawRelatedAchievement(string lawId)
		{
			switch (lawId)
			{
				case AchievementIds.LawId_BeldaRel:
					UnlockAchievement(AchievementIds.BeldaRel);
					break;
			}
		}
		
		public void SetStat(string id, int value, bool showProgress = false)
		{
			if (!AchievementsEnabled)
				return;
			
			AchievementProvider?.SetStat(id, value, showProgress);
		}
		
		public void AddStat(string id, int amount, bool showProgress = false)
		{
			if (!AchievementsEnabled)
				return;
			
			AchievementProvider?.AddStat(id, amount, showProgress);
		}

		/// <summary>
		/// -1 marks either a disabled manager or a missing provider.
		/// </summary>
		public int GetStatInt(string id)
		{
			if (!AchievementsEnabled)
				return -1;
			
			return AchievementProvider?.GetStatInt(id) ?? -1;
		}
		
		public void ClearAchievement(string id)
		{
			AchievementProvider?.ClearAchievement(id);
		}

		public bool ShowAchievementUnlockState(string id)
		{
			bool progress = AchievementProvider?.IsAchievementUnlocked(id) ?? false;
			Debug.Log($"[{nameof(PCAchievementsManager)}.{nameof(ShowAchievementUnlockState)}]: Achievement {id} is unlocked: {progress}");
			return progress;
		}
		
		public void ClearAll()
		{
			AchievementProvider?.ClearAll();
		}
	}
}
