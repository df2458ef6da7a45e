/*
 * Log notification whose on-screen life is a timer: each new stacked entity restarts a delayed
 * call lasting Defaults.Data.NotificationDisplayTime. When the delay ends, or a removal leaves
 * nothing to show, EventNotificationDisplayTimeEnded is raised with this notification.
 */
using Newtonsoft.Json;
using UnityEngine;
using Zenject;
using System;
using UnityEngine.Events;
using IXRANEX;

namespace PC.Notifications
{
    public class PCNotificationLog : PCNotificationBase<PCNotificationLog>
    {
        #region ZenjectInjection
        [Inject] private PCDefaults Defaults;
        [Inject] private PCCoroutineManager CoroutineManager;
        #endregion

        [SerializeField] private UnityEngine.Coroutine NotificationDisplayCoroutine;

        [field: SerializeField]
        public event Action<PCNotificationLog> EventNotificationDisplayTimeEnded;


        protected override void AddStackEntity(out PCNotificationStackableEntity entity)
        {
            base.AddStackEntity(out entity);

            ResetNotificationDisplayCoroutine();
        }

        /// <summary>
        /// A null entity with exactly one entity stacked ends the display at once, without removing
        /// anything from the list.
        /// </summary>
        protected override void RemoveStackEntity(PCNotificationStackableEntity entity)
        {
            //Means it is the Log default Style notification
            if (entity == null && StackedEntitiesCount == 1) 
            {
                ForceDisplayEnd();

                return;
            }

            base.RemoveStackEntity(entity);

            // Also covers a notification that is not stackable: the base returns early, the list
            // stays empty, and the display ends.
            if (_StackableEntities.Count <= 0)
            {
                ForceDisplayEnd();
            }
        }

        public void ResetNotificationDisplayCoroutine()
        {
            CancelNotificationDisplayCoroutine();
            // Cancelling first keeps only one pending delayed call, so the display time restarts
            // from zero on each addition.
            NotificationDisplayCoroutine = CoroutineManager.DelayedCall(Defaults.Data.NotificationDisplayTime, OnNotificationDisplayCoroutineEnded, true);
        }

        public void CancelNotificationDisplayCoroutine()
        {
            CoroutineManager.CancelCoroutine(NotificationDisplayCoroutine);
        }


        private void OnNotificationDisplayCoroutineEnded()
        {
            CancelNotificationDisplayCoroutine();
            EventNotificationDisplayTimeEnded?.Invoke(this);
        }

        /// <summary>
        /// Destroys the notification
        /// </summary>
        public void ForceDisplayEnd()
        {
            // Goes through the same path as timer expiry, so listeners cannot tell a forced end
            // from a timeout.
            OnNotificationDisplayCoroutineEnded();
        }

        public override void OnDestroy()
        {
            // Cancels the pending call so the end event cannot fire after this notification is
            // destroyed.
            CancelNotificationDisplayCoroutine();

            base.OnDestroy();
        }
    }
}
