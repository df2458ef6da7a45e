/*
 * Picks, queues and starts game events for the events that the derived class claims through
 * IsEventHandledByController. AddEventToAvailable and AddEventToReuse sort events into pools:
 * normal, forced-time and instant. OnTick opens a check pass on the reroll cadence, and each
 * PCUpdate then draws one random candidate per list, starting activation timers until the pass
 * budget runs out. The timeouts controller feeds ready events back into CallEvent.
 * RequestEventActivation uses a FIFO queue that TryToActivateNewEvent drains one CurrentEvent at a
 * time, and DeactivateCurrentEvent returns repeating events to the reuse lists. Initialize must
 * run first, because it creates the lists and subscribes to the state events.
 */
namespace PC.GameEvents
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.Serialization;
	using PC.Achievements;
	using PC.Notifications;
	using PC.Onboarding;
	using PC.Quests;
	using PC.SaveLoad;
	using PC.StoryChapters;
	using PC.TerrainGrid;
	using UnityEngine;
	using IXRANEX;
	using Zenject;

	/// <summary>
	/// Derived classes supply the per-pass budget, the reroll period, the start delay range and the
	/// filter that decides which events this controller owns.
	/// </summary>
	public abstract class PCAbstractGameEventsSelectionController : VMSerializableScriptableObject, ITimeClient, IUpdatable
	{
		/// <summary>
		/// Candidates for the running pass, grouped by the hub Priority value. PCUpdate works on
		/// the smallest key first and drops each group once it drains.
		/// </summary>
		[SerializeField] private Dictionary<int, List<PCGameEventInstance>> EventsToCheckByPriority = new Dictionary<int, List<PCGameEventInstance>>();
		/// <summary>
		/// Forced-time candidates for the running pass. They are checked alongside the priority
		/// groups, but with no start budget.
		/// </summary>
		[SerializeField] private List<PCGameEventInstance> ForceTimeEventsToCheck = new List<PCGameEventInstance>();
		/// <summary>
		/// Events already accepted in this pass. This list stops an event from being picked twice
		/// and supplies the pending activation times passed to RunActivationTimer.
		/// </summary>
		[SerializeField] private List<PCGameEventInstance> AlreadyUsedEventsDuringEnqueueCheck = new List<PCGameEventInstance>();

		/// <summary>
		/// Number of normal events the pass may still start. OnTick resets it to
		/// DefaultEventsCountToInvoke, and reaching zero ends the pass through
		/// ResetCurrentCheckLoop.
		/// </summary>
		[SerializeField] private int EventsLeftToStartDuringCheck;
		[Inject] private IGameManager GameManager;
		[Inject] private PCQuestManager QuestManager;
		[Inject] private PCOnboardingSequenceManager OnboardingSequenceManager;
		[Inject] private PCTimeManager TimeManager;
		[Inject] private PCTelemetryManager TelemetryManager;
		[Inject] private PCUpdateController UpdateController;
		[Inject] private PCSaveSlotsManager SaveSlotsManager;
		[Inject] protected PCGameEventsManager GameEventsManager;
		[Inject] protected PCDefaults Defaults;
		[Inject] private INotificationManager NotificationManager;
		[Inject] private PCStoryChaptersManager StoryChaptersManager;
		[Inject] private PCTerrainGridManager TerrainGridManager;
		[Inject] private PCAchievementsManager AchievementsManager;

		[SerializeField] private List<PCGameEventInstance> AvailableEvents;
		[SerializeField] private List<PCGameEventInstance> AvailableInstantEvents;
		[SerializeField] private List<PCGameEventInstance> InstantEventsToCheck;
		/// <summary>
		/// Repeating events that have finished. They are merged back into AvailableEvents and into
		/// the check lists when a pass runs out of candidates.
		/// </summary>
		[SerializeField] private List<PCGameEventInstance> EventsToReuse;
		[SerializeField] private List<PCGameEventInstance> AvailableForceTimeEvents;
		[SerializeField] private List<PCGameEventInstance> ForceTimeEventsToReuse;
		/// <summary>
		/// Events waiting to become CurrentEvent, in arrival order. AddEventToQueue rejects an
		/// event that is already queued.
		/// </summary>
		[SerializeField] private LinkedList<PCGameEventInstance> QueuedEvents;
		[field: SerializeField] public PCGameEventInstance CurrentEvent { get; private set; }
		public IReadOnlyCollection<PCGameEventInstance> GetQueuedEvents => QueuedEvents;

		/// <summary>
		/// A value of int.MaxValue means no pass is scheduled, so IsCheckingEvents stays false
		/// until OnTick sets a real tick.
		/// </summary>
		[field: SerializeField] public int TickToStartCheck { get; private set; }
		[field: SerializeField] public bool CheckLoopActive { get; private set; }
		/// <summary>
		/// Phase value passed with EventRerollTime to ShouldTriggerAtCurrentTick. Both loop resets
		/// rewrite it from the current game tick.
		/// </summary>
		[field: SerializeField] public int CheckLoopOffset { get; private set; }

		protected abstract int DefaultEventsCountToInvoke { get; }
		public abstract int EventRerollTime { get; }
		public abstract Vector2Int EventsActivationTime { get; }
		public abstract Vector2Int EventsStartCheckDelay { get; }
		public abstract int MinIntervalBetweenEvents { get; }
		public abstract bool IsEventHandledByController(PCGameEventInstance eventInstance);

		public VMGenericFactory Factory => GenericFactory;

		/// <summary>
		/// When this is true, CallEvent selects every available choice and deactivates the event at
		/// once. Silent events get the same treatment regardless of this setting.
		/// </summary>
		protected virtual bool AutoExecuteChoices => false;

		public void Initialize()
		{
			TickToStartCheck = int.MaxValue;

			AvailableEvents = new List<PCGameEventInstance>();
			AvailableForceTimeEvents = new List<PCGameEventInstance>();
			EventsToReuse = new List<PCGameEventInstance>();
			ForceTimeEventsToReuse = new List<PCGameEventInstance>();
			QueuedEvents = new LinkedList<PCGameEventInstance>();
			AvailableInstantEvents = new List<PCGameEventInstance>();
			InstantEventsToCheck = new List<PCGameEventInstance>();

			GameEventsManager.GetState().TimeoutsController.EventGameEventReadyToStart += CallEvent;
			GameEventsManager.GetState().TimeoutsController.EventGameEventCancelled += AddEventToAvailable;

			GameEventsManager.GetState().EventEventsEnabled += OnEventsEnabled;
			GameEventsManager.GetState().EventEventsDisabled += OnEventsDisabled;

			// Under the arch test controller, only the event subscriptions above stay active. The
			// time client and update registrations are skipped.
			if (PCArchTestController.Instance)
			{
				return;
			}
			TimeManager.RegisterClient(this, 1);

			// OnGameStarting can also register this object, so the check prevents a double
			// registration.
			if (!UpdateController.ContainsRuntimeUpdatable(this))
			{
				UpdateController.RegisterRuntimeUpdatable(this);
			}
		}

		public void OnTick(int tickFrequency)
		{
			// Passes open only on ticks that match the offset and the EventRerollTime period, and
			// never while events are disabled.
			if (!TimeManager.ShouldTriggerAtCurrentTick(CheckLoopOffset, EventRerollTime))
			{
				return;
			}
			if (GameEventsManager.GetState().EventsDisabled)
			{
				return;
			}

			// Random.Range with ints excludes the upper bound. For example, a delay of (10, 20) at
			// tick 500 gives a start tick from 510 to 519.
			TickToStartCheck = TimeManager.CurrentTick + UnityEngine.Random.Range(EventsStartCheckDelay.x, EventsStartCheckDelay.y);

			ClearToCheckLists();

			// Candidates are copied here, and AvailableEvents keeps them. An event leaves the pool
			// only when TryToEnqueueEvent accepts it.
			FillEventsCollectionByPriority(AvailableEvents, EventsToCheckByPriority);

			ForceTimeEventsToCheck.AddRange(AvailableForceTimeEvents);

			EventsLeftToStartDuringCheck = DefaultEventsCountToInvoke;
			CheckLoopActive = true;
		}

		private void ClearToCheckLists()
		{
			AlreadyUsedEventsDuringEnqueueCheck.Clear();
			EventsToCheckByPriority.Clear();
			ForceTimeEventsToCheck.Clear();
		}

		public bool IsCheckingEvents()
		{
			return CheckLoopActive && TickToStartCheck <= TimeManager.CurrentTick;
		}

		public void PCUpdate()
		{
			// Instant events are polled every frame, even when no pass is running.
			CheckInstantEvent();

			if (!IsCheckingEvents())
			{
				return;
			}
			if (PCArchTestController.Instance)
			{
				return;
			}

			int priority = 0;
			List<PCGameEventInstance> maxPriorityGroup;
			if (EventsToCheckByPriority.Count > 0)
			{
				// Keys sort in ascending order, so with groups 0 and 2 the candidate comes from
				// group 0 first.
				var maxPriorityGroupFull = EventsToCheckByPriority.OrderBy(g => g.Key).FirstOrDefault();
				maxPriorityGroup = maxPriorityGroupFull.Value;
				priority = maxPriorityGroupFull.Key;
			}
			else
			{
				// An empty list sends TryToEnqueueEvent down its empty path, which may refill the
				// groups from EventsToReuse.
				maxPriorityGroup = new List<PCGameEventInstance>();
			}
			TryToEnqueueEvent(maxPriorityGroup, AvailableEvents, EventsToReuse, ref EventsLeftToStartDuringCheck, priority, EventsToCheckByPriority);

			// A budget of -1 only moves further from zero when decremented. Forced-time events are
			// therefore not limited by count and never reset the loop.
			int timeForceListNoBoundaries = -1;
			TryToEnqueueEvent(ForceTimeEventsToCheck, AvailableForceTimeEvents, ForceTimeEventsToReuse, ref timeForceListNoBoundaries);
			// The pass ends when both lists are drained and budget still remains. A pass whose
			// budget hit zero was already reset inside TryToEnqueueEvent.
			if (EventsToCheckByPriority.Count == 0 && ForceTimeEventsToCheck.Count == 0 && EventsLeftToStartDuringCheck > 0)
			{
				CheckLoopActive = false;
				CheckLoopOffset = TimeManager.GameCurrentTick + 1 - EventRerollTime;
				TickToStartCheck = int.MaxValue;
			}
		}

		private void CheckInstantEvent()
		{
			// Instant checks are skipped at game tick 0.
			if (TimeManager.GameCurrentTick == 0)
			{
				return;
			}

			if (InstantEventsToCheck.Count == 0)
			{
				// When the round-robin list is drained, it is refilled with a snapshot of the
				// instant pool. Each frame then tests one event.
				InstantEventsToCheck.AddRange(AvailableInstantEvents);
			}
			if (InstantEventsToCheck.Count == 0)
			{
				return;
			}

			var @event = InstantEventsToCheck.First();
			InstantEventsToCheck.RemoveAt(0);
			if (!@event.CheckEventStartingConditions())
			{
				return;
			}
			if (GameEventsManager.GetState().QueuedContainsEvent(@event))
			{
				return;
			}
			// A passing instant event preempts any running pass: the priority groups are cleared
			// and the next check is rescheduled.
			ResetCurrentCheckLoop();
			// The event leaves the pool. Only AddEventToReuse brings it back, and only if it
			// repeats and is a starting event.
			AvailableInstantEvents.Remove(@event);
			@event.ForceRequestEventActivation();
		}

		/// <summary>
		/// ForceTimeEventsToCheck is not cleared here, so forced-time candidates of the current
		/// pass can still be drawn.
		/// </summary>
		private void ResetCurrentCheckLoop()
		{
			CheckLoopActive = false;
			CheckLoopOffset = TimeManager.GameCurrentTick - 1;
			EventsToCheckByPriority.Clear();
			TickToStartCheck = int.MaxValue;
		}

		/// <summary>
		/// Runs one step of a pass: it draws one random candidate from eventsToCheckList and, if
		/// the candidate passes, removes it from sourceList and starts its activation timer.
		/// Leftover checks for the priority case happen through priorityGroupedCheckList, keyed by
		/// eventsPriority.
		/// </summary>
		private void TryToEnqueueEvent(List<PCGameEventInstance> eventsToCheckList, List<PCGameEventInstance> sourceList, List<PCGameEventInstance> eventsToReuseList, ref int eventsLeftToStart, int eventsPriority = 0, Dictionary<int, List<PCGameEventInstance>> priorityGroupedCheckList = null)
		{
			// If events list is empty
			if (eventsToCheckList.Count == 0)
			{
				// If we have priority list
				if (priorityGroupedCheckList != null)
				{
					// Remove empty priority group
					priorityGroupedCheckList.Remove(eventsPriority);
					// If still other groups are in dictionary - end method
					if (priorityGroupedCheckList.Count > 0)
					{
						return;
					}
				}
				// Else if we are in non priority group check
				// Events left > 0 and enter new events amounts
				if (eventsLeftToStart == 0 || !EnterReuseEventsState() || eventsToCheckList.Count == 0)
				{
					return;
				}
			}
			// If events list is not empty
			else if (eventsLeftToStart == 0)
			{
				eventsToCheckList.Clear();	// Clear unchecked events
				priorityGroupedCheckList?.Clear(); // Clear unchecked events
				return;	// End method
			}

			// The upper bound is exclusive, so the index is always valid for a list that is not
			// empty.
			var randomIndex = UnityEngine.Random.Range(0, eventsToCheckList.Count);
			PCGameEventInstance eventToEnqueue = eventsToCheckList[randomIndex];
			eventsToCheckList.RemoveAt(randomIndex);

			// Checks passed for certain event
			if (!GameEventsManager.GetState().LagsController.IsLagOn(eventToEnqueue)
				&& !AlreadyUsedEventsDuringEnqueueCheck.Contains(eventToEnqueue)
				&& eventToEnqueue.AlreadyReadyToRepeat()
				&& eventToEnqueue.CheckEventStartingConditions())
			{
				// Readiness is checked again after the reroll. Only if the event is still ready is
				// budget spent and a timer started. Either way, the event has left sourceList and
				// is marked as used.
				eventToEnqueue.TryReRollWithProbablility(EventRerollTime);
				sourceList.Remove(eventToEnqueue);

				if (eventToEnqueue.AlreadyReadyToRepeat())
				{
					// With a budget of 2, the second accepted event brings the count to 0, which
					// resets the loop, and any remaining candidates are discarded on the next
					// call.
					eventsLeftToStart--;
					if (eventsLeftToStart == 0)
					{
						ResetCurrentCheckLoop();
					}
					// Each used event contributes the ticks left before its activation, or 0 if it
					// has no timer. For example, an activation at tick 120 seen at tick 100 gives
					// 20.
					var eventsWaitingForActivation = AlreadyUsedEventsDuringEnqueueCheck.Select(@event => @event.GetLastActivationTimer() != null ? @event.GetLastActivationTimer().ActivationTime - TimeManager.CurrentTick : 0).ToList();
					eventToEnqueue.RunActivationTimer(eventsWaitingForActivation, this);
				}
				AlreadyUsedEventsDuringEnqueueCheck.Add(eventToEnqueue);
			}

			// If last event in list was checked
			if (eventsLeftToStart != 0 && eventsToCheckList.Count == 0)
			{
				// If we have priority list
				if (priorityGroupedCheckList != null)
				{
					// Remove empty priority group
					priorityGroupedCheckList.Remove(eventsPriority);
					// If still other groups are in dictionary - end method
					if (priorityGroupedCheckList.Count > 0)
					{
						return;
					}
				}
				// Else if we are in non priority group check
				// Events left > 0 and enter new events amounts
				EnterReuseEventsState();
			}

			// Updates local captured artguments
			bool EnterReuseEventsState()
			{
				if (eventsToReuseList.Count > 0)
				{
					sourceList.AddRange(eventsToReuseList);
					if (priorityGroupedCheckList == null)
					{
						eventsToCheckList.AddRange(eventsToReuseList);
					}
					else
					{
						FillEventsCollectionByPriority(eventsToReuseList, priorityGroupedCheckList);
					}
					eventsToReuseList.Clear();
					return true;
				}
				return false;
			}
		}
		/// <summary>
		/// Groups by hub priority and appends to any group that already exists, so repeated calls
		/// accumulate rather than replace.
		/// </summary>
		private void FillEventsCollectionByPriority(List<PCGameEventInstance> eventsToAdd, Dictionary<int, List<PCGameEventInstance>> targetCollection)
		{
			var grouped = eventsToAdd.GroupBy(e => e.HubAsset.Data.Priority);
			foreach (var priorityGroup in grouped)
			{
				if (!targetCollection.TryGetValue(priorityGroup.Key, out var list))
				{
					list = new List<PCGameEventInstance>();
					targetCollection.Add(priorityGroup.Key, list);
				}
				list.AddRange(priorityGroup);
			}
		}

		/// <summary>
		/// Bypasses the pass entirely. When the conditions hold, the event is pulled from both
		/// pools and queued straight away, and conditionsResultsValues reports the condition
		/// results.
		/// </summary>
		public bool TryForceEventActivation(PCGameEventInstance eventInstance, out IReadOnlyDictionary<string, object> conditionsResultsValues)
		{
			if (!IsEventHandledByController(eventInstance))
			{
				conditionsResultsValues = null;
				return false;
			}

			if (eventInstance.CheckEventStartingConditions(out conditionsResultsValues))
			{
				AvailableEvents.Remove(eventInstance);
				AvailableForceTimeEvents.Remove(eventInstance);
				RequestEventActivation(eventInstance);
				return true;
			}

			return false;
		}

		public void RequestEventActivation(PCGameEventInstance eventInstance, bool isChoiceOfPreviousEvent = false)
		{
			if (!IsEventHandledByController(eventInstance))
			{
				return;
			}

			Debug.Log("EVENT ACTIVATION REQUESTED: " + eventInstance.HubAsset.Data.ID);

			eventInstance.TriggerLag();

			if (isChoiceOfPreviousEvent)
			{
				// A follow-up choice that has a forced time waits on its activation timer instead
				// of entering the queue.
				if (eventInstance.HubAsset.Data.ForcedEventTime >= 0)
				{
					eventInstance.RunActivationTimer(null, this);
					return;
				}
				else
				{
					AddEventToQueue(eventInstance);
				}
			}
			else
			{
				AddEventToQueue(eventInstance);
			}

			TryToActivateNewEvent();
		}

		public bool QueuedContainsEvent(PCGameEventInstance eventInstance)
		{
			return QueuedEvents.Contains(eventInstance);
		}

		private void AddEventToQueue(PCGameEventInstance eventInstance)
		{
			if (!QueuedEvents.Contains(eventInstance))
			{
				QueuedEvents.AddLast(eventInstance);
			}
			else
			{
				Debug.LogError("You tried to add the same event twice: " + eventInstance.HubAsset.Data.ID);
			}
		}

		private void TryToActivateNewEvent()
		{
			// A current event that has lost its runtime manager blocks the queue while it still
			// has a hub asset; without a hub asset, it is dropped.
			if (CurrentEvent != null && CurrentEvent.RuntimeEventManager == null)
			{
				if (CurrentEvent.HubAsset != null)
				{
					Debug.LogError("TryToActivateNewEvent. CurrentEvent.RuntimeEventManager == null");
				}
				else
				{
					CurrentEvent = null;
				}
			}

			if (CurrentEvent != null || QueuedEvents.Count == 0 || GameEventsManager.GetState().EventsDisabled)
			{
				return;
			}

			var eventInstance = QueuedEvents.First.Value;
			QueuedEvents.RemoveFirst();

			// An event that fails its conditions goes back to the pools, and the next queued entry
			// is tried recursively. The recursion is bounded by the queue length.
			if (eventInstance.CheckEventStartingConditions())
			{
				var quest = eventInstance.Quest;
				if (eventInstance.HubAsset.Data.ForceWithoutMarker || (quest && quest.State == PCQuest.EQuestState.Active))
				{
					CallEvent(eventInstance);
				}
				else
				{
					// The timeouts controller later raises ready-to-start, which reaches
					// CallEvent, or cancellation, which reaches AddEventToAvailable.
					GameEventsManager.GetState().TimeoutsController.CreateTimeoutEvent(eventInstance);
				}
			}
			else
			{
				AddEventToAvailable(eventInstance);
				TryToActivateNewEvent();
			}
		}

		private void CallEvent(PCGameEventInstance eventInstance)
		{
			if (!IsEventHandledByController(eventInstance))
			{
				return;
			}

			string eventId = eventInstance.HubAsset.Data.ID;

			Debug.Log("EVENT ACTIVATED: " + eventId);

			eventInstance.SetWhenRepeat();

			eventInstance.TriggerLag();

			var collectedEvents = GameEventsManager.GetState().CollectedCollectableEvents;
			// A collectable counts only on its first activation, so the achievement stats advance
			// once per event.
			if (eventInstance.IsCollectable && !collectedEvents.Contains(eventInstance))
			{
				collectedEvents.Add(eventInstance);

				TryUnlockAchievement_Archiver(eventId);
				if (eventId == "City_VintagePlaylistNote_H0")
				{
					AchievementsManager.UnlockAchievement("ach_familiar_sounds");
				}
			}

			var quest = eventInstance.Quest;
			if (quest && quest.State == PCQuest.EQuestState.Shown)
			{
				quest.SetState(PCQuest.EQuestState.Active);
			}

			CurrentEvent = eventInstance;
			CurrentEvent.PrepareToActivate();
			CurrentEvent.HubAsset.ActivateEffects(CurrentEvent);

			OnCallEvent(eventInstance);
			QuestManager.GetState().TicksSinceLastEvent = 0;
			GameEventsManager.GetState().EventRecorder.AddNewEventRecord(eventInstance);

			CallEventActivationInTelemetry(eventInstance);

			// Without auto-execution, the event stays current until DeactivateCurrentEvent is
			// called from outside.
			if (!AutoExecuteChoices && !CurrentEvent.HubAsset.Data.Silent)
			{
				return;
			}

			GameEventsManager.GetState().LastChoiceEffectLogs.Clear();
			foreach (var choiceAvailability in CurrentEvent.ChoicesAvailability)
			{
				if (choiceAvailability.Value)
				{
					CurrentEvent.SelectChoice(choiceAvailability.Key, false, false);
				}
			}
			// Silent events execute their choices without the log notification.
			if (!CurrentEvent.HubAsset.Data.Silent)
			{
				OnAutoExecutedChoices(eventInstance);
			}
			DeactivateCurrentEvent();
		}

		private void TryUnlockAchievement_Archiver(string noteId)
		{
			if (!PCGameEventsManager.NotesIds.Contains(noteId))
			{
				return;
			}

			string statKey = "stat_" + noteId;
			if (AchievementsManager.GetStatInt(statKey) > 0)
			{
				return;
			}

			AchievementsManager.SetStat(statKey, 1, false);
			// The stat is read again after setting it, so the collected-notes total only grows
			// when the per-note stat actually took effect.
			if (AchievementsManager.GetStatInt(statKey) > 0)
			{
				AchievementsManager.AddStat("stat_notes_collected", 1, false);
			}
		}

		protected virtual void OnCallEvent(PCGameEventInstance eventInstance) { }
		/// <summary>
		/// The message is built from the header, the body and one line per choice log. Positive
		/// entries are wrapped in green style tags and negative entries in red, while other types
		/// are left plain.
		/// </summary>
		protected virtual void OnAutoExecutedChoices(PCGameEventInstance eventInstance)
		{
			string eventLogMessage = eventInstance.GetHubHeader()
				+ System.Environment.NewLine
				+ eventInstance.GetHubBody();

			var choiceLogs = eventInstance.GetLastChoiceWithEffectsLogs();

			foreach (var logEntry in choiceLogs)
			{
				string prefix = "";
				string suffix = "";
				switch (logEntry.LogType)
				{
					case PCGameEventsLogEntry.ELogType.Positive:
						prefix = "<style=\"Color/Green\">";
						suffix = "</style>";
						break;

					case PCGameEventsLogEntry.ELogType.Negative:
						prefix = "<style=\"Color/Red\">";
						suffix = "</style>";
						break;
				}
				eventLogMessage += System.Environment.NewLine + prefix + logEntry.Header + suffix;
			}

			var notification = NotificationManager.CreateNotificationObject<PCNotificationLog>(
				eventLogMessage,
				TerrainGridManager.PointOfInterestIcon,
				ENotificationType.MiniEventActivated,
				null)
				.AsLow()
				.SetText(eventLogMessage);
			NotificationManager.SendLog(notification);
		}

		public void DeactivateCurrentEvent()
		{
			if (CurrentEvent != null && CurrentEvent.HubAsset != null)
			{
				AddEventToReuse(CurrentEvent);
				CurrentEvent.ClearData(true);
				// The chapter is read from CurrentEvent, so this must come before CurrentEvent is
				// cleared. The queue then advances to the next event.
				StoryChaptersManager.GetState().TrySetChapterById(CurrentEvent.HubAsset.Data.StartChapter);
				CurrentEvent = null;
				TryToActivateNewEvent();
			}
		}

		public bool IsEventWithIdAvailable(string eventId)
		{
			return AvailableEvents.Find(eventInstant => eventInstant.GetContextId() == eventId) != null;
		}

		public void AddEventToAvailable(PCGameEventInstance eventInstance)
		{
			if (!IsEventHandledByController(eventInstance))
			{
				return;
			}

			if (eventInstance.HubAsset.Data.IsInstant)
			{
				// Misconfigured events are only logged, and processing continues.
				if (eventInstance.HubAsset.Data.QuestEvent || eventInstance.HubAsset.Data.ExplorationEvent)
				{
					Debug.LogError($"Event [{eventInstance.HubAsset.Data.ID}] is not correctly set up. Event can't be IsInstant and (QuestEvent or ExplorationEvent) at the same time");
				}
			}

			if (eventInstance.HubAsset.Data.StartingEvent && eventInstance.HubAsset.Data.ExplorationEvent)
			{
				Debug.LogError($"Event [{eventInstance.HubAsset.Data.ID}] is not correctly set up. Event can't be StartingEvent and ExplorationEvent at the same time");
			}

			// Only starting events that are neither quest nor exploration events enter a pool.
			if (!eventInstance.HubAsset.Data.StartingEvent || eventInstance.HubAsset.Data.QuestEvent || eventInstance.HubAsset.Data.ExplorationEvent)
			{
				return;
			}

			if (eventInstance.HubAsset.Data.IsInstant)
			{
				AvailableInstantEvents.Add(eventInstance);
				return;
			}

			// A ForcedEventTime of exactly -1 means a normal event, and any other value goes to
			// the forced-time pool.
			if (eventInstance.HubAsset.Data.ForcedEventTime == -1)
			{
				AvailableEvents.Add(eventInstance);
			}
			else
			{
				AvailableForceTimeEvents.Add(eventInstance);
			}
		}

		private void AddEventToReuse(PCGameEventInstance eventInstance)
		{
			// Non-repeating or non-starting events are not returned to any pool. Instant events go
			// straight back to the instant pool, with no reuse stage.
			if (!eventInstance.HubAsset.Data.Repeat || !eventInstance.HubAsset.Data.StartingEvent)
			{
				return;
			}

			if (eventInstance.HubAsset.Data.IsInstant)
			{
				AvailableInstantEvents.Add(eventInstance);
				return;
			}

			if (eventInstance.HubAsset.Data.ForcedEventTime == -1)
			{
				EventsToReuse.Add(eventInstance);
			}
			else
			{
				ForceTimeEventsToReuse.Add(eventInstance);
			}
		}

		private void OnEventsEnabled()
		{
			TryToActivateNewEvent();
		}

		private void OnEventsDisabled()
		{
			// Disabling drops the current pass's candidates but leaves the pools and the queue
			// untouched.
			ClearToCheckLists();
		}

		public override void OnDestroy()
		{
			if (GameManager != null)
			{
				GameManager.EventGameStarting -= OnGameStarting;
			}
			if (UpdateController)
			{
				UpdateController.UnregisterRuntimeUpdatable(this);
			}
			// The time client registration is undone only when the game controller allows this
			// OnDestroy to run.
			if (PCGameController.CanExecuteOnDestroyMethod(this))
			{
				TimeManager.UnregisterClient(this);
			}
			base.OnDestroy();
		}

		protected override void HandleDeserialization(StreamingContext context)
		{
			base.HandleDeserialization(context);
			// After a load, the subscription to game start lets the restored state be re-applied
			// when the game starts.
			lock (GameManager)
			{
				GameManager.EventGameStarting += OnGameStarting;
			}
		}

		private void OnGameStarting()
		{
			// This is a one-shot handler. It re-runs the OnCallEvent hook for a restored current
			// event and restores the update registration.
			GameManager.EventGameStarting -= OnGameStarting;

			if (CurrentEvent != null)
			{
				OnCallEvent(CurrentEvent);
			}
			if (!UpdateController.ContainsRuntimeUpdatable(this))
			{
				UpdateController.RegisterRuntimeUpdatable(this);
			}
		}

		public void CallEventActivationInTelemetry(PCGameEventInstance eventInstance)
		{
			// Telemetry is skipped until the host is initialized.
			if (!TelemetryManager.HostIsInitialized)
			{
				return;
			}

			var eventId = eventInstance.HubAsset.Data.ID;
			object logData = new
			{
				t_elapsed = TelemetryManager.Telemetry_Daytime,
				event_id_string = eventId,
				setting_details_json = PCGameEventInstance.SettingsDetailsDescription(eventInstance.HubAsset.Data, null),
				activation_number = GameEventsManager.GetState().EventRecorder.CalculateNumberOfOccurance(eventId),
				activation_time = TimeManager.CurrentTick
			};

			TelemetryManager.TrySetEvent("event_activation", logData);
		}
	}
}
