/*
 * Central table of achievement ids, the building, law and note ids tied to some of them, the stat
 * ids, and goal counts for stat-driven achievements. AchievementGoal and StatByAchievement share
 * keys, so an achievement driven by a stat has both a stat to read and a number to reach.
 * GetAchievementGoalValue is how callers read a goal, and a negative result tells them there is
 * none.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PC.Achievements
{
	public static class AchievementIds
	{
		public const string Expansion = "ach_expansion";
		public const string GetOut = "ach_getout";
		public const string Renovation = "ach_renovation";
		public const string IndustrialRevolution = "ach_industrial_revolution";
		public const string LiveAndProsper = "ach_live_long_and_prosper";
		public const string Archiver = "ach_archivist";
		public const string Archiver2 = "ach_senior_archivist";
		public const string Archiver3 = "ach_master_archivist";
		public const string Separationist = "ach_separationist";
		public const string Farewell = "ach_farewell";
		public const string CrunchTime = "ach_crunch_time";
		public const string HereComesTheSun = "ach_here_comes_the_sun";
		public const string FriendsWillBeFriends = "ach_friends_will_be_friends";
		public const string UrbanExplorer = "ach_urban_explorer";
		public const string TheRoad = "ach_the_road";
		public const string RadioWaves = "ach_radio_waves";
		public const string Diversity = "ach_diversity";
		public const string TheRuleOfLaw = "ach_the_rule_of_law";
		public const string UnderConstruction = "ach_under_construction";
		public const string LeadersOfMen = "ach_leaders_of_men";
		public const string Failures = "ach_failures";
		public const string LetsGetDirty = "ach_lets_get_dirty"; //power plant
		/// <summary>
		/// Building ids are matched by substring in
		/// PCAchievementsManager.UnlockBuildingRelatedAchievement, so any building id that contains
		/// this text unlocks the paired achievement.
		/// </summary>
		public const string BuildingId_LetsGetDirty = "CoalPowerPlant";
		public const string KeepItClean = "ach_keep_it_clean"; //wind turbine
		public const string BuildingId_KeepItClean = "WindPowerPlant";
		public const string TeachAManToFish = "ach_teach_a_man_to_fish"; //fishers hut
		public const string BuildingId_TeachAManToFish = "FishermansHut"; //fishers hut
		public const string PierPressure = "ach_pier_pressure"; //port
		public const string BuildingId_PierPressure = "Special_Pier"; //port
		public const string Survivor = "ach_survivor";
		public const string ItWasAllTrue = "ach_it_was_all_true";
		public const string BeldaRel = "ach_beldarel"; // king
		public const string LawId_BeldaRel = "Thecrowning_Node"; // king
		public const string FamiliarSounds = "ach_familiar_sounds";
		public const string NoteId_FamiliarSounds = "City_VintagePlaylistNote_H0";

		public const string NotesCollectedStat = "stat_notes_collected";
		public const string DeathsStat = "stat_deaths";

		public const int MoreSpaceLocalStat = 2;
		public const int CrunchTimeLocalStat = 7;
		public const int DerelictsLocalStat = 20;
		public const int TheRoadLocalStat = 100;
		public const int DiversityLocalStat = 5;
		public const int ProLifeLocalStat = 10;

		/// <summary>
		/// Goal counts for the stat paired in StatByAchievement; for example three collected notes
		/// reach Archiver, ten reach Archiver2 and twenty reach Archiver3.
		/// </summary>
		public static readonly IReadOnlyDictionary<string, int> AchievementGoal = new Dictionary<string, int>
		{
			{Archiver, 3},
			{Archiver2, 10},
			{Archiver3, 20},
			{Failures, 30}
		};
		
		/// <summary>
		/// Several achievements may share one stat, so one stat change checks all of them; a notes
		/// stat of 10 meets Archiver and Archiver2 but not Archiver3.
		/// </summary>
		public static readonly IReadOnlyDictionary<string, string> StatByAchievement = new Dictionary<string, string>
		{
			{Archiver, NotesCollectedStat},
			{Archiver2, NotesCollectedStat},
			{Archiver3, NotesCollectedStat},
			{Failures, DeathsStat}
		};

		/// <summary>
		/// Looks the id up in AchievementGoal; an unknown id logs an error and returns -1, which
		/// the Steam handler treats as having no goal.
		/// </summary>
		public static int GetAchievementGoalValue(string id)
		{
			if(AchievementGoal.TryGetValue(id, out int value))
				return value;
			
			Debug.LogError("GetAchievementGoalValue No achievement with given Id [" + id + "]");
			
			return -1;
		}
	}
}
