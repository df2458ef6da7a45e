/*
 * Shared state of the time system: change events raised through the Invoke methods, clients mapped
 * to an int time, pending register and unregister collections, and tick, time and telemetry
 * counters. The Clients dictionary is not serialized; while serializing, it is copied into
 * SerializableClients, skipping null, MonoBehaviour-derived and Unity-destroyed clients. After the
 * save, OnAfterGameSaved reports any saved client that has since become Unity-null. On load,
 * Clients is rebuilt from that list, dropping null entries with a warning, and the unregister list
 * is turned into a set.
 */
#region

using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using PC.Citizens;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using IXRANEX;
using Zenject;
using Debug = UnityEngine.Debug;

#endregion

namespace PC {
	public class PCTimeState : VMSerializableScriptableObject {
		#region DataChangedEvents
		[field: SerializeField] public event Action<int> StateTimeMilestoneProgressUpdated;

		public void InvokeStateTimeMilestoneProgressUpdated(int value) {
			StateTimeMilestoneProgressUpdated?.Invoke(value);
		}
		[field: SerializeField] public event Action<int> StateTimeMilestoneUpdated;

		public void InvokeStateTimeMilestoneUpdated(int value) {
			StateTimeMilestoneUpdated?.Invoke(value);
		}
		#endregion

		#region DataChangedEvents
		[field: SerializeField] public event Action EventTimeStopped;

		public void InvokeEventTimeStopped() {
			EventTimeStopped?.Invoke();
		}
		[field: SerializeField] public event Action EventTimeStarted;

		public void InvokeEventTimeStarted() {
			EventTimeStarted?.Invoke();
		}

		/// <summary>
		/// Subscribers receive the new value first, then the old one.
		/// </summary>
		[field: SerializeField] public event Action<int, int> EventTimeChanged;

		public void InvokeEventTimeChanged(int value, int oldValue) {
			EventTimeChanged?.Invoke(value, oldValue);
		}

		[field: SerializeField] public event Action EventSkipEnabled;

		public void InvokeEventSkipEnabled() {
			EventSkipEnabled?.Invoke();
		}
		[field: SerializeField] public event Action EventSkipDisabled;

		public void InvokeEventSkipDisabled() {
			EventSkipDisabled?.Invoke();
		}
		[field: SerializeField] public event Action<ITimeClient> EventClientUnregistered;

		public void InvokeEventClientUnregistered(ITimeClient timeClient) {
			EventClientUnregistered?.Invoke(timeClient);
		}
		[field: SerializeField] public event Action EventTimeResumed;

		public void InvokeEventTimeResumed() {
			EventTimeResumed?.Invoke();
		}
		#endregion

		[Inject] public PCCitizenScheduleManager ScheduleManager { get; }
		[Inject] public IGameManager GameManager { get; }

		/// <summary>
		/// Save-time snapshot of Clients as (time, client) pairs; filled only while serializing and
		/// emptied again after loading.
		/// </summary>
		[SerializeField] private List<(int time, ITimeClient client)> SerializableClients = new();

		//Not serializable to prevent encryption issues when `GameManager` dispatched `SaveGameInit` msg. Instead use `OnBeforeSerialize()`.
		[field: NonSerialized] [field: JsonIgnore] [field: SerializeField] // (`SerializeField` may improve Profiler debugging)
		public Dictionary<ITimeClient, int> Clients { get; private set; } = new();

		/// <summary>
		/// Serialized form of the pending unregistrations; on load a non-empty list is moved into
		/// ClientsToUnregisterSet and this is set to null.
		/// </summary>
		[field: SerializeField] private List<ITimeClient> ClientsToUnregister { get; set; } = new();
		[field: SerializeField] public HashSet<ITimeClient> ClientsToUnregisterSet { get; private set; } = new();

		/// <summary>
		/// Pending registrations as pairs of time value and client.
		/// </summary>
		[field: SerializeField] public List<Tuple<int, ITimeClient>> ClientsToRegister { get; private set; } = new();

		public bool IsUpdating;
		public bool WasUnpaused = true;

		public int CurrentTick;

		public float CurrentTime;

		/// <summary>
		/// Excluded from Newtonsoft JSON while still serialized by Unity.
		/// </summary>
		[JsonIgnore] [SerializeField] public bool Active;

		public bool TimeFastForwarded;

