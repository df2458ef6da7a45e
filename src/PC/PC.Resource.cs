/*
 * Holds the runtime state of one game resource built from a resource asset: its stock, reserved
 * amount, storage limit and lock state. Every stock change goes through SetResourceValue, which
 * clamps at zero, raises change events and unlocks the resource when stock is positive.
 * ChangeResourceValue wraps it, compares the stock before and after against ResourceLimit to send
 * or clear stacked storage-limit notifications, and logs telemetry. StockLimitTaskEntity holds at
 * most one notification entry for this resource, and an existing entry is solved before a new one
 * is stacked. Initialize must run first, since it creates the value holder and subscribes the
 * listeners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using I2.Loc;
using IXRANEX;
using PC.Buildings;
using PC.Citizens;
using PC.Citizens.Needs;
using PC.Extensions;
using PC.Notifications;
using PC.Scenarios;
using PC.StoryChapters;
using PC.Traits;
using Rewired;
using UnityEngine;
using Zenject;

namespace PC
{
	[CreateAssetMenu(fileName = "Resource", menuName = "PC/Resource")]
	public class PCResource : VMAssetInstance<PCResourceAsset, PCDataGameResourcesTuple, PCResource>
	{
		/// <summary>
		/// Created in Initialize; while it is missing, reads return 0 and writes are ignored.
		/// </summary>
		[SerializeField] private PCIntValue IntValue;
		/// <summary>
		/// Next link in a chain that GetValueWithComplementary walks down and
		/// GetRootComplementaryResource walks up.
		/// </summary>
		[SerializeField] private PCResource NeedComplementaryResource;

		[field: SerializeField] public int SortIndex { get; private set; }

		[Inject] private ITimeManager TimeManager;
		[Inject] private PCResourceManager ResourceManager;
		[Inject] private PCTelemetryManager TelemetryManager;
		[Inject] private PCDefaults Defaults;
		[Inject] private PCCitizenNeedsDataManager NeedsDataManager;
		[Inject] private IGameManager GameManager;
		[Inject] private PCStoryChaptersManager StoryChaptersManager;
		[Inject] private PCCitizenManager CitizenManager;
		[Inject] private PCTraitsManager TraitsManager;
		[Inject] private PCScenarioManager ScenarioManager;
		[Inject] private PCNotificationManager NotificationManager;

		[field: SerializeField] public event Action<PCResource> ValueChanged;
		[field: SerializeField] public event Action<PCResource> ValueIncreased;
		[field: SerializeField] public event Action<PCResource> ValueDecreased;
		/// <summary>
		/// Raised on every SetResourceValue call, even when the value is unchanged, and carries the
		/// signed difference.
		/// </summary>
		public event Action<(PCResource Resource, int Value)> EventNonSerializedValueChanged;
		/// <summary>
		/// Unlock clears this after firing it, so subscribers are told about the unlock only once.
		/// </summary>
		public event Action<PCResource> EventNonSerializedResourceUnlocked;
		public event Action EventNonSerializedDailyProductionChanged;

		public Sprite Icon => Asset.GetIcon;
		
		public PCIntChangedEvent ResourceChangedEvent => Asset.ResourceValueChanged;

		[field: SerializeField] public int ResourceLimit { get; private set; }
		[field: SerializeField] public float PredictedUsage { get; private set; }

		/// <summary>
		/// Set to true in Initialize; Unlock clears it, and nothing in this class sets it back.
		/// </summary>
		[SerializeField] private bool Locked;

		/// <summary>
		/// Amount held back from the stock for pending uses; Unreserve floors it at zero.
		/// </summary>
		[SerializeField] private int ReservedValue;
		public int IncomingValue;
        
		/// <summary>
		/// This resource's entry in a stacked storage-limit task of either the reached or the
		/// almost-reached type; null when neither is shown.
		/// </summary>
		[SerializeField] private PCNotificationStackableEntity StockLimitTaskEntity;

		/// <summary>
		/// Filled by the Category getter on first access; being non-serialized, it is looked up
		/// again after a reload.
		/// </summary>
		[NonSerialized] private PCResourceUiCategoryAsset _Category;

		public void Initialize(PCResourceAsset asset, int sortIndex)
		{
			base.Initialize(asset);
			// The limit starts at the asset's base value, and AddLimit and RemoveLimit then move
			// it by tier amounts.
			ResourceLimit = Asset.Data.StorageLimitStarting;
			SortIndex = sortIndex;
			IntValue = CreateInstance<PCIntValue>();
			IntValue.ChangedEvent = ResourceChangedEvent;
			ChangeResourceValue(IntValue.Value);
			// Set after the value call, so any unlock that call triggered is overridden and the
			// resource starts locked.
			Locked = true;
			GameManager.AddOnGameInitializedListener(OnGameInitialized);
			// Removing the handler before adding it keeps a repeated Initialize from subscribing
			// it twice.
			TraitsManager.GetState().EventActiveTraitsChanged -= OnActiveTraitsChanged;
			TraitsManager.GetState().EventActiveTraitsChanged += OnActiveTraitsChanged;
		}

		public bool IsLocked()
		{
			return Locked;
		}

		public void Unlock()
		{
			if (Locked)
			{
				Locked = false;
				EventNonSerializedResourceUnlocked?.Invoke(this);
				EventNonSerializedResourceUnlocked = null;
			}
		}

		public int GetResourceValue()
		{
			if (!IntValue)
			{
				return 0;
			}
			
			return IntValue.Value;
		}

		/// <summary>
		/// Can be negative when more is reserved than held: 5 in stock with 8 reserved gives -3.
		/// </summary>
		public int GetResourceValueWithoutReserved()
		{
			return GetResourceValue() - ReservedValue;
		}

		public int GetReservedValue()
		{
			return ReservedValue;
		}

		public int GetResourceRequestCapacity(PCCitizen citizen = null)
		{
			// Example: a base capacity of 10 and a carrying modifier of 1.3 give 13.
			int value = Asset.Data.LogisticsRequestExecutorCapacity;
			if (citizen)
			{
				value = Mathf.RoundToInt(value * citizen.GetCarryingCapacityModifier());
			}

			return value;
		}
		
		public PCResourceUiCategoryAsset Category
		{
			get
			{
				// Unity's bool check also treats a destroyed category asset as missing, so it is
				// fetched again.
				if (!_Category)
				{
					_Category = ResourceManager.GetCategory(Asset.Data.ResourceCategory);
				}
			
				return _Category;
			}
		} 

		public string GetName => Asset.Name();
		
		public string GetNameKey => Asset.NameKey;
		
		public void SetResourceValue(int value)
		{
			if (!IntValue)
			{
				return;
			}

			int lastValue = IntValue.Value;
			// Negative targets are clamped, so this method never stores a stock below zero.
			if (value < 0)
			{
				value = 0;
			}

			IntValue.Value = value;
			// Computed from the clamped value, so it reports the change actually applied: setting
			// -4 on a stock of 3 gives -3.
			int valueChanged = value - lastValue;

			if (lastValue != value)
			{
				ValueChanged?.TryInvoke(this);
				if (lastValue < value)
				{
					ValueIncreased?.TryInvoke(this);
				}
				else
				{
					ValueDecreased?.TryInvoke(this);
				}
			}

			// Any positive stock unlocks the resource, even when the value did not change.
			if (IntValue.Value > 0)
			{
				Unlock();
			}

			EventNonSerializedValueChanged?.TryInvoke((this, valueChanged));
		}

		public void ChangeResourceValue(int changeValue, Tuple<string, string> additionalInfoData = null)
		{
			if (!IntValue)
			{
				return;
			}
			
			// The previous value is kept to detect crossing the limit in either direction.
			int prevValue = IntValue.Value;
			SetResourceValue(IntValue.Value + changeValue);

			// With a limit of 100, going from 95 to 102 sends the reached notifications. Going
			// from 102 to 90 raises the limit-unreached event and then runs the removal check.
			if (IntValue.Value >= ResourceLimit && prevValue < ResourceLimit)
			{
				TrySendResourceLimitNotifications();
			}
			else if (IntValue.Value < ResourceLimit)
			{
				if (prevValue >= ResourceLimit)
				{
					ResourceManager.GetState().InvokeResourceLimitUnreached(this);
				}
				
				TryRemoveResourceLimitNotifications();
			}

			// Telemetry receives the requested change, not the clamped one: -10 on a stock of 4 is
			// logged as -10 while the stock becomes 0.
			CallResourceValueChangeEventInTelemetry(changeValue, additionalInfoData);
			// Any nonzero change unlocks the resource, including a decrease on an empty stock.
			if (changeValue != 0)
			{
				Unlock();
			}
		}

		private void TrySendResourceLimitNotifications()
		{
			// Nothing is sent before the game is ready to play, while no story chapter is active,
			// or for a locked resource.
			if (!GameManager.IsGameReadyToPlay() || !StoryChaptersManager.GetState().CurrentChapter)
			{
				return;
			}

			if (IsLocked())
			{
				return;
			}

			PCNotificationTask task = NotificationManager.TryGetStackedTaskByNotificationType(ENotificationType.StorageLimit);
			// If this resource is already in the reached task, nothing is done. Otherwise its
			// current entry, such as an almost-reached one, is solved first, so the resource sits
			// in only one task.
			if (StockLimitTaskEntity)
			{
				if (task && task.StackableEntities.Contains(StockLimitTaskEntity))
				{
					return;
				}
				
				SolveEmptyLimitTask();
			}
			
			string notificationText = LocalizationStaticKeys.NOTIFICATIONS_StorageLimitReached_Notification;
			// A low-priority log is sent on each crossing, separate from the stacked task.
			PCNotificationLog log = NotificationManager
				.CreateNotificationObject<PCNotificationLog>(notificationText, Asset.GetIcon,ENotificationType.StorageLimit, new Dictionary<string, string>
				{
					{"Resource", Asset.Name()}
				})
				.AsLow()
				.SetSource(this);
			NotificationManager.SendLog(log);

			// With no reached task yet, a new one is built from the log. Otherwise this resource
			// is stacked onto the existing task, and the task text is rebuilt to list the stacked
			// resources.
			if (!task)
			{
				task = NotificationManager.CreateTaskFromLog(log)
					.SetIcon(PCDefaults.Instance.CommonVisualDefinition.CriticalWarningIcon)
					.Stack(out PCNotificationStackableEntity stackableEntity)
					.SetSource(this, stackableEntity);
				StockLimitTaskEntity = stackableEntity;
				NotificationManager.SendTask(task);
			}
			else
			{
				task
					.Stack(out PCNotificationStackableEntity stackableEntity)
					.SetSource(this, stackableEntity);
				task.SetText(notificationText, new Dictionary<string, string>
				{
					{"Resource", GetStorageLimitTaskText(task)}
				});
				StockLimitTaskEntity = stackableEntity;
			}
		}

		private void TryRemoveResourceLimitNotifications()
		{
			// Within 20% of the limit, the almost-reached task is shown instead of clearing. With
			// a limit of 100, a stock of 80 leaves a gap of 20 and counts as almost reached; 79
			// does not.
			if (ResourceLimit - IntValue.Value <= ResourceLimit * 0.2f)
			{
				CreateAlmostReachedLimitTask();
				return;
			}
			
			PCNotificationLog log = NotificationManager.GetLogs(ENotificationPriorityLevel.Critical, ENotificationType.StorageLimit)
				.FirstOrDefault(l => l.SourceData.Resource == this);
			if (log)
			{
				log.ForceDisplayEnd();
			}
			
			if (StockLimitTaskEntity)
			{
				PCNotificationTask task = (StockLimitTaskEntity.Parent as PCNotificationTask);
				task.TrySolve(StockLimitTaskEntity, null);
				StockLimitTaskEntity = null;

				// Unity's destroyed-object test means the text is refreshed only on a task that
				// still exists after solving.
				if (!task)
				{
					return;
				}
				
				task.SetText(task.NotificationType == ENotificationType.StorageLimit
					? LocalizationStaticKeys.NOTIFICATIONS_StorageLimitReached_Notification
					: LocalizationStaticKeys.NOTIFICATIONS_StorageLimitAlmostReached_Notification, new Dictionary<string, string>
				{
					{"Resource", GetStorageLimitTaskText(task)}
				});
			}
		}

		private void CreateAlmostReachedLimitTask()
		{
			// This runs only when the resource already has a limit entry, so it converts an
			// existing entry, such as a reached one, rather than creating one from nothing.
			if (!StockLimitTaskEntity || IsLocked())
			{
				return;
			}
			
			PCNotificationTask task = NotificationManager.TryGetStackedTaskByNotificationType(ENotificationType.StorageLimitAlmostReached);
			if (task && task.StackableEntities.Contains(StockLimitTaskEntity))
			{
				return;
			}
				
			SolveEmptyLimitTask();
			
			string notificationText = LocalizationStaticKeys.NOTIFICATIONS_StorageLimitAlmostReached_Notification;
			if (!task)
			{
				task = PCNotificationManager.Instance
					.CreateNotificationObject<PCNotificationTask>(notificationText, PCDefaults.Instance.CommonVisualDefinition.CriticalWarningIcon, ENotificationType.StorageLimitAlmostReached, new Dictionary<string, string>
					{
						{"Resource", Asset.Name()}
					})
					.AsLow()
					.Stack(out PCNotificationStackableEntity stackableEntity)
					.SetSource(this, stackableEntity);
				StockLimitTaskEntity = stackableEntity;
				NotificationManager.SendTask(task);
			}
			else
			{
				task
					.Stack(out PCNotificationStackableEntity stackableEntity)
					.SetSource(this, stackableEntity);

				task.SetText(notificationText, new Dictionary<string, string>
				{
					{"Resource", GetStorageLimitTaskText(task)}
				});
				StockLimitTaskEntity = stackableEntity;
			}
		}
		
		public void SolveEmptyLimitTask()
		{
			// Requires StockLimitTaskEntity to be set; callers in this class check it first.
			PCNotificationTask task = (StockLimitTaskEntity.Parent as PCNotificationTask);

			// The type is read before solving, so it is still known if the task is gone
			// afterwards.
			ENotificationType notificationType = task.NotificationType;
			
			task.TrySolve(StockLimitTaskEntity, null);
			StockLimitTaskEntity = null;

			if (notificationType == ENotificationType.StorageLimit)
			{
				// This looks up Low-priority logs, matching the low-priority log sent when the
				// limit is reached.
				PCNotificationLog log = NotificationManager.GetLogs(ENotificationPriorityLevel.Low, notificationType)
					.FirstOrDefault(l => l.SourceData.Resource == this);
				if (log)
				{
					log.ForceDisplayEnd();
				}
			}

			if (task)
			{
				string textKey = notificationType == ENotificationType.StorageLimit
					? LocalizationStaticKeys.NOTIFICATIONS_StorageLimitReached_Notification
					: LocalizationStaticKeys.NOTIFICATIONS_StorageLimitAlmostReached_Notification;
				task.SetText(textKey, new Dictionary<string, string>
				{
					{"Resource", GetStorageLimitTaskText(task)}
				});
			}
		}

		private string GetStorageLimitTaskText(PCNotificationTask task)
		{
			// Up to three stacked resources are named in a comma list, such as "A, B, C". With
			// four or more, only the count is shown, such as "4".
			if (task.StackableEntities.Count <= 3)
			{
				return string.Join(", ", task.StackableEntities.Select(e => e.SourceData.Resource.GetName));
			}

			return task.StackableEntities.Count.ToString();
		}
		
		public void SetNeedComplementaryResource(PCResource resource)
		{
			NeedComplementaryResource = resource;
		}
		public PCResource GetNeedComplementaryResource()
		{
			return NeedComplementaryResource;
		}

		public bool HasNeedComplementaryResource()
		{
			// Unity's implicit bool conversion makes this true only for an assigned resource that
			// has not been destroyed.
			return NeedComplementaryResource;
		}

		public PCResource GetRootComplementaryResource()
		{
			// Climbs from child to parent until it reaches a resource that no other resource lists
			// as its complement.
			if (!IsComplementaryResource(out PCResource parentResource))
			{
				return this;
			}

			return parentResource.GetRootComplementaryResource();
		}

		public bool IsComplementaryResource(out PCResource parentResource)
		{
			// Linear scan over all resources. If several resources point to this one, the first in
			// the dictionary's enumeration order is returned.
			foreach (PCResource resource in ResourceManager.GetState().ResourceById.Values)
			{
				if (resource.HasNeedComplementaryResource() && resource.GetNeedComplementaryResource() == this)
				{
					parentResource = resource;
					return true;
				}
			}

			parentResource = null;
			return false;
		}
		
		public int GetValueWithComplementary()
		{
			if (!HasNeedComplementaryResource())
			{
				return GetResourceValue();
			}

			// Sums along the chain: A holding 5 with complement B holding 3, whose complement C
			// holds 2, gives 10.
			return NeedComplementaryResource.GetValueWithComplementary() + GetResourceValue();
		}

		public bool CanGatherMoreResource(out int availableCount)
		{
			return ResourceManager.CanGatherMoreResource(this, out availableCount);
		}
		
		public bool IsCountedOnHealthSufferingCalculation()
		{
			return Asset.Data.HealthSufferingCount;
		}

		public float GetHealthInfectionRateOnConsumption()
		{
			return Asset.Data.HealthInfectionRateOnConsumption;
		}
		
		public string GetHealthCauseLog()
		{
			return Asset.Data.HealthCauseLog;
		}

		public void Reserve(int quantity)
		{
			ReservedValue += quantity;
		}

		public void Unreserve(int quantity)
		{
			ReservedValue -= quantity;
			// Floors at zero: unreserving 5 from 3 leaves 0.
			ReservedValue = Mathf.Max(ReservedValue, 0);
		}

		void PrecalculatePredictedUsage()
		{
			// Only the Need prediction method is computed; any other method leaves PredictedUsage
			// at its serialized value.
			if (Asset.Data.PredictionMethod == PCDataGameResourcesTuple.EPredictionMethod.Need)
			{
				PCCitizenNeedAsset relatedNeed = NeedsDataManager.GetState().NeedsAssetsByID[Asset.Data.PredictionNeed];
				PCCitizenFulfillmentInstance relatedActivity = NeedsDataManager.GetState().ActivitiesFulfillmentsByID[Asset.Data.PredictionActivity];
				var relatedActivityThresholds = relatedNeed.Data.ActivityThreshold.Where(t => NeedsDataManager.GetState().ActivitiesByID[t.Item3].Asset.Data.ActivityFulfillmentsResources.Contains(relatedActivity.Data.ID));
				int averageChange = CitizenManager.GetAverageFulfillmentNeedChange(relatedActivity.Data.ID, relatedActivity.Data.NeedsChange.First(n => n.Item1 == relatedNeed.Data.ID).Item2);
				// When the activity has no requirement for this resource, value stays 0 and so
				// does the predicted usage.
				if (!relatedActivity.ResourcesRequirement.ValueByResource.TryGetValue(this, out int value))
				{
					Debug.LogError($"PrecalculatePredictedUsage: relatedActivity({relatedActivity.name}).ResourcesRequirement.ValueByResource haven't {GetId()}");
				}
				
				// For a positive need, the gap runs from the last matching threshold's second
				// bound to the top of the range; otherwise it is the first threshold's first
				// bound.
				int valueByThreshold = relatedNeed.Data.IsPositive ? relatedNeed.Data.NeedValueRange.y - relatedActivityThresholds.Last().Item2 : relatedActivityThresholds.First().Item1; ;

				float averageValueChange = CitizenManager.GetAverageNeedValueChange(relatedNeed.Data.ID);
				int valueChange = ScenarioManager.GetState().DifficultyLevel.SelectBracketValueForCategory(DifficultyLevel.CategoryType.GoodsConsumption, relatedNeed.Data.NeedValueChanges);
				// Falls back to the difficulty-selected change when the citizens' average is zero,
				// which also keeps the divisor below nonzero.
				averageValueChange = averageValueChange == 0 ? valueChange : averageValueChange;
				// Share of the need range restored per fulfillment, times the resource cost,
				// divided by the cycles the need takes to fall through the gap. Example: 50/100 *
				// 2 = 1; a gap of 40 at 4 per step is 10 steps, times 10 ticks is 100 ticks, over
				// 50 ticks per cycle is 2 cycles, giving 0.5.
				PredictedUsage = Mathf.Abs((float)averageChange / relatedNeed.Data.NeedValueRange.y * value / (valueByThreshold / averageValueChange * Defaults.Data.NeedValueChangeTicks / Defaults.Data.BaseTicksPerCycle));
			}
		}

		public bool IsHumanTypeResource()
		{
			ResourceCategoriesAssets category = ResourceManager.ResourceCategoriesAssets;
			string id = Category.Data.ID;
			// True for both the human and the tribe template categories; IsHumanCategory checks
			// only the first.
			return id == category.HumanResourceCategory.Data.ID ||
			       id == category.TribeTemplateCategory.Data.ID;
		}
		
		public bool IsHumanCategory()
		{
			return Category.Data.ID == ResourceManager.ResourceCategoriesAssets.HumanResourceCategory.Data.ID;
		}

		private void OnActiveTraitsChanged(PCTraitInstance trait, bool active)
		{
			
		}
		
		private void OnGameInitialized()
		{
			// Unsubscribes itself, so the prediction is computed once.
			GameManager.RemoveOnGameInitializedListener(OnGameInitialized);
			PrecalculatePredictedUsage();
		}

		public void AddLimit(int storageTier)
		{
			// Tiers are 1-based, so tier 1 reads index 0. The notification state is rechecked
			// against the raised limit.
			ResourceLimit += Asset.Data.StorageLimitIncreasePerTier[storageTier - 1];
			TryRemoveResourceLimitNotifications();
		}
		
		public void RemoveLimit(int storageTier)
		{
			ResourceLimit -= Asset.Data.StorageLimitIncreasePerTier[storageTier - 1];
			// Lowering the limit to or below the current stock sends the reached notifications
			// without any value change.
			if (IntValue.Value >= ResourceLimit)
			{
				TrySendResourceLimitNotifications();
			}
		}

		public bool CheckGlobalAccessFromBuilding(PCBuildingInstance buildingInstance)
		{
			return Asset.Data.IsGlobal || buildingInstance.HasAccessToGlobalStorage;
		}

		public void InvokeEventNonSerializedDailyProductionChanged()
		{
			EventNonSerializedDailyProductionChanged?.Invoke();
		}
		
		public void CallResourceValueChangeEventInTelemetry(int changeValue, Tuple<string, string> additionalInfoData)
		{
			// Skipped until the telemetry host is initialized, and for zero changes.
			if (!TelemetryManager.HostIsInitialized || changeValue == 0)
			{
				return;
			}

			var value = new
			{
				Daytime = TelemetryManager.Telemetry_Daytime,
				AdditionalInfo = additionalInfoData?.Item1 ?? "",
				AdditionalType = additionalInfoData?.Item2 ?? "",
				ResourceId = GetId(),
				Value = changeValue,
				NewResourceValue = IntValue.Value,
				Tick = TimeManager.CurrentTick
			};
			TelemetryManager.TrySetEvent("resource_value_changed", value);
		}
	}
}
