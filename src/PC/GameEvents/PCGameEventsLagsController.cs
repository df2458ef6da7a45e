/*
 * Tracks, for each event lag type, the tick at which its lag ends; a lag is on while that tick is
 * still ahead of the current tick. Each Trigger method parses a string array of cycle lengths from
 * the defaults and converts it to ticks. The first entry is applied to every lag type and each
 * later entry to the type whose enum value equals its index. A crisis first extends every lag, and
 * while any crisis is active each parsed lag also gets the crisis extra.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.GameEvents
{
	public class PCGameEventsLagsController : VMSerializableScriptableObject
	{
		[SerializeField] private Dictionary<GameEventsLagType, int> TickPerEventType = new Dictionary<GameEventsLagType, int>();


		#region ZENJECT
		[Inject] private PCDefaults Defaults;
		[Inject] private PCTimeManager TimeManager;
		[Inject] private PCGameEventsManager EventsManager;
		#endregion

		/// <summary>
		/// Crisis extra in ticks is a per-cycle fraction times the ticks per cycle, truncated
		/// toward zero.
		/// </summary>
		private int ExtraNumberOfTicksWhileCrisis => (int) (Defaults.Data.ExtraLagWhileCrisis * Defaults.BaseTicksPerCycle);

		#region LIFETIME
		public void LateInitialize()
		{
			foreach (GameEventsLagType lagType in Enum.GetValues(typeof(GameEventsLagType)))
			{
				// Every type starts at tick 0, so no lag is on until one is triggered.
				TickPerEventType[lagType] = 0;
			}
		}

		public override void OnDestroy()
		{
			base.OnDestroy();

			TickPerEventType?.Clear();
			TickPerEventType = null;
		}
		#endregion

		public bool IsLagOn(GameEventsLagType lagType)
		{
			return TickPerEventType[lagType] > TimeManager.GetState().CurrentTick;
		}

		public bool IsLagOn(PCGameEventInstance eventInstance)
		{
			// Mini events are gated by the minor lag; all others by the standard lag.
			return IsLagOn(eventInstance.HubAsset.Data.Minievent ? GameEventsLagType.MinorEventLag : GameEventsLagType.StandardEventLag);
		}

		private void TurnOnLag(GameEventsLagType lagType, int numberOfTicks)
		{
			// Math.Max means a trigger can lengthen a lag but never shorten one that already ends
			// later.
			TickPerEventType[lagType] = Math.Max(TimeManager.GetState().CurrentTick + numberOfTicks, TickPerEventType[lagType]);
		}

		public void TriggerLagByMainQuest()
		{
			TrigerLagByBrackets(Defaults.Data.EventLagTriggeredByMainQuest);
		}

		public void TriggerLagByMinorQuest()
		{
			TrigerLagByBrackets(Defaults.Data.EventLagTriggeredByMinorQuest);
		}

		public void TriggerLagByNeedPromiseQuest()
		{
			TrigerLagByBrackets(Defaults.Data.EventLagTriggeredByNeedPromiseQuest);
		}

		public void TriggerLagByLawPromiseQuest()
		{
			TrigerLagByBrackets(Defaults.Data.EventLagTriggeredByLawPromiseQuest);
		}

		public void TriggerLagByQuestSuccessOrFail()
		{
			TrigerLagByBrackets(Defaults.Data.EventLagTriggeredByQuestSuccessOrFail);
		}

		public void TriggerLagByStandardEvent()
		{
			TrigerLagByBrackets(Defaults.Data.EventLagTriggeredByStandardEvent);
		}

		public void TriggerLagByMinorEvent()
		{
			TrigerLagByBrackets(Defaults.Data.EventLagTriggeredByMinorEvent);
		}

		public void TriggerLagByExplorationEvent1stApproach()
		{
			TrigerLagByBrackets(Defaults.Data.EventLagTriggeredByExplorationEvent1stApproach);
		}

		public void TriggerLagByExplorationEventNextApproach()
		{
			TrigerLagByBrackets(Defaults.Data.EventLagTriggeredByExplorationEventNextApproach);
		}

		public void TriggerLagByCrisis()
		{
			IncreaseAllExistingLags(ExtraNumberOfTicksWhileCrisis);

			TrigerLagByBrackets(Defaults.Data.EventLagTriggeredByCrisis);
		}

		private void IncreaseAllExistingLags(int numberOfTicks)
		{
			foreach (GameEventsLagType lagType in Enum.GetValues(typeof(GameEventsLagType)))
			{
				if (IsLagOn(lagType))
				{
					// A running lag is pushed back from its current end; an expired one is started
					// fresh from the current tick.
					TickPerEventType[lagType] += numberOfTicks;
				}
				else
				{
					TurnOnLag(lagType, numberOfTicks);
				}
			}
		}

		private void TrigerLagByBrackets(string[] lagStrings)
		{
			// A fixed "." separator makes parsing independent of the machine's culture.
			NumberFormatInfo provider = new NumberFormatInfo
			{
				NumberDecimalSeparator = "."
			};

			List<int> ticks = new List<int>();
			foreach (string lagString in lagStrings)
			{
				if (float.TryParse(lagString, NumberStyles.Float | NumberStyles.AllowThousands, provider, out float lagTime))
				{
					// For example, "1.5" with 100 ticks per cycle gives 150 ticks, plus the crisis
					// extra when a crisis is active. An unparsable entry counts as 0 ticks.
					int numberOfTicks = (int)(lagTime * Defaults.BaseTicksPerCycle);
					if (EventsManager.GetState().AnyCrisisActive())
					{
						numberOfTicks += ExtraNumberOfTicksWhileCrisis;
					}
					ticks.Add(numberOfTicks);
				}
				else
				{
					ticks.Add(0);
				}
			}

			foreach (GameEventsLagType lagType in Enum.GetValues(typeof(GameEventsLagType)))
			{
				TurnOnLag(lagType, ticks[0]);
			}

			// Entry i goes to the lag type whose numeric value is i, on top of the all-types lag
			// set just above.
			for (int i = 1; i < ticks.Count; i++)
			{
				TurnOnLag((GameEventsLagType)i, ticks[i]);
			}
		}

		public string DebugString()
		{
			string result = "";
			foreach (GameEventsLagType lagType in Enum.GetValues(typeof(GameEventsLagType)))
			{
				// For lags that are on, the line shows the remaining ticks; for lags that are off,
				// it shows only the marker and the name.
				result += $"{(IsLagOn(lagType) ? "ON " : "-  ")}{lagType.ToString()}  {(IsLagOn(lagType) ? (TickPerEventType[lagType] - TimeManager.GetState().CurrentTick).ToString() : "")}\n";
			}
			return result;
		}
	}
}
