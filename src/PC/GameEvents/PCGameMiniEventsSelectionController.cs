/*
 * Configures the shared event-selection base for mini events: counts, reroll time, activation
 * windows, start-check delays and spacing all come from the defaults data's mini-event fields, and
 * it handles only events whose hub data marks them as mini events.
 */
using JetBrains.Annotations;
using UnityEngine;

namespace PC.GameEvents
{
	public class PCGameMiniEventsSelectionController : PCAbstractGameEventsSelectionController
	{
		#region Event handling settings

		protected override int DefaultEventsCountToInvoke => Defaults.Data.MiniEventsCount;

		public override int EventRerollTime => Defaults.Data.MiniEventRerollTime;

		public override Vector2Int EventsActivationTime => Defaults.Data.MiniEventsActivationTime;

		public override Vector2Int EventsStartCheckDelay => Defaults.Data.MiniEventsStartCheckDelay;

		public override int MinIntervalBetweenEvents => Defaults.Data.MinIntervalBetweenMiniEvents;

		public override bool IsEventHandledByController(PCGameEventInstance eventInstance)
		{
			return eventInstance.HubAsset.Data.Minievent;
		}

		protected override bool AutoExecuteChoices => true;
		#endregion
	}
}
