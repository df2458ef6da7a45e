/*
 * Runtime tech-tree state: perks by ID, named perks looked up once at Initialize, the advancement
 * level, and events for perk unlocks and level changes. Initialize resolves the named perks
 * through the manager and sets the maximum level to the number of threshold entries. It then moves
 * the level past empty thresholds. The floating camp perk either unlocks deep-water construction
 * for scavenge camps at once or waits for its unlock event. After deserialization, the state waits
 * for the game-loaded event, detaches, and asks the manager to refresh its perks by ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ModestTree;
using Newtonsoft.Json;
using PC.Achievements;
using PC.Buildings;
using Sirenix.OdinInspector;
using UnityEngine;
using Zenject;

namespace PC.TechTree
{
	public class PCTechTreeState : IXRANEX.VMSerializableScriptableObject
	{
		#region Dependency injection
		[Inject] private PCTechTreeManager TechTreeManager;
		[Inject] private PCBuildingManager BuildingManager;
		[Inject] private PCDefaults Defaults;
		[Inject] private PCAchievementsManager AchievementsManager;
		[Inject] private IGameManager GameManager;
		#endregion

		#region Events

		[field: SerializeField]
		public event Action<PCTechTreePerk> EventPerkUnlocked;
		[field: SerializeField]
		public event Action<int> EventTechTreeAdvancementLvlChanged;

		#endregion

		#region RuntimeState

		public Dictionary<string, PCTechTreePerk> PerksById = new Dictionary<string, PCTechTreePerk>();
		public HashSet<PCBuilding> BuildingsToUnlockList = new HashSet<PCBuilding>();
		[field: SerializeField] public PCTechTreePerk ScavengerCampToWarehouse { get; private set; }
		[field: SerializeField] public PCTechTreePerk ScavnegerCampWaterPerk { get; private set; }
		[field: SerializeField] public PCTechTreePerk ScavnegerCampSpeedPerk { get; private set; }
		[field: SerializeField] public PCTechTreePerk ScavengerSwimmingPerk { get; private set; }
		[field: SerializeField] public PCTechTreePerk FloatingCampPerk { get; private set; }
		[field: SerializeField] public PCTechTreePerk Sonar { get; private set; }
		[field: SerializeField] public PCTechTreePerk DivingEquipment { get; private set; }
		[field: SerializeField] public PCTechTreePerk ScavengerClimbingPerk { get; private set; }
		[field: SerializeField] public PCTechTreePerk ScavengerCampClimbingPerk { get; private set; }
		[field: SerializeField] public PCTechTreePerk QuestKeyPass { get; private set; }
		[field: SerializeField] public PCTechTreePerk ShallowWaterRoad { get; private set; }

		[field: SerializeField] public int CurrentAdvancementLvl { get; private set; }
		[field: SerializeField] public int MaxAdvancementLvl { get; private set; }

		/// <summary>
		/// Countdown for the all-perks achievement: set by RefreshPerksToUnlock and decremented by
		/// TryUnlockAchievement_LiveAndProsper.
		/// </summary>
		private int Ach_PerksLeftToUnlock;
		#endregion
        
		#region Main Flow

		public void Initialize()
		{
			ScavengerCampToWarehouse = TechTreeManager.GetPerkById(TechTreeManager.PerkSet.ScavengerCampToWarehouse.Data.ID);
			ScavnegerCampWaterPerk = TechTreeManager.GetPerkById(TechTreeManager.PerkSet.ScavengerCampWater.Data.ID);
			ScavnegerCampSpeedPerk = TechTreeManager.GetPerkById(TechTreeManager.PerkSet.ScavengerCampSpeed.Data.ID);
			ScavengerSwimmingPerk = TechTreeManager.GetPerkById(TechTreeManager.PerkSet.ScavengerSwimming.Data.ID);
			FloatingCampPerk = TechTreeManager.GetPerkById(TechTreeManager.PerkSet.FloatingCamp.Data.ID);
			Sonar = TechTreeManager.GetPerkById(TechTreeManager.PerkSet.Sonar.Data.ID);
			DivingEquipment = TechTreeManager.GetPerkById(TechTreeManager.PerkSet.DivingEquipment.Data.ID);
			ScavengerClimbingPerk = TechTreeManager.GetPerkById(TechTreeManager.PerkSet.ScavengerClimbing.Data.ID);
			ScavengerCampClimbingPerk = TechTreeManager.GetPerkById(TechTreeManager.PerkSet.ScavengerCampClimbing.Data.ID);
			QuestKeyPass = TechTreeManager.GetPerkById(TechTreeManager.PerkSet.QuestKeyPass.Data.ID);
			ShallowWaterRoad = TechTreeManager.GetPerkById(TechTreeManager.PerkSet.ShallowWaterRoad.Data.ID);

			// Each threshold entry is a perk ID or empty, and level N means the Nth entry has been
			// reached, so the maximum equals the entry count.
			MaxAdvancementLvl = Defaults.TechTreeAdvancementNodeThresholds.Length;
			RecheckAdvancementLvl();

			// A locked perk gets one subscription here, and the handler unsubscribes before it
			// acts.
			if(FloatingCampPerk.IsLocked())
				FloatingCampPerk.OnPerkUnlocked += OnFloatingCampUnlocked;
			else
				UnlockFloatingCamp();
		}

		public override void OnDestroy()
		{
			base.OnDestroy();
			
			// Dropping subscribers keeps listeners from staying attached to this destroyed object.
			EventPerkUnlocked = null;
			EventTechTreeAdvancementLvlChanged = null;

			ScavengerCampToWarehouse = null;
			ScavnegerCampWaterPerk = null;
			ScavnegerCampSpeedPerk = null;
			ScavengerSwimmingPerk = null;
			FloatingCampPerk = null;
			Sonar = null;
			DivingEquipment = null;
			ScavengerClimbingPerk = null;
			ScavengerCampClimbingPerk = null;
			QuestKeyPass = null;
			ShallowWaterRoad = null;

			PerksById?.Clear();
			PerksById = null;
			BuildingsToUnlockList?.Clear();
			BuildingsToUnlockList = null;
		}

		protected override void HandleDeserialization(StreamingContext context)
		{
			base.HandleDeserialization(context);

			lock (GameManager)
			{
				GameManager.EventGameLoaded += OnGameLoaded;
			}
		}

		private void OnGameLoaded()
		{
			// Unsubscribes first so the refresh runs once for each deserialization.
			GameManager.EventGameLoaded -= OnGameLoaded;
			TechTreeManager.OnLoadPerksByIdRefresh();
		}
		#endregion
		
		#region Core Methods

		public void InvokeEventPerkUnlocked(PCTechTreePerk techTreePerk)
			=> EventPerkUnlocked?.Invoke(techTreePerk);
		public void InvokeEventTechTreeAdvancementLvlChanged(int currentLvl)
			=> EventTechTreeAdvancementLvlChanged?.Invoke(currentLvl);
		#endregion

		#region Perks Unlockers

		private void OnFloatingCampUnlocked(PCTechTreePerk perk)
		{
			FloatingCampPerk.OnPerkUnlocked -= OnFloatingCampUnlocked;
			UnlockFloatingCamp();
		}

		private void UnlockFloatingCamp()
		{
			foreach (var building in BuildingManager.GetAllBuildings().Where(b => b.Value.IsScavengeCamp()))
			{
				building.Value.UnlockConstructionOnDeepWater();
			}
		}
		#endregion
		
		public void TryIncreaseCurrentAdvancementLevel(PCTechTreePerk perk)
		{
			if (CurrentAdvancementLvl >= MaxAdvancementLvl)
				return;

			// Only perks listed in the thresholds change the level. For example, a perk at index 2
			// sets level 3, and RecheckAdvancementLvl then moves past any empty entries after it.
			// The level is assigned from the index, not compared with the current one, and the
			// event fires either way.
			if (Defaults.TechTreeAdvancementNodeThresholds.Contains(perk.GetId()))
			{
				CurrentAdvancementLvl = Defaults.TechTreeAdvancementNodeThresholds.IndexOf(perk.GetId()) + 1;
				RecheckAdvancementLvl();
				InvokeEventTechTreeAdvancementLvlChanged(CurrentAdvancementLvl);
			}
		}

		public void RefreshPerksToUnlock()
		{
			// Counts perks that are still locked and flagged IsPartOfTechTree; it must run before
			// the per-unlock decrements begin.
			Ach_PerksLeftToUnlock = PerksById.Values
				.Count(p => p.IsLocked() && p.IsPartOfTechTree);

		}

		public void TryUnlockAchievement_LiveAndProsper()
		{
			// The achievement fires only when the count lands exactly on zero; further calls go
			// negative and do not fire it again.
			Ach_PerksLeftToUnlock--;
			if (Ach_PerksLeftToUnlock == 0)
			{
				AchievementsManager.UnlockAchievement("ach_live_long_and_prosper");
			}
		}
		
		/// <summary>
		/// Steps the level past consecutive empty threshold entries, starting at the current level.
		/// For example, with thresholds [empty, empty, "a", empty] and level 0, it steps to 2 and
		/// stops at "a". Once "a" unlocks, the level becomes 3, and this loop moves it to 4, the
		/// maximum.
		/// </summary>
		private void RecheckAdvancementLvl()
		{
			for (var i = CurrentAdvancementLvl; i < MaxAdvancementLvl; i++)
			{
				if (CurrentAdvancementLvl >= MaxAdvancementLvl || !Defaults.TechTreeAdvancementNodeThresholds[i].IsNullOrEmpty())
					break;

				CurrentAdvancementLvl += 1;
			}
		}
	}
}
