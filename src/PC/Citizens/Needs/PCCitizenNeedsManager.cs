/*
 * Keeps one citizen's needs and runs its activity loop. Initialize builds need instances from the
 * data manager's assets (high needs come later from the tribe) and starts a search once the
 * citizen has a residence. Each search disposes the previous chooser, then creates and runs a
 * pooled choose-activity command. A chosen command becomes CurrentExecutionCommand and is
 * executed, and when it completes or is interrupted the next search starts; a failed choice queues
 * a retry through a tick event. Alongside this it keeps per-fulfillment leisure timers that hide
 * recently used leisure fulfillments, and scavenger need values that are queued and then applied
 * in one batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PC.Logistics;
using Sirenix.Serialization;
using Sirenix.Utilities;
using UnityEngine;
using IXRANEX;
using Zenject;
using Object = UnityEngine.Object;

namespace PC.Citizens.Needs
{
	// -- Manager --
	public class PCCitizenNeedsManager : VMSerializableScriptableObject, IDisposable
	{
		[Inject] private PCCitizenNeedsDataManager NeedsDataManager;
		[Inject] private PCDefaults Defaults;
		[Inject] private PCCitizenScheduleManager ScheduleManager;
		[Inject] private PCExecutorsManager ExecutorsManager;

		[field: SerializeField] public PCCitizen Owner { get; private set; }

		/// <summary>
		/// The activity command being run for Owner; it is replaced only in
		/// OnChooseActivityCommandCompleted and cleared by Dispose or TryFixIncorrectExecutor.
		/// </summary>
		[field: SerializeField] public ICitizenNeedActivityExecuteCommand CurrentExecutionCommand { get; private set; }
		/// <summary>
		/// Keyed by fulfillment ID: an entry means that leisure fulfillment was used recently, and
		/// GetActivityAvailableFulfillments hides it until its timer ends or the entry is removed.
		/// </summary>
		[field: SerializeField] [field: OdinSerialize] public Dictionary<string, PCTimeTickBasedEvent> LeisureFulfillmentLockTickEvents { get; private set; } = new();
		[SerializeField] private List<PCCitizenNeedInstance> _Needs;
		public IReadOnlyList<PCCitizenNeedInstance> Needs => _Needs;
		/// <summary>
		/// Pending retry after a failed choice, held so a new search or Dispose can unregister it
		/// before it fires.
		/// </summary>
		[SerializeField] [OdinSerialize] private PCTimeTickBasedEvent QueuedSearch;
		[SerializeField] private PCCitizenNeedsChooseActivityCommand ChooseActivityCommand;
		public PCCitizenNeedsChooseActivityCommand GetChooseActivityCommand => ChooseActivityCommand;
		public bool DisableNeedsChange;
		[field: SerializeField] public HashSet<string> BlockedActivities { get; private set; } = new();

		[field: SerializeField] public event Action EventActivityCommandCompleted;
		public event Action EventNonSerializedLockChanged;
		public event Action EventNonSerializedActivityExecutionStatusChanged;
		/// <summary>
		/// Values waiting for ActivateScavengerNeedsValues; there is one entry per need, so a later
		/// enqueue for the same need overwrites the earlier value.
		/// </summary>
		[SerializeField] private Dictionary<PCCitizenNeedInstance, int> _ScavengerQueuedNeedValues = new();

		/// <summary>
		/// Set first in Dispose so that a late chooser failure or a new search preparation does
		/// nothing afterwards.
		/// </summary>
		[SerializeField] private bool WasDisposed;

		public void InvokeEventActivityExecutionStatusChanged()
		{
			EventNonSerializedActivityExecutionStatusChanged?.Invoke();
		}

		/// <summary>
		/// High needs are skipped here because they depend on the tribe; SetHighNeeds adds them
		/// once OnTribeAssigned fires. A citizen with no residence waits for EventResidenceChanged
		/// before its first search.
		/// </summary>
		public void Initialize(PCCitizen owner)
		{
			_Needs = new List<PCCitizenNeedInstance>();
			Owner = owner;

			foreach (var needAsset in NeedsDataManager.NeedAssetSet.GetAssets())
			{
				if (needAsset.Data.IsHighNeed)
					continue;
				CreateNeedInstance(needAsset, owner);
			}

			ScheduleManager.EventPhase += OnPhase;
			Owner.EventTribeAssigned += OnTribeAssigned;
			if (Owner.Residence == null)
			{
				Owner.EventResidenceChanged += OnOwnerResidenceChanged;
				return;
			}

			FindNewActivityToExecute();
		}

		/// <summary>
		/// One-shot: it unsubscribes itself, so only the first residence change starts a search
		/// from here.
		/// </summary>
		private void OnOwnerResidenceChanged()
		{
			Owner.EventResidenceChanged -= OnOwnerResidenceChanged;
			FindNewActivityToExecute();
		}

		public void UnlockAllNeeds()
		{
			_Needs.ForEach(need => need.Unlock());
		}

		public void UnlockHighNeed(string highNeedId)
		{
			CreateNeedIfNotExist(highNeedId);
			_Needs.First(need => need.name == highNeedId).Unlock();
		}

		public void UnlockHighNeeds(IEnumerable<string> highNeedId)
		{
			highNeedId.ForEach(UnlockHighNeed);
		}

		/// <summary>
		/// Makes the citizen's high needs match the tribe's list. Example: the tribe lists {X, Y}
		/// and the citizen has high needs {Y, Z}; Z is disposed and removed, X is created and Y
		/// stays. The removals are materialized with ToList before ForEach because
		/// RemoveNeedInstance edits _Needs.
		/// </summary>
		public void SetHighNeeds()
		{
			var highNeeds = Owner.Tribe.Asset.Data.HighNeeds;

			_Needs.Where(need => need.Data.IsHighNeed && !highNeeds.Contains(need.Data.ID)).ToList()
				.ForEach(RemoveNeedInstance);

			var existingNeedIds = _Needs.Where(need => need.Data.IsHighNeed).Select(need => need.Data.ID);
			highNeeds.Except(existingNeedIds).ToList().ForEach(CreateNeedIfNotExist);
		}

		/// <summary>
		/// Unsubscribes on the first call, so later tribe assignments do not resync high needs
		/// through this handler.
		/// </summary>
		private void OnTribeAssigned(PCCitizen citizen)
		{
			Owner.EventTribeAssigned -= OnTribeAssigned;
			SetHighNeeds();
		}

		public bool HasNeed(string needId)
			=> _Needs.Exists(need => need.Data.ID.Equals(needId));

		public PCCitizenNeedInstance GetHealthNeed()
			=> Needs.FirstOrDefault(need => need.IsHealthNeed);

		/// <summary>
		/// Filled on the first successful lookup and left out of JSON; while no leisure need
		/// exists, each call searches again.
		/// </summary>
		[JsonIgnore] private PCCitizenNeedInstance LeisureNeed;
		public PCCitizenNeedInstance GetLeisureNeed()
		{
			if (LeisureNeed == null)
				LeisureNeed = Needs.FirstOrDefault(need => need.IsLeisureNeed);
			return LeisureNeed;
		}

		/// <summary>
		/// Does nothing when the need already exists or when the data manager's state has no asset
		/// for the ID.
		/// </summary>
		public void CreateNeedIfNotExist(string highNeedId)
		{
			if (HasNeed(highNeedId) || !NeedsDataManager.GetState().NeedsAssetsByID.TryGetValue(highNeedId, out var needAsset))
				return;

			CreateNeedInstance(needAsset, Owner);
		}

		private void CreateNeedInstance(PCCitizenNeedAsset needAsset, PCCitizen owner)
		{
			var needInstance = GenericFactory.Create<PCCitizenNeedInstance>(this, "Needs");
			needInstance.Initialize(needAsset, owner);
			_Needs.Add(needInstance);
		}

		public void RemoveNeedInstanceById(string highNeedId)
		{
			var needInstance = _Needs.Find(n => n.Data.ID.Equals(highNeedId));
			if (needInstance != null)
				RemoveNeedInstance(needInstance);
		}

		private void RemoveNeedInstance(PCCitizenNeedInstance needInstance)
		{
			needInstance.Dispose();
			_Needs.Remove(needInstance);
		}

		/// <summary>
		/// When the command belongs to another executor it is dropped, and this phase is not passed
		/// on.
		/// </summary>
		private void OnPhase(string phaseName)
		{
			if (TryFixIncorrectExecutor())
				return;

			CurrentExecutionCommand?.HandlePhaseChange(phaseName);
		}

		/// <summary>
		/// Returns true when a need with that Data.ID exists, through UnityEngine.Object's
		/// conversion to bool.
		/// </summary>
		public bool TryGetNeedInstanceByID(string id , out PCCitizenNeedInstance needInstance)
		{
			needInstance=Needs.FirstOrDefault(need => need.Data.ID == id);
			return needInstance;
		}
	
		public PCCitizenNeedInstance GetNeedInstanceByID(string id)
			=> Needs.FirstOrDefault(need => need.Data.ID == id);

		/// <summary>
		/// Null or destroyed entries and locked needs are skipped.
		/// </summary>
		public void UpdateNeeds()
		{
			foreach (var need in _Needs)
			{
				if (need && !need.IsLocked)
					need.UpdateValues();
			}
		}
		
		/// <summary>
		/// Nothing is refreshed at all while the current command is locked.
		/// </summary>
		public void RefreshNeedsStatuses()
		{
			if (CurrentExecutionCommand is { IsLocked: true })
				return;

			foreach (var need in _Needs)
			{
				if (need && !need.IsLocked)
					need.RefreshStatus();
			}
		}

		public void LockCurrentActivity()
		{
			if (CurrentExecutionCommand != null)
			{
				CurrentExecutionCommand.IsLocked = true;
				EventNonSerializedLockChanged?.Invoke();
			}
		}

		public void UnlockCurrentActivity()
		{
			if (CurrentExecutionCommand == null)
				return;

			CurrentExecutionCommand.IsLocked = false;
			EventNonSerializedLockChanged?.Invoke();

			// A command that finished while locked had its completion ignored; the search restarts
			// here instead.
			// A citizen marked to be killed dies when the unlock interrupts its command, which
			// leaves none.
			if (CurrentExecutionCommand is { IsCompleted: true })
				FindNewActivityToExecute();
		}

		public void FindNewActivityToExecute()
		{
			PrepareToFindNewActivity();
			ChooseActivityCommand.Run();
		}

		/// <summary>
		/// Order matters: the pending retry is cleared first so it cannot start a second search,
		/// then statuses are refreshed, then any previous chooser is disposed before a new pooled
		/// one is created and subscribed. After Dispose this returns at once.
		/// </summary>
		public void PrepareToFindNewActivity()
		{
			if (WasDisposed)
				return;

			ClearQueuedSearch();
			RefreshNeedsStatuses();
			if (ChooseActivityCommand != null)
			{
				ChooseActivityCommand.Dispose();
				ChooseActivityCommand = null;
			}

			ChooseActivityCommand = PoolingManager.Create<PCCitizenNeedsChooseActivityCommand>(this);
			ChooseActivityCommand.Initialize(this);
			ChooseActivityCommand.Completed += OnChooseActivityCommandCompleted;
			ChooseActivityCommand.Failed += OnChooseActivityCommandFailed;
		}

		/// <summary>
		/// Ignores a repeat of the current command, and disposes a new one while the current one is
		/// locked. Otherwise the new command takes the field before the old one is disposed; it is
		/// then parented, its completion and interruption are wired to FindNewActivityToExecute,
		/// and it is executed for Owner.
		/// </summary>
		private void OnChooseActivityCommandCompleted(ICitizenNeedActivityExecuteCommand executionData)
		{
			if (CurrentExecutionCommand != null)
			{
				if (CurrentExecutionCommand == executionData)
					return;
				if (CurrentExecutionCommand.IsLocked)
				{
					executionData.Dispose();
					return;
				}

				var oldCommand = CurrentExecutionCommand;
				CurrentExecutionCommand = executionData;
				oldCommand.Dispose();
			}
			else
				CurrentExecutionCommand = executionData;

			CurrentExecutionCommand.SetParent(this);
			CurrentExecutionCommand.EventActivityCompleted += FindNewActivityToExecute;
			CurrentExecutionCommand.EventActivityInterrupted += FindNewActivityToExecute;
			CurrentExecutionCommand.Execute(Owner);

			EventActivityCommandCompleted?.Invoke();
		}

		/// <summary>
		/// Does not search again at once. It unregisters any earlier pending retry, then waits on a
		/// tick-based event initialized with 25, which runs ExecuteQueuedSearch.
		/// </summary>
		private void OnChooseActivityCommandFailed(ICitizenNeedActivityExecuteCommand executionData)
		{
			if (WasDisposed)
				return;

			ClearQueuedSearch();
			QueuedSearch = PoolingManager.Create<PCTimeTickBasedEvent>()
				.Initialize(25, ExecuteQueuedSearch);
		}

		/// <summary>
		/// Clears the reference before searching, so the search's own ClearQueuedSearch does not
		/// unregister this event, which has already fired.
		/// </summary>
		private void ExecuteQueuedSearch(PCTimeTickBasedEvent timeTickBasedEvent)
		{
			QueuedSearch = null;
			FindNewActivityToExecute();
		}

		private void ClearQueuedSearch()
		{
			if (QueuedSearch == null)
				return;

			QueuedSearch.Unregister(ExecuteQueuedSearch);
			QueuedSearch = null;
		}

		public bool HasUnlockedNeed(string needId)
			=> Needs.Any(need => need.name == needId && !need.IsLocked);

		public void BlockActivity(string activityId)
		{
			BlockedActivities.Add(activityId);
		}

		public void UnblockActivity(string activityId)
		{
			BlockedActivities.Remove(activityId);
		}

		/// <summary>
		/// Starts a timer that hides a used leisure fulfillment. It is skipped for non-leisure
		/// categories, for an ID that already has a timer (the running timer is not restarted), for
		/// disliked fulfillments and for ones the tribe's traits lock.
		/// </summary>
		public void LockLeisureFulfillment(PCCitizenFulfillmentInstance fulfillmentInstance)
		{
			var fulfillmentName = fulfillmentInstance.Data.ID;

			if (fulfillmentInstance.GetCategory() != PCDataActivitiesFulfillmentsTuple.ECategory.LeisureCategory)
				return;
			if (LeisureFulfillmentLockTickEvents.ContainsKey(fulfillmentName))
				return;
			if (Owner.Tribe.DislikedFulfillments.Contains(fulfillmentName))
				return;

			//check traits to see if locked
			if (Owner.Tribe.TribeTraitsManager.IsFulfillmentLocked(fulfillmentName))
				return;


			var timeTickBasedEvent = PoolingManager.Create<PCTimeTickBasedEvent>();
			timeTickBasedEvent.Initialize(Defaults.LockUsedFulfillmentTime,
				OnLeisureLockDurationFinished,fulfillmentInstance);
			LeisureFulfillmentLockTickEvents[fulfillmentName] = timeTickBasedEvent;
		}

		/// <summary>
		/// Drops trait-locked fulfillments; for leisure activities it also drops disliked ones and
		/// those with a running timer. Example: fulfillments [A, B, C] with C trait-locked and B
		/// disliked give [A]; if A has a timer the list becomes empty, so A's timer is removed and
		/// [A] is returned, keeping at least one option. A list that is empty after dislikes are
		/// removed is returned as it is.
		/// </summary>
		public IEnumerable<string> GetActivityAvailableFulfillments(PCCitizenActivityInstance activity)
		{
			IReadOnlyCollection<string> locks = Owner.Tribe.TribeTraitsManager.FulfillmentLocks;
			var fulfillments = activity.Asset.Data.ActivityFulfillmentsResources.Except(locks).ToList();

			if (activity.Asset.Data.Type == PCDataCitizenActivitiesTuple.EType.Leisure)
			{
				var dislikedFulfillments = Owner.Tribe.DislikedFulfillments;
				for (var i = fulfillments.Count - 1; i >= 0; i--)
				{
					var fulfillmentName = fulfillments[i];
					if (dislikedFulfillments.Contains(fulfillmentName))
						fulfillments.RemoveAt(i);
				}

				if (fulfillments.IsNullOrEmpty())
					return fulfillments;

				var usedFulfillmentsWithTimers = LeisureFulfillmentLockTickEvents.Keys;

				// Stays null only when no timers exist; in that case the list is non-empty at this
				// point, so a null backup is never reached.
				List<string> atLeastOneFulfillmentBackup = null;
				if (!usedFulfillmentsWithTimers.IsNullOrEmpty())
				{
					atLeastOneFulfillmentBackup = new List<string>(fulfillments);
					for (var i = fulfillments.Count - 1; i >= 0; i--)
					{
						if (usedFulfillmentsWithTimers.Contains(fulfillments[i]))
							fulfillments.RemoveAt(i);
					}
				}

				if (!fulfillments.IsNullOrEmpty())
					return fulfillments;

				UnlockLeisureFulfillments(atLeastOneFulfillmentBackup);
				return atLeastOneFulfillmentBackup;
			}
			
			return fulfillments;
		}

		private void UnlockLeisureFulfillments(IEnumerable<string> fulfillmentIdsToUnlock)
		{
			foreach (var fulfillmentId in fulfillmentIdsToUnlock)
				RemoveFulfillmentTickLock(fulfillmentId);
		}

		/// <summary>
		/// Missing IDs are ignored; otherwise the callback is unregistered before the entry is
		/// removed, so OnLeisureLockDurationFinished is no longer called for it.
		/// </summary>
		private void RemoveFulfillmentTickLock(string fulfillmentId)
		{
			if (!LeisureFulfillmentLockTickEvents.ContainsKey(fulfillmentId))
				return;

			LeisureFulfillmentLockTickEvents[fulfillmentId].Unregister(OnLeisureLockDurationFinished);
			LeisureFulfillmentLockTickEvents.Remove(fulfillmentId);
		}

		/// <summary>
		/// Reads the fulfillment instance that LockLeisureFulfillment passed as the timer's first
		/// parameter to find the entry to remove.
		/// </summary>
		private void OnLeisureLockDurationFinished(PCTimeTickBasedEvent timeTickBasedEvent)
		{
			var fulfillmentInstance = timeTickBasedEvent.Parameters[0] as PCCitizenFulfillmentInstance;
			LeisureFulfillmentLockTickEvents.Remove(fulfillmentInstance.Data.ID);
		}

		/// <summary>
		/// Acts only when a lock is switched on, and then drops the leisure timers for those IDs;
		/// switching a lock off changes nothing here.
		/// </summary>
		public void UpdateFulfillmentsLock(string[] fulfillmentsIds, bool lockActivated)
		{
			if (!lockActivated)
				return;

			foreach (var fulfillmentId in fulfillmentsIds)
				RemoveFulfillmentTickLock(fulfillmentId);
		}

		public void EnqueueScavengerNeedValue(PCCitizenNeedInstance needInstance, int value)
		{
			_ScavengerQueuedNeedValues[needInstance] = value;
		}

		/// <summary>
		/// Applies every queued value, refreshes statuses once and empties the queue; with an empty
		/// queue nothing happens, not even the refresh.
		/// </summary>
		public void ActivateScavengerNeedsValues()
		{
			if (_ScavengerQueuedNeedValues.Count == 0)
				return;

			foreach (var (key, value) in _ScavengerQueuedNeedValues)
				key.SetValue(value);

			RefreshNeedsStatuses();
			_ScavengerQueuedNeedValues.Clear();
		}

		/// <summary>
		/// Teardown order: the flag is set first, needs are disposed, leisure timers lose their
		/// callback, the current command's handlers are removed, and the chooser is unsubscribed
		/// and disposed. Then the external events and any pending retry are released, and the
		/// object is destroyed immediately.
		/// </summary>
		public void Dispose()
		{
			WasDisposed = true;
			
			foreach (var need in _Needs)
				need.Dispose();

			foreach (var fulfillmentEvent in LeisureFulfillmentLockTickEvents)
				fulfillmentEvent.Value.Unregister(OnLeisureLockDurationFinished);


			if (CurrentExecutionCommand != null)
			{
				CurrentExecutionCommand.EventActivityCompleted -= FindNewActivityToExecute;
				CurrentExecutionCommand.EventActivityInterrupted -= FindNewActivityToExecute;
				CurrentExecutionCommand = null;
			}

			if (ChooseActivityCommand)
			{
				ChooseActivityCommand.Completed -= OnChooseActivityCommandCompleted;
				ChooseActivityCommand.Failed -= OnChooseActivityCommandFailed;
				ChooseActivityCommand.Dispose();
				ChooseActivityCommand = null;
			}

			ScheduleManager.EventPhase -= OnPhase;
			Owner.EventTribeAssigned -= OnTribeAssigned;

			ClearQueuedSearch();
			DestroyImmediate(this);
		}

		/// <summary>
		/// Example output: an unlocked command gives "Citizen [id] | activityId " and a locked one
		/// ends in " | LOCKED"; with no command, "None" stands in the activity position.
		/// </summary>
		public string GetDebugActivityString()
		{
			var current = CurrentExecutionCommand == null ? "None" : CurrentExecutionCommand.ActivityInstance.Asset.Data.ID;
			var status = CurrentExecutionCommand != null && CurrentExecutionCommand.IsLocked ? " | LOCKED" : "";
			return $"Citizen [{Owner.ID}] | {current} {status}";
		}

		/// <summary>
		/// Detects a current command whose executor is not Owner. It logs the mismatch, drops the
		/// command, asks Owner to TryToFixUnlock and returns true; otherwise it returns false.
		/// </summary>
		private bool TryFixIncorrectExecutor()
		{
			if (CurrentExecutionCommand != null && CurrentExecutionCommand.GetExecutor != Owner)
			{
				Debug.LogError("[FIX TRY] Incorrect executor: [" + CurrentExecutionCommand.GetExecutor.ID + "] is assigned to [" + Owner.ID + "]");
				CurrentExecutionCommand = null;
				Owner.TryToFixUnlock();
				return true;
			}

			return false;
		}

		/// <summary>
		/// After loading, lets the chooser restore itself and then checks the restored command's
		/// executor.
		/// </summary>
		public void OnGameLoaded()
		{
			if (ChooseActivityCommand)
				ChooseActivityCommand.OnGameLoaded();

			TryFixIncorrectExecutor();
		}

        public PCCitizenNeedsDataManager GetNeedsDataManager()
        {
            return NeedsDataManager;
        }
    }
}
