/*
 * Keeps a serializable history of game events, each stored as its event ID and the tick read from
 * the injected time manager when it was recorded. Initialize creates the list and must run before
 * the first record is added. WasEventWithId reports the age of the latest match and
 * CalculateNumberOfOccurance counts every match, both by plain string equality. GenerateLogsString
 * formats the whole history for debugging.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.GameEvents
{
	[Serializable]
	public class PCGameEventRecord
	{
		[field: SerializeField]
		public int TimeOfEventInTicks { get; private set; }

		[field: SerializeField]
		public string EventId { get; private set; }


		public PCGameEventRecord(int timeOfEventInTicks, string eventId)
		{
			this.TimeOfEventInTicks = timeOfEventInTicks;
			this.EventId = eventId;
		}
	}

	public class PCGameEventRecorder : VMSerializableScriptableObject
	{
		#region ZENJECT
		[Inject] public PCTimeManager TimeManager;
		[Inject] protected PCGameEventsManager EventsManager;
		#endregion

		[SerializeField] private List<PCGameEventRecord> EventRecords;


		public PCGameEventRecorder Initialize()
		{
			// Replaces any existing list, so calling it again discards every earlier record.
			EventRecords = new List<PCGameEventRecord>();

			return this;
		}

		private void AddNewEventRecord(string eventId)
		{
			EventRecords.Add(new PCGameEventRecord(TimeManager.CurrentTick, eventId));
		}

		public void AddNewEventRecord(PCGameEventInstance eventInstance)
		{
			// Uses the instance's implicit boolean conversion; a missing instance is logged and
			// nothing is recorded.
			if (!eventInstance)
			{
				Debug.LogError($"you tried to save null event");
				return;
			}
			AddNewEventRecord(eventInstance.HubAsset.Data.ID);
		}

		public bool WasEventWithId(string eventId, out int ticksSinceLastEvent)
		{
			bool result = false;
			ticksSinceLastEvent = -1;
			// Walking backwards makes the first match the newest record. For example, matches at
			// ticks 10 and 40 with the current tick at 55 give 15. With no match the out value
			// stays -1 and the result is false.
			for (int i = EventRecords.Count - 1; i >= 0; i--)
			{
				if (EventRecords[i].EventId == eventId)
				{
					ticksSinceLastEvent = TimeManager.CurrentTick - EventRecords[i].TimeOfEventInTicks;
					result = true;
					break;
				}
			}

			return result;
		}

		public int CalculateNumberOfOccurance(string eventId)
		{
			int result = 0;
			for (int i = EventRecords.Count - 1; i >= 0; i--)
			{
				if (EventRecords[i].EventId == eventId)
				{
					result++;
				}
			}

			return result;
		}

		public string GenerateLogsString()
		{
			string result = "EVENTS:";

			foreach (PCGameEventRecord record in EventRecords)
			{
				string newLine = $"    {TimeManager.GetDebugTimeString(record.TimeOfEventInTicks)}    {record.EventId} ";
				// Records whose ID the manager's state no longer resolves still get a line, just
				// without the settings description.
				PCGameEventInstance gameEventInstance = EventsManager.GetState().GetEventByID(record.EventId);
				if (gameEventInstance != null)
				{
					newLine += PCGameEventInstance.SettingsDetailsDescription(gameEventInstance.HubAsset.Data, null);
				}
				
				result += $"\n{newLine}";
			}

			return result;
		}

	}
}
