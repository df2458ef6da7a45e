/*
 * A law that fires a game event once when established and then revokes itself after a fixed number
 * of ticks. LateInitialize resolves the event from the data's effect ID, and establishing tries to
 * force that event to activate. InstantTime is handed to the base class as the tick count until
 * its interval action, and that action is Revoke. Suspension and retrieval do nothing for this
 * kind of law. Revoke resets the law's flags, drops its unlocks, leaves the time manager, reports
 * to the law manager and posts a log.
 */
using PC.Extensions;
using PC.GameEvents;
using PC.Localization;
using PC.Notifications;
using System;
using UnityEngine;
using Zenject;

namespace PC.Laws
{
    public class PCLawInstant : PCLaw
    {
        [Inject]
        protected PCGameEventsManager EventsManager;

        [field: SerializeField] public PCGameEventInstance Effect { get; private set; }

        public int InstantTime => Asset.Data.InstantTime;

        internal override void LateInitialize()
        {
            base.LateInitialize();
            SetEffect();
        }
        private void SetEffect()
        {
            string effectId = Asset.Data.InstantEffectID;
            // With no effect ID, Effect stays null, so establishing the law triggers no event.
            if(effectId.IsNullOrEmpty())
            {
                return;
            }
            Effect = EventsManager.GetState().GetEventByID(effectId);
            // An unknown ID only logs a warning, and Effect stays null.
            if(Effect == null)
            {
                Debug.LogWarning($"[{effectId}] Event with this ID doesn't exist!");
            }
        }

        protected override int GetTicksToAction() => InstantTime;
        protected override Action IntervalAction => Revoke;

        protected override void EstablishActions()
        {
            TryActivateEffect();
        }
        protected override void SuspendActions() { }
        protected override void RetrieveActions() { }

        private void Revoke()
        {
            Established = false;
            IsSuspended = false;
            ResourcesCausedSuspension = false;
            DeactivateUnlocks();
            // Unregistering stops further ticks, so Revoke is not reached a second time by this
            // law's timer.
            TimeManager.UnregisterClient(this);
            LawManager.RegisterLawRevoke(this);
            SendLawInstantEndedNotification();
        }

        private bool TryActivateEffect()
        {
            // Returns false when Effect is null or the event manager refuses the forced
            // activation. The one-shot events run only after a successful activation.
            if(Effect != null && EventsManager.GetState().TryForceEventActivation(Effect, out var PC))
            {
                Debug.LogWarning($"[{Effect.HubAsset.Data.ID}] Event activated");
                Effect.CallOneShotEvents();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Ticks are turned into cycles and rounded up, so an InstantTime of 25 with 10 ticks per
        /// cycle gives 2.5, which becomes 3.
        /// </summary>
        public float CyclesToRevoke => Mathf.CeilToInt(InstantTime / (float)Defaults.Data.BaseTicksPerCycle);
        /// <summary>
        /// With InstantTime 25, CurrentTick 12 and 10 ticks per cycle, (25 - 12) / 10 = 1.3, which
        /// rounds up to 2.
        /// </summary>
        public float CyclesLeftToRevoke => Mathf.CeilToInt((InstantTime - CurrentTick) / (float)Defaults.Data.BaseTicksPerCycle);

        /// <summary>
        /// The value rises from 0 toward 1 as CurrentTick nears InstantTime. Because this is float
        /// division, an InstantTime of 0 gives infinity or NaN, not an exception.
        /// </summary>
        public float PercentageToRevoke => CurrentTick / (float)InstantTime;

        private void SendLawInstantEndedNotification()
        {
            // The translated law name fills the "Law" placeholder of the low-priority log.
            // SetSource then ties the log to this law.
            var log = NotificationManager.CreateNotificationObject<PCNotificationLog>
                                                                                    (
                                                                                            LocalizationStaticKeys.LOGS_Log_LawInstant_Ended   ,
                                                                                            Defaults.CommonVisualDefinition.LawIcon            ,
                                                                                            ENotificationType.LawInstantEnded                  ,
                                                                                            new ()
                                                                                            {
                                                                                                { "Law", Asset.Data.NameKey.GetTranslationFromId() }
                                                                                            }
                                                                                    )
                                                                            .AsLow();
            log.SetSource(this);
            NotificationManager.SendLog(log);
        }
    }
}