		public bool TimePaused;
		public PCTimeMilestone TimeMilestone;

		public int TelemetryPlayTimeInTicks;
		public float TelemetryCurrentTime;

		public int TicksPerHalfCycle;
		public int FastForwardIndexBeforeSkip = -1;

		public int TelemetryCurrentDay = -1;


		/// <summary>
		/// Removes the post-save callback in case a serialization subscribed it and no save
		/// followed.
		/// </summary>
		public override void OnDestroy() {
			if(GameManager != null) {
				GameManager.EventAfterGameSaved -= OnAfterGameSaved;
			}

			base.OnDestroy();
		}

		/// <summary>
		/// Drops every subscriber and leaves all client collections null rather than empty, so any
		/// later use needs them reassigned.
		/// </summary>
		public void AfterReset() {
			StateTimeMilestoneProgressUpdated = null;
			StateTimeMilestoneUpdated = null;
			EventTimeStopped = null;
			EventTimeStarted = null;
			EventTimeChanged = null;
			EventSkipEnabled = null;
			EventSkipDisabled = null;
			EventClientUnregistered = null;
			EventTimeResumed = null;
			SerializableClients?.Clear(); SerializableClients = null;
			Clients?.Clear(); Clients = null;
			ClientsToUnregister?.Clear(); ClientsToUnregister = null;
			ClientsToUnregisterSet?.Clear(); ClientsToUnregisterSet = null;
			ClientsToRegister?.Clear(); ClientsToRegister = null;
		}

		/// <summary>
		/// Called before serialization; only clients that can be restored from data are copied, so
		/// scene MonoBehaviours and destroyed scriptable objects are left out.
		/// </summary>
		[System.Runtime.Serialization.OnSerializing]
		private void OnSerializing(System.Runtime.Serialization.StreamingContext context) {
			lock(GameManager) {
				GameManager.EventAfterGameSaved += OnAfterGameSaved;
			}

			lock(SerializableClients) {
				SerializableClients.Clear();
				foreach(KeyValuePair<ITimeClient, int> pair in Clients) {
					if(pair.Key == null) continue;
					if(pair.Key.GetType().InheritsFrom(typeof(MonoBehaviour))) continue;
					if(pair.Key is VMScriptableObject so && so.SafeIsUnityNull()) continue;
					// Stored as (time, client), the reverse of the dictionary's key and value
					// order.
					SerializableClients.Add((pair.Value, pair.Key));
				}
			}
		}

		/// <summary>
		/// Runs once per subscription: it unsubscribes itself, then logs each saved client that
		/// became Unity-null after being written.
		/// </summary>
		private void OnAfterGameSaved() {
			GameManager.EventAfterGameSaved -= OnAfterGameSaved;

			foreach((int time, ITimeClient client) in SerializableClients) {
				if(client is VMScriptableObject so && so.SafeIsUnityNull()) {
					Debug.LogError($"{nameof(PCTimeState)}.{nameof(OnAfterGameSaved)}() - Client issue: \"{so.GameObjectName}\" ({so.GetType()}) is UnityNull.");
				}
			}
		}

		protected override void HandleDeserialization(System.Runtime.Serialization.StreamingContext context) {
			base.HandleDeserialization(context);

			int nullCount = 0;
			lock(ClientsToUnregisterSet) {
				// The pattern is false for both null and empty lists, so in those cases the
				// existing set is kept.
				if(ClientsToUnregister is { Count: > 0 }) {
					ClientsToUnregisterSet = new HashSet<ITimeClient>(ClientsToUnregister);
					ClientsToUnregister = null;
				}
			}

			lock(SerializableClients) {
				lock(Clients) {
					// Cleared first so entries already present are replaced by the loaded ones; a
					// client listed twice makes Add throw.
					Clients.Clear();

					foreach((int time, ITimeClient client) in SerializableClients) {
						if(client == null) {
							nullCount++;
						}
						else {
							Clients.Add(client, time);
						}
					}
				}

				// Emptied so the list holds data only between serialize and load.
				SerializableClients.Clear();
			}

			// Reports how many null clients were dropped, not which ones.
			if(nullCount > 0) {
				lock(Debug.unityLogger) {
					Debug.LogWarning($"{nameof(PCTimeState)}.{nameof(HandleDeserialization)}() - Removed null {nameof(Clients)}:{nullCount}");
				}
			}
		}
	}
}
