/*
 * Holds the serialized citizen and tribe state of a game session, plus the logic that decides
 * which tribes appear, emerge, arrive, merge or are exiled. Injected managers supply time,
 * defaults, buildings, actors and notifications. Initialize must run before play so that the time
 * client and the cycle handler are hooked up, and OnDestroy undoes both. Other code changes counts
 * and tribe membership and then calls the InvokeEvent methods. Status changes on demand-tracked
 * categories are collected into a set that PCUpdate drains once per update. The active tribe list
 * is rebuilt from Tribes on every request, while its hash-set views are cached until
 * OnActiveTribesChanged clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using PC.Actors;
using PC.Achievements;
using VM.ResultDescription;
using TMPro;
using UnityEngine;
using IXRANEX;
using Zenject;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using Random = UnityEngine.Random;
using PC.Extensions;
using PC.Citizens.Needs;
using PC.Logistics;
using PC.Notifications;

namespace PC.Citizens
{
	public class PCCitizenManagerState : VMSerializableScriptableObject, ITimeClient, IUpdatable
	{
		[Inject] private PCClusterManager ClusterManager;
		[Inject] private PCActorsManager ActorsManager;
		[Inject] private PCBuildingManager BuildingManager;

		[Inject] private PCResultDescriptionManager ResultDescriptionManager;
		[Inject] private PCAchievementsManager AchievementsManager;

		public int CitizenDeathsCountChangedAtTick;

		public List<PCCitizen> Citizens = new List<PCCitizen>();
		/// <summary>
		/// Deaths counted per causing status for the death notification;
		/// SumOfDeathsCountForNotification adds up all its values.
		/// </summary>
		public Dictionary<PCCitizenStatusInstance, int> CauseStatusToDeathsCountForNotification = new Dictionary<PCCitizenStatusInstance, int>();
		public List<CitizenDeathData> CitizenDeathsOverTime = new List<CitizenDeathData>();

		/// <summary>
		/// Pacing flags read and written by TryPullOutEncounterTribe and TribeForEncounter;
		/// serialized so the encounter rhythm survives a save and load.
		/// </summary>
		[SerializeField] private CitizenEncounterTribeData EncounterTribeData = new CitizenEncounterTribeData();

		public bool CanAutoRemoveDeathStatusInBuildings = true;

		public List<PCCitizen> HomelessCitizens = new List<PCCitizen>();
		public PCCitizenTribe DefaultTribe;
		public List<PCCitizenTribe> StartingTribes = new List<PCCitizenTribe>();
		/// <summary>
		/// Holds regular tribes and every instance made from a preset; preset templates themselves
		/// never enter this list, because AddTribe routes them to TribePresets.
		/// </summary>
		public List<PCCitizenTribe> Tribes = new List<PCCitizenTribe>();
		/// <summary>
		/// Every tribe that has ever received citizens through
		/// IncreaseCumulativeCitizenCountAndTribe, with no duplicates.
		/// </summary>
		public List<PCCitizenTribe> CumulativeTribes = new List<PCCitizenTribe>();
		public List<PCCitizenTribe> TribePresets = new List<PCCitizenTribe>();
		/// <summary>
		/// The part of TribePresets not yet drawn; PullOutPresetTribe removes from it and refills
		/// it from TribePresets once it empties.
		/// </summary>
		public List<PCCitizenTribe> AvailableTribePresets = new List<PCCitizenTribe>();
		public Dictionary<string, PCCitizenTribe> TribesById = new Dictionary<string, PCCitizenTribe>();
		public Dictionary<string, PCCitizenSkill> SkillsById = new Dictionary<string, PCCitizenSkill>();
		public PCCitizenSkill ScavengingSkill;
		public Dictionary<string, PCCitizenLeader> LeadersById = new Dictionary<string, PCCitizenLeader>();
		public Dictionary<string, int /*usage count*/> LeadersUsageById = new Dictionary<string, int>();
		public Dictionary<string, PCCitizenIdeology> IdeologyById = new Dictionary<string, PCCitizenIdeology>();

		/// <summary>
		/// Categories whose demand task PCUpdate must recompute; a set, so many status changes
		/// within one update lead to a single refresh per category.
		/// </summary>
		public HashSet<PCCitizenStatusCategoryAsset> StatusCategoryDemandTaskToRefresh = new HashSet<PCCitizenStatusCategoryAsset>();

		[Inject] public PCTimeManager TimeManager;
		[Inject] public PCDefaults Defaults;
		[Inject] public PCCitizenManager CitizenManager;
		[Inject] public PCCitizenScheduleManager ScheduleManager;
		/// <summary>
		/// Redrawn at random by DrawPreferredTribe on qualifying days.
		/// </summary>
		public PCCitizenTribe PreferredTribe;
		[Inject] public PCCitizenTribeRelationManager TribeRelationManager;
		[Inject] public PCCitizenInfluenceManager InfluenceManager;
		[Inject] public PCUpdateController UpdateController;
		[Inject] private INotificationManager NotificationManager;
		[Inject] private PCResourceManager ResourceManager;
		[Inject] private IGameManager GameManager;
		public bool IsCitizenImmortal;

		/// <summary>
		/// These two events carry no field-level SerializeField, unlike the events declared below;
		/// OnDestroy clears both groups alike.
		/// </summary>
		public event Action<PCCitizen> EventNonSerializedCitizenCreated;
		public event Action EventNonSerializedActiveTribesChanged;

		public bool DebugModePresetTribes;
		[field: SerializeField] public event Action<PCCitizenTribe> EventTribeActiveStatusChanged;
		[field: SerializeField] public event Action EventSickCitizenChanged;
		[field: SerializeField] public event Action EventSkillsInitialized;
		[field: SerializeField] public event Action<PCCitizenTribe, PCCitizenSkillInstance> EventTribeSkillReduced;
		[field: SerializeField] public event Action EventTotalCitizenCountChanged;
		[field: SerializeField] public event Action EventFreeCitizenCountChanged;
		[field: SerializeField] public event Action EventSkillPointsCountChanged;
		[field: SerializeField] public event Action EventSkillLevelChanged;
		[field: SerializeField] public event Action<PCCitizenTribe> EventCitizenStatusChanged;
		[field: SerializeField] public event Action<PCCitizenTribe> EventTribeStatusChanged;
		[field: SerializeField] public event Action<PCCitizenTribe, int /*unrestValue*/> EventTribeUnrestChanged;
		[field: SerializeField] public event Action<PCCitizenTribe, IReadOnlyCollection<string> /*blockedBuildingsIdsForTribe*/> EventTribeBuildingBlockageChanged;
		/// <summary>
		/// Tick stamped by RefreshLastTribeUnlockedTime; the private setter keeps every write
		/// inside this class.
		/// </summary>
		[field: SerializeField] public int LastTribeUnlockedTime { get; private set; }

		public void InvokeEventCitizenCreated(PCCitizen citizen)
		{
			EventNonSerializedCitizenCreated?.Invoke(citizen);
		}

		public void InvokeEventTribeActiveStatusChanged(PCCitizenTribe tribe)
		{
			EventTribeActiveStatusChanged?.Invoke(tribe);
		}

		public void InvokeEventSickCitizenChanged()
		{
			EventSickCitizenChanged?.Invoke();
		}

		public void InvokeEventSkillsInitialized()
		{
			EventSkillsInitialized?.Invoke();
		}

		public void InvokeEventTribeSkillReduced(PCCitizenTribe tribe, PCCitizenSkillInstance skillInstance)
		{
			EventTribeSkillReduced?.Invoke(tribe, skillInstance);
		}

		public void InvokeEventTotalCitizenCountChanged()
		{
			EventTotalCitizenCountChanged?.Invoke();
		}

		public void InvokeEventFreeCitizenCountChanged()
		{
			EventFreeCitizenCountChanged?.Invoke();
		}

		public void InvokeEventSkillPointsCountChanged()
		{
			EventSkillPointsCountChanged?.Invoke();
		}

		public void InvokeEventSkillLevelChanged()
		{
			EventSkillLevelChanged?.Invoke();
		}

		/// <summary>
		/// Queues demand-tracked categories for the next PCUpdate and registers this object for
		/// updates, then notifies listeners for the tribe. A null category, or one outside the
		/// demand task, only raises the event.
		/// </summary>
		public void InvokeEventCitizenStatusChanged(PCCitizenTribe tribe, PCCitizenStatusCategoryAsset category)
		{
			if (category && category.IsInStatusCategoryDemandTask)
			{
				StatusCategoryDemandTaskToRefresh.Add(category);

				// The serialized guard keeps the object from registering twice while a refresh is
				// already pending.
				if (!IsRegisteredAsUpdatable)
				{
					IsRegisteredAsUpdatable = true;
					UpdateController.RegisterRuntimeUpdatable(this);
				}
			}

			EventCitizenStatusChanged?.Invoke(tribe);
		}

		public void InvokeEventTribeStatusChanged(PCCitizenTribe tribe)
		{
			EventTribeStatusChanged?.Invoke(tribe);
		}

		public void InvokeEventTribeUnrestChanged(PCCitizenTribe tribe, int unrestValue)
		{
			EventTribeUnrestChanged?.Invoke(tribe, unrestValue);
		}

		public void InvokeEventTribeBuildingBlockageChanged(PCCitizenTribe tribe, IReadOnlyCollection<string> blockedBuildingsIdsForTribe)
		{
			EventTribeBuildingBlockageChanged?.Invoke(tribe, blockedBuildingsIdsForTribe);
		}

		/// <summary>
		/// Reset to 0 by Initialize and incremented once per preset instance, so instances get the
		/// suffixes "_1", "_2" and so on.
		/// </summary>
		[SerializeField] private int NumberOfGeneratedPresets;
		/// <summary>
		/// Serialized so that OnGameLoaded can restore the runtime registration that a save held
		/// while a refresh was pending.
		/// </summary>
		[SerializeField] private bool IsRegisteredAsUpdatable;
		/// <summary>
		/// Serialized so IDs keep counting up after a load instead of restarting at 0.
		/// </summary>
		[SerializeField] private int CitizenIDIterator;
		public int SumOfDeathsCountForNotification => CauseStatusToDeathsCountForNotification.Sum(v => v.Value);

		public int MaxRecordedCitizenCount => _MaxRecordedCitizenCount;
		public int CumulativeCitizenCount => _CumulativeCitizenCount;
		public int CumulativeKilledCitizenCount => _CumulativeKilledCitizenCount;
		public int CumulativeExiledCitizenCount => _CumulativeExiledCitizenCount;

		[SerializeField] private int _MaxRecordedCitizenCount;
		[SerializeField] private int _CumulativeCitizenCount;
		[SerializeField] private int _CumulativeKilledCitizenCount;
		[SerializeField] private int _CumulativeExiledCitizenCount;

		/// <summary>
		/// Shared buffer returned by GetActiveTribes; every call clears and refills it, so a caller
		/// that keeps the result must copy it first.
		/// </summary>
		[NonSerialized] private List<PCCitizenTribe> ActiveTribesTempList;
		[NonSerialized] private HashSet<PCCitizenTribe> _ActiveTribesHelper;
		[NonSerialized] private HashSet<string> _ActiveTribesIDsHelper;
		[NonSerialized] private HashSet<PCActorInstance> _AffiliatedActorsWithActiveTribesHelper;

		/// <summary>
		/// Returns the current value and then increments it, so the first ID handed out is 0, then
		/// 1, and so on.
		/// </summary>
		public int CreateNewCitizenID()
		{
			return CitizenIDIterator++;
		}

		/// <summary>
		/// Registers OnTick at the milestone frequency and subscribes OnCycleChanged to schedule
		/// cycles; OnDestroy unregisters the time client.
		/// </summary>
		public void Initialize()
		{
			NumberOfGeneratedPresets = 0;

			TimeManager.RegisterClient(this, Defaults.Data.BaseTicksPerMilestone);

			ScheduleManager.EventCycle += OnCycleChanged;
		}

		/// <summary>
		/// Runs once per milestone and zeroes each tribe's count of deaths in the current month.
		/// </summary>
		public void OnTick(int tickFrequency)
		{
			foreach (var tribe in Tribes)
			{
				tribe.TribeCitizensManager.ResetTotalCitizenDeathsInCurrentMonthCount();
			}
		}

		/// <summary>
		/// Refreshes every queued category once and empties the queue.
		/// </summary>
		public void PCUpdate()
		{
			if (!StatusCategoryDemandTaskToRefresh.IsNullOrEmpty())
			{
				StatusCategoryDemandTaskToRefresh.ForEach(RefreshStatusCategoryTasks);
				StatusCategoryDemandTaskToRefresh.Clear();
			}

			// The queue is empty at this point, so the object unregisters after each drain;
			// InvokeEventCitizenStatusChanged registers it again when new work arrives.
			if (StatusCategoryDemandTaskToRefresh.IsNullOrEmpty())
			{
				IsRegisteredAsUpdatable = false;
				UpdateController.UnregisterRuntimeUpdatable(this);
			}
		}

		/// <summary>
		/// Presets become templates in both preset pools and stay out of Tribes. Regular tribes are
		/// indexed by GetId, and Dictionary.Add throws on a duplicate id.
		/// </summary>
		public void AddTribe(PCCitizenTribe tribe)
		{
			if (tribe.IsPreset)
			{
				TribePresets.Add(tribe);
				AvailableTribePresets.Add(tribe);
			}
			else
			{
				Tribes.Add(tribe);
				TribesById.Add(tribe.GetId(), tribe);
			}
		}

		public void RefreshLastTribeUnlockedTime()
		{
			LastTribeUnlockedTime = TimeManager.CurrentTick;
		}

		/// <summary>
		/// A negative count is logged but still added to the total. The tribe is recorded at most
		/// once, whatever the count.
		/// </summary>
		public void IncreaseCumulativeCitizenCountAndTribe(int newCitizensCount, PCCitizenTribe tribe)
		{
			if (newCitizensCount < 0)
				UnityEngine.Debug.LogError("newCitizensCount can't be negative");

			_CumulativeCitizenCount += newCitizensCount;

			if (!CumulativeTribes.Contains(tribe))
			{
				CumulativeTribes.Add(tribe);
			}
		}

		/// <summary>
		/// High-water mark: it only rises. For example, counts of 40, then 35, then 42 leave it at
		/// 40 and then 42.
		/// </summary>
		public void UpdateMaxRecordedCitizenCount()
		{
			_MaxRecordedCitizenCount = Math.Max(_MaxRecordedCitizenCount, Citizens.Count);
		}

		/// <summary>
		/// A negative count is logged but still applied. The deaths stat is pushed with the new
		/// total.
		/// </summary>
		public void IncreaseCumulativeKilledCitizenCount(int killedCitizensCount)
		{
			if (killedCitizensCount < 0)
				UnityEngine.Debug.LogError("killedCitizensCount can't be negative");

			_CumulativeKilledCitizenCount += killedCitizensCount;

			// The stat is sent only while the flags controller reports that this flag is unset.
			if (!GameManager.FlagsController().HasFloodlandFinished)
			{
				AchievementsManager.SetStat("stat_deaths", _CumulativeKilledCitizenCount, false);
			}
		}

		public void IncreaseCumulativeExiledCitizenCount()
		{
			_CumulativeExiledCitizenCount++;
		}

		/// <summary>
		/// Picks tribes larger than howMany, or all active tribes when none qualifies, in random
		/// order, and exiles from them one by one. Example: howMany 3 with tribes of 5, 2 and 8
		/// citizens gives candidates 5 and 8; if 5 comes first, it exiles 3 and toRemove becomes 3
		/// - 5 = -2, which ends the loop.
		/// </summary>
		public void ExileCitizens(int howMany)
		{
			var activeTribes = GetActiveTribes();
			// ToList copies the result at once, because the list from GetActiveTribes is a shared
			// buffer.
			var resultTribes = activeTribes.Where(tribe => tribe.Citizens.Count > howMany).ToList();
			if (resultTribes.Count == 0)
			{
				resultTribes = activeTribes.ToList();
			}
			resultTribes.Shuffle();

			var toRemove = howMany;
			// Each pass subtracts the tribe's full size before the exile, not the number actually
			// exiled.
			while (toRemove > 0)
			{
				var tribe = resultTribes.First();
				resultTribes.RemoveAt(0);
				var initialCount = tribe.Citizens.Count;
				tribe.TribeCitizensManager.ExileCitizens(toRemove);
				toRemove -= initialCount;
			}
		}

		/// <summary>
		/// Call after any change to which tribes are active. It drops the three cached views so
		/// they are rebuilt on next access, notifies listeners, and checks the diversity
		/// achievement.
		/// </summary>
		public void OnActiveTribesChanged()
		{
			_ActiveTribesHelper = null;
			_ActiveTribesIDsHelper = null;
			_AffiliatedActorsWithActiveTribesHelper = null;

			EventNonSerializedActiveTribesChanged?.Invoke();

			TryUnlockAchievement_Diversity();
		}

		/// <summary>
		/// Rebuilds the shared buffer from Tribes on every call, in Tribes order, keeping only
		/// tribes whose IsActive returns true.
		/// </summary>
		public List<PCCitizenTribe> GetActiveTribes()
		{
			if (ActiveTribesTempList == null)
			{
				ActiveTribesTempList = new List<PCCitizenTribe>();
			}
			else
			{
				ActiveTribesTempList.Clear();
			}

			foreach (var tribe in Tribes)
			{
				if (tribe.IsActive())
				{
					ActiveTribesTempList.Add(tribe);
				}
			}
			return ActiveTribesTempList;
		}

		/// <summary>
		/// FindAll already returns a new list, so the result can be kept across later
		/// GetActiveTribes calls.
		/// </summary>
		public List<PCCitizenTribe> GetActiveNotExiledTribes()
		{
			return GetActiveTribes().FindAll(tribe => !tribe.WasExiled).ToList();
		}

		/// <summary>
		/// Built on first access after OnActiveTribesChanged and reused until the next one; it does
		/// not follow tribes that become active without that call.
		/// </summary>
		public HashSet<PCCitizenTribe> CachedActiveTribes
		{
			get
			{
				if (_ActiveTribesHelper != null) { return _ActiveTribesHelper; }

				_ActiveTribesHelper = GetActiveTribes().ToHashSet();

				return _ActiveTribesHelper;
			}
		}

		/// <summary>
		/// Keyed by GetAssetId, while TribesById uses GetId.
		/// </summary>
		public HashSet<string> CachedActiveTribesIDs
		{
			get
			{
				if (_ActiveTribesIDsHelper != null) { return _ActiveTribesIDsHelper; }

				_ActiveTribesIDsHelper = new HashSet<string>();
				foreach (var tribe in CachedActiveTribes)
				{
					_ActiveTribesIDsHelper.Add(tribe.GetAssetId());
				}

				return _ActiveTribesIDsHelper;
			}
		}

		/// <summary>
		/// Union of the AffiliatedActors of all cached active tribes; PullOutPresetTribe also adds
		/// to it directly.
		/// </summary>
		public HashSet<PCActorInstance> CachedAffiliatedActorsWithActiveTribes
		{
			get
			{
				if (_AffiliatedActorsWithActiveTribesHelper != null) { return _AffiliatedActorsWithActiveTribesHelper; }

				_AffiliatedActorsWithActiveTribesHelper = new HashSet<PCActorInstance>();
				foreach (var tribe in CachedActiveTribes)
				{
					_AffiliatedActorsWithActiveTribesHelper.AddRange(tribe.AffiliatedActors);
				}

				return _AffiliatedActorsWithActiveTribesHelper;
			}
		}

		/// <summary>
		/// Splits travelers into per-tribe counts that favor small tribes, with weights of 1 /
		/// citizen count, and sends the rest to the tribe-choice template. Example: 10 travelers
		/// with a player share of 0.4 leave 6 to assign; tribes of 2 and 6 citizens weigh 0.5 and
		/// 0.1667, giving 4.5 and 1.5, which Convert.ToInt32 rounds half to even to 4 and 2. The
		/// remaining 4 go to tribe choice.
		/// </summary>
		public Dictionary<string, int> HowManyAssignTravelersByTribeId(int traveletsCount)
		{
			var tribesToAssigns = new Dictionary<string, int>();

			float howManyWillBeAssingToTribes = traveletsCount * (1f - Defaults.PercentageOfPlayerAssignedMigrantsVsAutoassign);

			List<PCCitizenTribe> activeTribes = GetActiveTribes();
			List<float> tribeCitizenCounts = activeTribes.Select(tribe => (float)tribe.Citizens.Count()).ToList();
			List<float> tribeProbability = new List<float>();
			for (int i = 0; i < activeTribes.Count(); i++)
			{
				tribeProbability.Add(1f / tribeCitizenCounts[i]);
			}

			float sumOfProbabilities = tribeProbability.Sum();

			int howManyWasAssigned = 0;
			for (int i = 0; i < activeTribes.Count(); i++)
			{
				var assignedToTribeCount = Convert.ToInt32(howManyWillBeAssingToTribes * tribeProbability[i] / sumOfProbabilities);
				tribesToAssigns[activeTribes[i].GetId()] = assignedToTribeCount;
				howManyWasAssigned += assignedToTribeCount;
			}

			// Rounding up can push the per-tribe total above the traveler count, so the
			// tribe-choice share is clamped at 0.
			var howManyToTribeChoice = Mathf.Max(0, traveletsCount - howManyWasAssigned);

			// The result dictionary mixes tribe ids with the tribe-choice template ID in one key
			// space.
			tribesToAssigns[ResourceManager.TribeChoiceTemplate.Data.ID] = howManyToTribeChoice;

			return tribesToAssigns;
		}

		/// <summary>
		/// Allowed only if the vanishing tribe is strictly smaller, both tribes share the same
		/// ideology combination, and at least one combination is still missing among the active
		/// tribes.
		/// </summary>
		public bool CanAssimilateTribe(PCCitizenTribe tribeToVanish, PCCitizenTribe destinationTribe)
		{
			if(tribeToVanish.Citizens.Count >= destinationTribe.Citizens.Count)
			{
				return false;
			}

			if(tribeToVanish.TribeIdeologyManager.IdeologyCombination != destinationTribe.TribeIdeologyManager.IdeologyCombination)
			{
				return false;
			}

			if (MissingIdeologies().Count == 0)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Moves the leaders and all citizens of tribeToVanish into destinationTribe and prepares
		/// the empty tribe for exile. It then removes workers whose slot skill the new tribe lacks.
		/// </summary>
		public bool AssimilateTribe(PCCitizenTribe tribeToVanish, PCCitizenTribe destinationTribe)
		{
			if (!CanAssimilateTribe(tribeToVanish, destinationTribe))
			{
				UnityEngine.Debug.LogError("Can't assimilate tribe.");
				return false;
			}

			foreach (var leader in tribeToVanish.TribeLeaderManager.GetLeadersPool(true))
			{
				destinationTribe.TribeLeaderManager.AddLeaderToPoolById(leader.GetId());
			}

			// Copies the citizen list before Migrate changes tribeToVanish.Citizens, so the
			// workplace check below still reaches every moved citizen.
			var citizens = tribeToVanish.Citizens.ToList();
			tribeToVanish.TribeCitizensManager.Migrate(destinationTribe, tribeToVanish.Citizens.Count);
			tribeToVanish.TribeLeaderManager.ClearLeadersAfterAssimilation();
			tribeToVanish.PrepareTribeToExile();

			// Refreshes the active-tribe caches before the workplace pass runs.
			CitizenManager.GetState().OnActiveTribesChanged();

			foreach (var citizen in citizens)
			{
				if (citizen.Workplace)
				{
					var assignedSlots = citizen.Workplace.GetSkillSlotsAssigment(citizen);
					// citizen.Tribe is read after the migration, so this tests the destination
					// tribe's skills.
					if (assignedSlots.Skill && !citizen.Tribe.TribeSkills.HasSkill(assignedSlots.Skill))
					{
						citizen.Workplace.RemoveWorker(citizen, true, assignedSlots, true, true);
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Gathers every blocking reason, too many active tribes or no missing ideology, before
		/// returning, so callers can report both. On success it outputs one missing combination
		/// chosen at random.
		/// </summary>
		public bool CanGenerateTribeForArriveOrEmerge(out EIdeologyCombinationType ideologyCombination, out VMResultDescriptionSet resultsSet)
		{
			resultsSet = new VMResultDescriptionSet();
			ideologyCombination = EIdeologyCombinationType.None;

			if (GetActiveTribes().Count >= Defaults.MaxTribeLevel)
			{
				resultsSet.Add(ResultDescriptionManager.Tribe_AlreadyEnoughTribes);
			}

			var missingIdeologies = MissingIdeologies();

			if (missingIdeologies.Count == 0)
			{
				resultsSet.Add(ResultDescriptionManager.Tribe_NoMissingIdeologies);
			}

			if (resultsSet.Set.Count > 0)
			{
				return false;
			}

			missingIdeologies.Shuffle();
			ideologyCombination = missingIdeologies[0];

			return true;
		}

		/// <summary>
		/// Two plus the bracket index. Below the first threshold the bracket is -1, so the
		/// suggestion is 1.
		/// </summary>
		public int GetSuggestedTribesCount()
		{
			return 2 + CitizensForNewTribeBracket();
		}

		/// <summary>
		/// Returns a tribe only when the colony is below its suggested tribe count, or when forced.
		/// Normally encounters alternate: after a tribe appears, the next call only resets
		/// ShowTravelersAtEncounter and returns false.
		/// </summary>
		public bool TryPullOutEncounterTribe(out PCCitizenTribe tribe, bool forceAnyTribeToAppear = false)
		{
			tribe = null;
			int suggestedTribesCount = GetSuggestedTribesCount();

			if (suggestedTribesCount <= GetActiveTribes().Count() && !forceAnyTribeToAppear)
			{
				return false;
			}

			// Reaching a higher bracket resets the pacing, so the first encounter there shows
			// travelers right away.
			if (EncounterTribeData.LastSuggestedTribesCountByBracket < suggestedTribesCount)
			{
				EncounterTribeData.LastSuggestedTribesCountByBracket = suggestedTribesCount;
				EncounterTribeData.ShowTravelersAtEncounter = true;
				EncounterTribeData.IsFirstEncounterAfterReachedBracket = true;
			}

			if (!EncounterTribeData.ShowTravelersAtEncounter && !forceAnyTribeToAppear)
			{
				EncounterTribeData.ShowTravelersAtEncounter = true;
				return false;
			}

			// May create a new preset instance as a side effect; see PullOutPresetTribe.
			tribe = TribeForEncounter();

			if (tribe)
			{
				tribe.AlreadyAppeared = true;
				EncounterTribeData.ShowTravelersAtEncounter = false;
				EncounterTribeData.IsFirstEncounterAfterReachedBracket = false;
			}
			else
			{
				// When no tribe was found, the next call tries again instead of skipping a turn.
				EncounterTribeData.ShowTravelersAtEncounter = true;
			}

			return tribe != null;
		}

		/// <summary>
		/// Counts how many thresholds the citizen count meets, minus one. Example: thresholds [10,
		/// 30, 60] and 35 citizens meet two thresholds, so the result is 1; with 5 citizens it is
		/// -1.
		/// </summary>
		public int CitizensForNewTribeBracket()
		{
			int citizenBraket = -1;
			for (int i = 0; i < Defaults.MinimumCitizensForNewTribeBrackets.Length; i++)
			{
				if (Citizens.Count() >= Defaults.MinimumCitizensForNewTribeBrackets[i])
				{
					citizenBraket++;
				}
			}

			return citizenBraket;
		}

		/// <summary>
		/// Search order: inactive regular tribes within the bracket's tier cap that have not
		/// appeared, narrowed to missing ideologies where possible, with a relation match preferred
		/// on the first encounter after a bracket. It then falls back to any inactive regular tribe
		/// that has not appeared, then to presets. A chosen preset is turned into a fresh instance.
		/// </summary>
		public PCCitizenTribe TribeForEncounter()
		{
			PCCitizenTribe resultTribe = null;
			// Clamps the bracket into the tier table, so -1 reads entry 0 and brackets beyond the
			// table read the last entry.
			var bracket = Math.Min(Math.Max(0, CitizensForNewTribeBracket()), Defaults.MaximumPrefferedTribeTierForBracket.Length - 1);

			var allPossibleTribesToShowOrder = Tribes.Except(GetActiveTribes())
				.ToList()
				.FindAll(tribe => tribe.Tier <= Defaults.MaximumPrefferedTribeTierForBracket[bracket]
					&& !tribe.IsPreset && !tribe.AlreadyAppeared);

			allPossibleTribesToShowOrder.Shuffle();

			var undergoingIdeologyCombinations = MissingIdeologies();

			allPossibleTribesToShowOrder = LeaveTribesWithIdeologiesOrAll(allPossibleTribesToShowOrder, undergoingIdeologyCombinations);

			var presetTribesToShowOrder = AvailableTribePresets.FindAll(tribe => tribe.Tier <= Defaults.MaximumPrefferedTribeTierForBracket[bracket]);
			presetTribesToShowOrder = LeaveTribesWithIdeologiesOrAll(presetTribesToShowOrder, undergoingIdeologyCombinations);

			// True in DebugModePresetTribes; otherwise a 50% draw, except on the first encounter
			// after a bracket.
			var prefereRegularTribeToPreset = DebugModePresetTribes || (!EncounterTribeData.IsFirstEncounterAfterReachedBracket && Random.Range(0f, 1f) < 0.5f);

			// Prefers a candidate that some active tribe rates at ideology difference 2.
			if (undergoingIdeologyCombinations.Count > 0 && EncounterTribeData.IsFirstEncounterAfterReachedBracket)
			{
				resultTribe = SelectRegularOrTribe(prefereRegularTribeToPreset, SelectTribeWithRelationLvlFromList(allPossibleTribesToShowOrder, undergoingIdeologyCombinations, 2), null);
			}

			if (resultTribe == null)
			{
				resultTribe = SelectRegularOrTribe(prefereRegularTribeToPreset, allPossibleTribesToShowOrder.FirstOrDefault(), null);
			}

			if (resultTribe == null)
			{
				// Drops the tier cap, so tribes from lower brackets can still show.
				var regularTribesToShowOrder = Tribes.Except(GetActiveTribes()).ToList()
					.FindAll(tribe => !tribe.IsPreset && !tribe.AlreadyAppeared);
				regularTribesToShowOrder.Shuffle();

				resultTribe = regularTribesToShowOrder.FirstOrDefault(); // show other tribes from lower brackets
			}

			if (resultTribe == null)
			{
				var presetTribes = Tribes.Except(GetActiveTribes()).ToList()
					.FindAll(tribe => tribe.IsPreset && !tribe.AlreadyAppeared);
				presetTribes.Shuffle();

				resultTribe = presetTribes.FirstOrDefault(); // preset tribes
			}

			// Presets are never handed out directly; a numbered instance is created in Tribes
			// instead.
			if (resultTribe && resultTribe.IsPreset)
			{
				resultTribe = PullOutPresetTribe(resultTribe);
			}

			return resultTribe;
		}

		/// <summary>
		/// Returns regular when it is non-null, otherwise preset.
		/// </summary>
		private PCCitizenTribe SelectRegularOrTribe(bool preferedPreset, PCCitizenTribe regular, PCCitizenTribe preset)
		{
			if (regular == null)
			{
				return preset;
			}

			return regular;
		}

		/// <summary>
		/// Keeps only tribes with a preferred ideology combination, but returns the input unchanged
		/// if that leaves nothing, so the filter never empties a pool.
		/// </summary>
		private List<PCCitizenTribe> LeaveTribesWithIdeologiesOrAll(List<PCCitizenTribe> tribes, List<EIdeologyCombinationType> preferedIdeologies)
		{
			var resultTribes = tribes.FindAll(tribe => preferedIdeologies.Contains(tribe.TribeIdeologyManager.IdeologyCombination));

			if (resultTribes.Count > 0)
			{
				return resultTribes;
			}

			return tribes;
		}

		/// <summary>
		/// Returns the first candidate, scanning active tribes in order, that appears in an active
		/// tribe's relations with LastIdeologyDifference equal to relationLvl, or null if there is
		/// none.
		/// </summary>
		private PCCitizenTribe SelectTribeWithRelationLvlFromList(List<PCCitizenTribe> tribes, List<EIdeologyCombinationType> preferedIdeologies, int relationLvl)
		{
			PCCitizenTribe resultTribe = null;

			foreach (var tribe in GetActiveTribes())
			{
				foreach (var possibleTribe in tribes)
				{
					if (tribe.GetRelations()
						.Where(x => x.Value.LastIdeologyDifference == relationLvl)
						.Select(relation => relation.Key)
						.Contains(possibleTribe))
					{
						resultTribe = possibleTribe;
						break;
					}
				}

				if (resultTribe)
				{
					break;
				}
			}

			return resultTribe;
		}

		public bool EmergeTribe(out PCCitizenTribe tribe)
		{
			return TryGenerateTribe(0, true, out tribe);
		}

		public bool ArriveTribe(int numberOfExternalCitizens, out PCCitizenTribe tribe)
		{
			return TryGenerateTribe(numberOfExternalCitizens, false, out tribe);
		}

		/// <summary>
		/// Emerge passes 0 external citizens and fills the new tribe by migration from active
		/// tribes; Arrive adds external citizens to the new tribe. Both log the blocking reasons
		/// and return false when no tribe may be generated.
		/// </summary>
		private bool TryGenerateTribe(int numberOfExternalCitizens, bool moveCitizensFromOtherTribes, out PCCitizenTribe tribe)
		{
			tribe = null;

			if (!CanGenerateTribeForArriveOrEmerge(out var ideologyCombination, out var resultsSet))
			{
				UnityEngine.Debug.LogError("Can't generate new Tribe.");

				foreach (var result in resultsSet.Set)
				{
					UnityEngine.Debug.LogError(result.DescripitonKey + ": " + result.DescripitonKey.GetTranslationFromId());
				}

				return false;
			}

			// Forced, so pacing and bracket limits do not block the pull; this can also create a
			// preset instance.
			CitizenManager.GetState().TryPullOutEncounterTribe(out tribe, true);

			//search for tribe with ideology to generate
			if (tribe == null && !moveCitizensFromOtherTribes)
			{
				tribe = Tribes.Except(GetActiveTribes()).ToList().FindAll(a => a.TribeIdeologyManager.IdeologyCombination == ideologyCombination).ToList().GetRandomElement();
			}

			//generate random tribe from list
			if (tribe == null)
			{
				var regularTribesToShowOrder = Tribes.Except(GetActiveTribes()).ToList()
					.FindAll(k => !k.IsPreset && !k.AlreadyAppeared);
				regularTribesToShowOrder.Shuffle();
				tribe = regularTribesToShowOrder.FirstOrDefault(); // show other tribes from lower brackets
			}

			if (tribe == null)
			{
				UnityEngine.Debug.LogError("Can't generate new Tribe.");
				return false;
			}

			if (moveCitizensFromOtherTribes)
			{
				foreach (var activeTribe in CitizenManager.GetActiveTribesListCopy())
				{
					// Tribes with no relation entry use level 0. Example: 20 citizens at a bracket
					// fraction of 0.25 send 5; the cast truncates, so 0.3 of 10 sends 3.
					int relationLevel = activeTribe.GetRelations().ContainsKey(tribe) ? activeTribe.GetRelations()[tribe].CurrentRelationLevel : 0;
					activeTribe.TribeCitizensManager.Migrate(tribe, (int)(activeTribe.Citizens.Count * Defaults.Data.EmergeTribePopulationBrackets[relationLevel]));
				}

				tribe.TribeCitizensManager.SetArriveTickIfNotSet();

				// The caches are refreshed only on the emerge path; the arrive path adds citizens
				// without this call.
				CitizenManager.GetState().OnActiveTribesChanged();
			}

			if (numberOfExternalCitizens > 0)
			{
				var newCitizens = tribe.TribeCitizensManager.AddCitizens(numberOfExternalCitizens, (PCLogisticPoint)null);
				// New arrivals join the first cluster, if any cluster exists.
				ClusterManager.GetState().Clusters.FirstOrDefault()?.ClusterCitizenManager.AddCitizens(newCitizens, "Arrive", null);
			}

			return true;
		}

		/// <summary>
		/// All combinations minus those held by active tribes; List.Remove drops one entry per
		/// tribe, and a combination shared by several tribes is removed once and then ignored.
		/// </summary>
		public List<EIdeologyCombinationType> MissingIdeologies()
		{
			var allPossibleIdeologyCombinations = PCCitizenTribeIdeologyManager.GenerateAllIdeologyCombinations();
			foreach (var tribe in GetActiveTribes())
			{
				allPossibleIdeologyCombinations.Remove(tribe.TribeIdeologyManager.IdeologyCombination);
			}

			return allPossibleIdeologyCombinations;
		}

		/// <summary>
		/// When no template with this combination is left in AvailableTribePresets, refills them
		/// from TribePresets, then draws a random template of that combination from the full pool
		/// and instantiates it.
		/// </summary>
		private PCCitizenTribe PullOutPresetTribe(EIdeologyCombinationType ideologyCombinationType)
		{
			var availablePresets = AvailableTribePresets.FindAll(tribe => tribe.TribeIdeologyManager.IdeologyCombination == ideologyCombinationType)
													   .ToList();

			if (availablePresets.Count == 0)
			{
				AvailableTribePresets.AddRange(TribePresets.FindAll(tribe => tribe.TribeIdeologyManager.IdeologyCombination == ideologyCombinationType));
			}

			var matchingPresets = TribePresets.FindAll(tribe => tribe.TribeIdeologyManager.IdeologyCombination == ideologyCombinationType)
											 .ToList();
			var tribe = matchingPresets.GetRandomElement();

			return PullOutPresetTribe(tribe);
		}

		/// <summary>
		/// Takes the template out of the available pool and builds a new tribe instance from its
		/// asset with a numbered suffix. It sets up leaders and preset details, registers relations
		/// and indexes, and enrolls the instance in every building's tribe filters.
		/// </summary>
		public PCCitizenTribe PullOutPresetTribe(PCCitizenTribe tribe)
		{
			AvailableTribePresets.Remove(tribe);

			var newTribe = GenericFactory.Create<PCCitizenTribe>(this, "Tribes");
			NumberOfGeneratedPresets++;
			newTribe.Initialize(tribe.Asset, "_" + NumberOfGeneratedPresets);
			newTribe.FinishInitialize();
			newTribe.TribeLeaderManager.ResetLeaders();
			newTribe.TribeLeaderManager.AssignExtraLeaders();
			newTribe.TribeLeaderManager.AssignLeaderForPresetTribe();
			newTribe.SetNewPresetDetails(newTribe.TribeIdeologyManager.IdeologyCombination);
			TribeRelationManager.AddNewTribe(newTribe);

			Tribes.Add(newTribe);
			TribesById.Add(newTribe.GetId(), newTribe);

			// Once every template has been drawn, the pool restarts from the full preset list.
			if (AvailableTribePresets.Count() == 0)
			{
				AvailableTribePresets.AddRange(TribePresets);
			}

			// Toggles the new tribe in each tribe filter of every building function instance that
			// exposes one.
			foreach (var building in BuildingManager.GetAllBuildings().Values)
			{
				foreach (var instance in building.BuildingInstances)
				{
					foreach (var function in instance.Functions)
					{
						if (function is IPCBuildingCitizenTribeFilterHandlerProvider tribeFilterHandlerProvider)
						{
							tribeFilterHandlerProvider.GetCitizenTribeFilterHandler().CitizenTribeFilter.ToggleTribeAllow(newTribe);
						}

						if (function is IPCBuildingFunctionModuleCitizensHolderProvider citizensManagerProvider)
						{
							citizensManagerProvider.CitizensHolderModule.CitizenTribeFilter.ToggleTribeAllow(newTribe);
						}
					}
				}
			}

			// Adds matching actors to the cached set directly; reading the property builds the
			// cache first if it was cleared.
			foreach (var actor in ActorsManager.GetState().GetAllActorsList())
			{
				if (actor.CheckIsAffiliatedWithTribe(newTribe) && tribe.IsActive())
				{
					CitizenManager.GetState().CachedAffiliatedActorsWithActiveTribes.Add(actor);
				}
			}

			return newTribe;
		}

		/// <summary>
		/// Unregisters from updates and time before clearing state; the collections are emptied and
		/// nulled below.
		/// </summary>
		public override void OnDestroy()
		{
			if (UpdateController && IsRegisteredAsUpdatable)
			{
				UpdateController.UnregisterRuntimeUpdatable(this);
			}

			// The time client is removed only when the game controller allows OnDestroy work for
			// this object.
			if (PCGameController.CanExecuteOnDestroyMethod(this))
			{
				TimeManager.UnregisterClient(this);
			}

			base.OnDestroy();

			// event subscribers must be manually removed because this component exists as long as the game is running and the subscriber don't have to.
			EventNonSerializedCitizenCreated = null;
			EventNonSerializedActiveTribesChanged = null;
			EventTribeActiveStatusChanged = null;
			EventSickCitizenChanged = null;
			EventSkillsInitialized = null;
			EventTribeSkillReduced = null;
			EventTotalCitizenCountChanged = null;
			EventFreeCitizenCountChanged = null;
			EventSkillPointsCountChanged = null;
			EventSkillLevelChanged = null;
			EventCitizenStatusChanged = null;
			EventTribeStatusChanged = null;
			EventTribeUnrestChanged = null;
			EventTribeBuildingBlockageChanged = null;

			Citizens?.Clear();
			Citizens = null;

			CauseStatusToDeathsCountForNotification?.Clear();
			CauseStatusToDeathsCountForNotification = null;

			CitizenDeathsOverTime?.Clear();
			CitizenDeathsOverTime = null;

			EncounterTribeData = null;

			HomelessCitizens?.Clear();
			HomelessCitizens = null;

			DefaultTribe = null;

			StartingTribes?.Clear();
			StartingTribes = null;

			Tribes?.Clear();
			Tribes = null;

			CumulativeTribes?.Clear();
			CumulativeTribes = null;

			TribePresets?.Clear();
			TribePresets = null;

			AvailableTribePresets?.Clear();
			AvailableTribePresets = null;

			TribesById?.Clear();
			TribesById = null;

			SkillsById?.Clear();
			SkillsById = null;

			LeadersById?.Clear();
			LeadersById = null;

			LeadersUsageById?.Clear();
			LeadersUsageById = null;

			ScavengingSkill = null;

			IdeologyById?.Clear();
			IdeologyById = null;

			StatusCategoryDemandTaskToRefresh?.Clear();
			StatusCategoryDemandTaskToRefresh = null;

			ActiveTribesTempList?.Clear();
			ActiveTribesTempList = null;

			_ActiveTribesHelper?.Clear();
			_ActiveTribesHelper = null;

			_ActiveTribesIDsHelper?.Clear();
			_ActiveTribesIDsHelper = null;

			_AffiliatedActorsWithActiveTribesHelper?.Clear();
			_AffiliatedActorsWithActiveTribesHelper = null;

			PreferredTribe = null;
		}

		/// <summary>
		/// Each schedule cycle may redraw the preferred tribe.
		/// </summary>
		private void OnCycleChanged(int cycle)
		{
			DrawPreferredTribe();
		}

		private void DrawPreferredTribe()
		{
			// Redraws only on days divisible by PrefferedTribeChange. Example: with 3, days 0, 3,
			// 6 and so on qualify. The current preferred tribe is excluded, so a redraw picks a
			// different tribe.
			if (TimeManager.GetCurrentDay() % Defaults.Data.PrefferedTribeChange != 0)
				return;

			PreferredTribe = Tribes.Where(t => t != PreferredTribe).ToList().GetRandomElement();
		}

		/// <summary>
		/// Syncs one category's demand notification with the live count: it creates one when the
		/// count is positive and none exists, solves it at zero, and otherwise rewrites its text
		/// with the new count.
		/// </summary>
		private void RefreshStatusCategoryTasks(PCCitizenStatusCategoryAsset statusCategory)
		{
			if (!statusCategory.IsInStatusCategoryDemandTask)
			{
				return;
			}

			var totalCount = CitizenManager.GetTotalCitizensCountWithActiveStatusCategory(statusCategory);

			var notifications = NotificationManager.TryGetNonStackableTaskByNotificationType(ENotificationType.StatusCategoryDemand);
			var existingNotification = notifications.IsNullOrEmpty()
				? null
				: notifications.FirstOrDefault(t => t.SourceData.StatusCategory.Data.ID == statusCategory.Data.ID);

			// No notification and no affected citizens means nothing to show.
			if (!existingNotification)
			{
				if (totalCount <= 0)
				{
					return;
				}

				var newNotification = NotificationManager.CreateNotificationObject<PCNotificationTask>(statusCategory.StatusCategoryDemandTaskLocKey(), statusCategory.GetIcon, ENotificationType.StatusCategoryDemand, new Dictionary<string, string> { { "TotalCount", totalCount.ToString() } })
				                                          .AsAlarming()
				                                          .SetSource(statusCategory, (PCNotificationStackableEntity)null, true);
				NotificationManager.SendTask(newNotification);

				return;
			}

			if (totalCount == 0)
			{
				existingNotification.TrySolve(_ => totalCount == 0, null);
			}

			// Tested again after TrySolve, so the text is rewritten only while the object still
			// tests as alive.
			if (existingNotification)
			{
				existingNotification.SetText(statusCategory.StatusCategoryDemandTaskLocKey(), new Dictionary<string, string> { { "TotalCount", totalCount.ToString() } });
			}
		}

		/// <summary>
		/// Unlocks when exactly five tribes are active at the moment the active set changes.
		/// </summary>
		private void TryUnlockAchievement_Diversity()
		{
			if (AchievementsManager.IsAchievementUnlocked("ach_diversity"))
			{
				return;
			}

			if (GetActiveTribes().Count == 5)
			{
				AchievementsManager.UnlockAchievement("ach_diversity");
			}
		}

		/// <summary>
		/// Subscribes to the game-loaded event so that the update registration can be restored once
		/// loading finishes.
		/// </summary>
		protected override void HandleDeserialization(StreamingContext context)
		{
			base.HandleDeserialization(context);

			lock (GameManager)
			{
				GameManager.EventGameLoaded += OnGameLoaded;
			}
		}

		/// <summary>
		/// Unsubscribes itself at once, so this runs a single time per deserialization.
		/// </summary>
		private void OnGameLoaded()
		{
			GameManager.EventGameLoaded -= OnGameLoaded;

			if (IsRegisteredAsUpdatable)
			{
				UpdateController.RegisterRuntimeUpdatable(this);
			}
		}
	}
}
