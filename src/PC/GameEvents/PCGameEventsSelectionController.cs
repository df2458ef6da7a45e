/*
 * Selection controller for regular events: its timing settings come from the shared defaults, it
 * claims every event whose hub is not marked Minievent, and calling an event raises the manager
 * state's activated and comment-activation notifications for the controller's current event.
 */
using UnityEngine;

namespace PC.GameEvents
{
    public class PCGameEventsSelectionController : PCAbstractGameEventsSelectionController
    {
        protected override int DefaultEventsCountToInvoke => this.Defaults.Data.EventsCount;
        public override int EventRerollTime => this.Defaults.Data.EventRerollTime;
        public override Vector2Int EventsActivationTime => this.Defaults.Data.EventsActivationTime;
        public override Vector2Int EventsStartCheckDelay => this.Defaults.Data.EventsStartCheckDelay;
        public override int MinIntervalBetweenEvents => this.Defaults.Data.MinIntervalBetweenEvents;

        public override bool IsEventHandledByController(PCGameEventInstance eventInstance)
        {
            return !eventInstance.HubAsset.Data.Minievent;
        }

        protected override void OnCallEvent(PCGameEventInstance eventInstance)
        {
            this.GameEventsManager.GetState().InvokeEventGameEventActivated(this.CurrentEvent);
            this.GameEventsManager.GetState().InvokeEventGameEventCommentActivation(this.CurrentEvent);
        }
    }
}
