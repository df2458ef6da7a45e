/*
 * Holds game events that wait on a timed marker and decides when each may start. Each event gets a
 * pooled tick-based timer; when it fires, events that target a structure or cluster pause time and
 * wait for the camera to focus on them, while other events start at once. Only one event waits for
 * focus at a time; timers that fire in the meantime are queued and run one by one, after time
 * resumes if the previous event started. Whenever OnTick is called, pending events are checked
 * again and cancelled if their conditions fail, and location targets are announced through events
 * and remembered by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using I2.Loc;
using JetBrains.Annotations;
using PC.Notifications;
using PC.Quests;
using PC.TerrainGrid;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.GameEvents
{
	public class PCGameEventsTimeoutsController : VMSerializableScriptableObject, ITimeClient
	{
		/// <summary>
		/// Remembered location per id: the live target object plus its tile, which
		/// TryGetRememberedLocation falls back to when the object is null.
		/// </summary>
		[SerializeField] private Dictionary<string, (object nonSerialized, PCTerrainGridTile serialized)> RememberedLocations = new Dictionary<string, (object nonSerialized, PCTerrainGridTile serialized)>();

		[Inject] private PCDefaults Defaults;
		[Inject] private IGameManager GameManager;
		[Inject] private PCTimeManager TimeManager;
		[Inject] private INotificationManager NotificationManager;
		[Inject] public PCTerrainGridManager TerrainGridManager;

		/// <summary>
		/// Pending events keyed by their timer; an entry lives from CreateTimeoutEvent until
		/// UnregisterTimeoutHandler, and the queue and focus logic check membership here before
		/// acting.
		/// </summary>
		[SerializeField] private Dictionary<PCTimeTickBasedEvent, PCGameEventInstance> RequestedDelayedEvents;
		/// <summary>
		/// Timer whose event is waiting for the camera to reach its target; while it is set, any
		/// other timer that fires is queued.
		/// </summary>
		[SerializeField] private PCTimeTickBasedEvent FocusTarget;
		/// <summary>
		/// Timers that fired while another event held the focus, handled first in, first out.
		/// </summary>
		[SerializeField] private List<PCTimeTickBasedEvent> ReadyEvents;

		public event Action<PCGameEventInstance, PCStructureInstance> EventNonSerializedStructureLocationTargetRegistered;
		public event Action<PCGameEventInstance, PCCluster> EventNonSerializedClusterLocationTargetRegistered;
		public event Action<PCGameEventInstance, PCTerrainGridTile> EventNonSerializedTileLocationTargetRegistered;
		public event Action<PCGameEventInstance, PCStructureInstance> EventNonSerializedStructureLocationTargetUnregistered;
		public event Action<PCGameEventInstance, PCCluster> EventNonSerializedClusterLocationTargetUnregistered;
		public event Action<PCGameEventInstance, PCTerrainGridTile> EventNonSerializedTileLocationTargetUnregistered;
		[field: SerializeField] public event Action<PCGameEventInstance> EventGameEventReadyToStart;
		[field: SerializeField] public event Action<PCGameEventInstance> EventGameEventCancelled;

		/// <summary>
		/// Must run before any other member, because it creates both collections, registers for
		/// time ticks and subscribes OnFocused to camera focus.
		/// </summary>
		public PCGameEventsTimeoutsController Initialize()
		{
			RequestedDelayedEvents = new Dictionary<PCTimeTickBasedEvent, PCGameEventInstance>();
			ReadyEvents = new List<PCTimeTickBasedEvent>();
			TimeManager.RegisterClient(this, 5);

			TerrainGridManager.GetState().EventCameraFocusReached += OnFocused;
		    
			return this;
		}

		public void CreateTimeoutEvent(PCGameEventInstance eventInstance)
		{
			var timeTickBasedEvent = PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(Defaults.Data.EventMarkerTime, OnTimeout);
			// Kept from disposing itself; UnregisterTimeoutHandler disposes it or unregisters it
			// once the event is done.
			timeTickBasedEvent.AutoDispose = false;
			RequestedDelayedEvents.Add(timeTickBasedEvent, eventInstance);

			eventInstance.RefreshLocationTarget();
		}

		/// <summary>
		/// Starts a pending event at once, skipping the timer, camera focus and queue; for an
		/// instance that is not pending, FirstOrDefault gives the default pair and nothing happens.
		/// </summary>
		public void StartTimeoutEvent(PCGameEventInstance eventInstance)
		{
			var pair = RequestedDelayedEvents.FirstOrDefault(e => e.Value == eventInstance);
			if (pair.Equals(default(KeyValuePair<PCTimeTickBasedEvent, PCGameEventInstance>)))
				return;
			
			EventTimeoutHandler(pair.Key);
		}

		/// <summary>
		/// Besides the timer itself, StartFirstFromQueue and OnGameLoaded also call this.
		/// </summary>
		private void OnTimeout(PCTimeTickBasedEvent timeTickBasedEvent)
		{
			if (timeTickBasedEvent == null)
				return;

			if (FocusTarget != null && FocusTarget != timeTickBasedEvent)
			{
				ReadyEvents.Add(timeTickBasedEvent);
				return;
			}

			var shouldWait = false;
			if (!RequestedDelayedEvents.TryGetValue(timeTickBasedEvent, out var eventInstance))
			{
				Debug.LogWarning("EventTimeoutHandler: you tried to timeout event which is already unregistered");
				return;
			}

			switch (eventInstance.LocationTarget)
			{
				case PCStructureInstance structure:
					PCTerrainGridController.Instance.RequestFocusOnStructureInstance(structure, false);
					shouldWait = true;
					break;
				case PCCluster cluster:
					PCTerrainGridController.Instance.RequestFocusOnSelectedCluster(cluster);
					shouldWait = true;
					break;
			}

			// Re-entry for the event already being awaited, as from OnGameLoaded: the camera focus
			// is requested again but time is not paused a second time.
			if (FocusTarget == timeTickBasedEvent)
				return;
			
			if (shouldWait)
			{
				TimeManager.Pause(true);
				FocusTarget = timeTickBasedEvent;
				return;
			}

			// Tile targets and targets without a location need no camera move, so the event is
			// handled immediately, and the queue goes on as after a focus.
			ContinueQueue(EventTimeoutHandler(timeTickBasedEvent));
		}
		
		/// <summary>
		/// FocusTarget is cleared before handling so that OnTimeout calls made by the queue are not
		/// blocked by this event; SetBeforePauseTime is paired with the Pause call in OnTimeout.
		/// </summary>
		private void OnFocused()
		{
			if (FocusTarget == null)
				return;

			var focusTarget = FocusTarget;
			FocusTarget = null;
			TimeManager.SetBeforePauseTime();
			ContinueQueue(EventTimeoutHandler(focusTarget));
		}

		/// <summary>
		/// If the handled event did not start, the next queued timer runs at once; if it did start,
		/// the next one waits until time resumes. Removing the handler before adding it keeps a
		/// single subscription.
		/// </summary>
		private void ContinueQueue(bool eventTimeoutHandled)
		{
			if (ReadyEvents.Count == 0)
				return;
			
			if (!eventTimeoutHandled)
			{
				StartFirstFromQueue();
				return;
			}
			
			TimeManager.GetState().EventTimeResumed -= OnTimeResumed;
			TimeManager.GetState().EventTimeResumed += OnTimeResumed;
		}

		private void OnTimeResumed()
		{
			TimeManager.GetState().EventTimeResumed -= OnTimeResumed;
			StartFirstFromQueue();
		}

		/// <summary>
		/// Takes the oldest queued timer; a timer that is no longer pending, for example one
		/// cancelled by a refresh, is skipped by recursing to the next.
		/// </summary>
		private void StartFirstFromQueue()
		{
			if (ReadyEvents.Count > 0)
			{
				var newEvent = ReadyEvents.FirstOrDefault();
				ReadyEvents.Remove(newEvent);
				if (RequestedDelayedEvents.ContainsKey(newEvent))
					OnTimeout(newEvent);
				else
					StartFirstFromQueue();
			}
		}

		/// <summary>
		/// Returns whether the event started. The timer is unregistered either way, a failed start
		/// also cancels the event, and one-shot events are called only after a successful start.
		/// </summary>
		private bool EventTimeoutHandler(PCTimeTickBasedEvent timeTickBasedEvent)
		{
			if (timeTickBasedEvent == null)
				return false;

			if (!RequestedDelayedEvents.ContainsKey(timeTickBasedEvent))
			{
				Debug.LogWarning("EventTimeoutHandler: you tried to timeout event which is already unregistered");
				return false;
			}

			var eventInstance = RequestedDelayedEvents[timeTickBasedEvent];
			var startedState = TryToStartEvent(eventInstance);
			UnregisterTimeoutHandler(timeTickBasedEvent, !startedState);

			if (startedState)
				eventInstance.CallOneShotEvents();
			
			return startedState;
		}

		/// <summary>
		/// A quest still in the Shown state becomes Active before listeners hear that the event is
		/// ready; a failed check sends an alarming log instead.
		/// </summary>
		private bool TryToStartEvent(PCGameEventInstance eventInstance)
		{
			if (CanStartTimeoutEvent(eventInstance))
			{
				var quest = eventInstance.Quest;
				if (quest && quest.State == PCQuest.EQuestState.Shown)
					quest.SetState(PCQuest.EQuestState.Active);
				
				EventGameEventReadyToStart?.Invoke(eventInstance);
				eventInstance.UnsetLocationTarget();
				return true;
			}

			LogConditionsNotValid();
			
			return false;
		}
		
		private void LogConditionsNotValid()
		{
			var notificationLog = NotificationManager.CreateNotificationObject<PCNotificationLog>(LocalizationStaticKeys.LOGS_Log_QuestConditionsNoLogerFulfilled,
				TerrainGridManager.PointOfInterestQuestIcon,
				ENotificationType.EventMarkerDisappeared)
				.AsAlarming();
			NotificationManager.SendLog(notificationLog);
		}

		/// <summary>
		/// Keys are copied to a list because UnregisterTimeoutHandler removes entries during the
		/// loop; events whose conditions no longer hold are cancelled with a log, and the rest
		/// refresh their location target.
		/// </summary>
		private void RefreshTimeoutEvents()
		{
			var keys = RequestedDelayedEvents.Keys.ToList();
			foreach (var key in keys)
			{
				var eventInstance = RequestedDelayedEvents[key];
				if (!CanStartTimeoutEvent(eventInstance))
				{
					UnregisterTimeoutHandler(key, true);
					LogConditionsNotValid();
					continue;
				}
				eventInstance.RefreshLocationTarget();
			}
		}

		/// <summary>
		/// Events tied to a quest use the quest's check for an already shown quest; other events
		/// use their own starting conditions.
		/// </summary>
		private bool CanStartTimeoutEvent(PCGameEventInstance eventInstance)
		{
			var quest = eventInstance.Quest;
			if (!quest)
				return eventInstance.CheckEventStartingConditions();
			
			return quest.CanStartAlreadyShownQuest(out _);
		}

		private void CancelEvent(PCGameEventInstance eventInstance)
		{
			var quest = eventInstance.Quest;
			if (quest)
			{
				quest.SetState(PCQuest.EQuestState.Available);
			}

			EventGameEventCancelled?.Invoke(eventInstance);
			eventInstance.UnsetLocationTarget();
		}

		/// <summary>
		/// When cancelEvent is true the timer must still be a key of RequestedDelayedEvents, or the
		/// indexer throws. The timer is also dropped from ReadyEvents, so a queued copy never
		/// fires.
		/// </summary>
		private void UnregisterTimeoutHandler(PCTimeTickBasedEvent timeTickBasedEvent, bool cancelEvent)
		{
			if (cancelEvent)
			{
				var eventInstance = RequestedDelayedEvents[timeTickBasedEvent];
				CancelEvent(eventInstance);
			}

			if (timeTickBasedEvent.Unregistered)
				timeTickBasedEvent.Dispose();
			else
				timeTickBasedEvent.Unregister(OnTimeout);
			RequestedDelayedEvents.Remove(timeTickBasedEvent);
			if (ReadyEvents.Contains(timeTickBasedEvent))
				ReadyEvents.Remove(timeTickBasedEvent);
		}

		/// <summary>
		/// Raises the registered event that matches the target type, takes the tile (the center
		/// tile for structures and clusters), optionally sends an alarming log with the target as
		/// its source, and stores the target under the hub's remember id, overwriting any earlier
		/// entry.
		/// </summary>
		public void NotifySetLocationTarget(PCGameEventInstance gameEventInstance, bool sendLog = true)
		{
			if (gameEventInstance.LocationTarget == null)
				return;

			PCTerrainGridTile tile = null;
			PCNotificationLog notificationLog = sendLog
				? NotificationManager.CreateNotificationObject<PCNotificationLog>(LocalizationStaticKeys.LOGS_Log_QuestAppeared,
					TerrainGridManager.PointOfInterestQuestIcon,
					ENotificationType.EventMarkerAppeared)
					.AsAlarming()
				: null;
			
			switch (gameEventInstance.LocationTarget)
			{
				case PCStructureInstance structureInstance:
					EventNonSerializedStructureLocationTargetRegistered?.Invoke(gameEventInstance, structureInstance);
					tile = structureInstance.CenterTile;
					if (sendLog)
						notificationLog.SetSource(structureInstance);
					break;
				case PCCluster cluster:
					EventNonSerializedClusterLocationTargetRegistered?.Invoke(gameEventInstance, cluster);
					tile = cluster.CenterTile;
					if (sendLog)
						notificationLog.SetSource(cluster);
					break;
				case PCTerrainGridTile targetTile:
					EventNonSerializedTileLocationTargetRegistered?.Invoke(gameEventInstance, targetTile);
					tile = targetTile;
					if (sendLog)
						notificationLog.SetSource(targetTile);
					break;
			}

			if (sendLog)
				NotificationManager.SendLog(notificationLog);

			if (!gameEventInstance.HubAsset.Data.LocationToRememberID.IsNullOrEmpty())
				RememberedLocations[gameEventInstance.HubAsset.Data.LocationToRememberID] =
				    (gameEventInstance.LocationTarget, tile);
		}

		/// <summary>
		/// Gives the live object when it is not null and otherwise the stored tile; returns false
		/// when the id is unknown or both are null.
		/// </summary>
		public bool TryGetRememberedLocation(string rememberedLocationID, out object rememberedLocation)
		{
			rememberedLocation = null;
			if (!RememberedLocations.TryGetValue(rememberedLocationID, out var data))
				return false;
			
			rememberedLocation = data.nonSerialized != null ? data.nonSerialized : data.serialized;
			return rememberedLocation != null;
		}

		/// <summary>
		/// Ends the first alarming marker-appeared log, then raises the unregistered event that
		/// matches the target type.
		/// </summary>
		public void NotifyUnsetLocationTarget(PCGameEventInstance gameEventInstance)
		{
			if (gameEventInstance.LocationTarget == null)
				return;

			var log = NotificationManager.GetLogs(ENotificationPriorityLevel.Alarming, ENotificationType.EventMarkerAppeared).FirstOrDefault();
			if (log)
				log.ForceDisplayEnd();
			
			switch (gameEventInstance.LocationTarget)
			{
				case PCStructureInstance structureInstance:
					EventNonSerializedStructureLocationTargetUnregistered?.Invoke(gameEventInstance, structureInstance);
					break;
				case PCCluster cluster:
					EventNonSerializedClusterLocationTargetUnregistered?.Invoke(gameEventInstance, cluster);
					break;
				case PCTerrainGridTile targetTile:
					EventNonSerializedTileLocationTargetUnregistered?.Invoke(gameEventInstance, targetTile);
					break;
			}
		}

		public PCTimeTickBasedEvent GetTickBasedEventByEventInstance(PCGameEventInstance gameEventInstance)
		{
			return RequestedDelayedEvents.FirstOrDefault(x => x.Value == gameEventInstance).Key;
		}

		public override void OnDestroy()
		{
			// The time-manager client is unregistered only when
			// PCGameController.CanExecuteOnDestroyMethod allows it for this object.
			if (PCGameController.CanExecuteOnDestroyMethod(this))
				TimeManager.UnregisterClient(this);
			base.OnDestroy();
		}

		public void OnTick(int tickFrequency)
		{
			RefreshTimeoutEvents();
		}

		protected override void HandleDeserialization(System.Runtime.Serialization.StreamingContext context)
		{
			base.HandleDeserialization(context);
			
			lock (GameManager)
				GameManager.EventGameLoaded += OnGameLoaded;
		}

		/// <summary>
		/// One-shot. Announces every pending event again without logs, then resumes a focus that
		/// was pending when saved: OnTimeout requests the camera again and returns at the
		/// FocusTarget check.
		/// </summary>
		private void OnGameLoaded()
		{
			GameManager.EventGameLoaded -= OnGameLoaded;
			
			foreach (var keyValuePair in RequestedDelayedEvents)
				NotifySetLocationTarget(keyValuePair.Value, false);

			if (FocusTarget)
				OnTimeout(FocusTarget);
		}
	}
}
