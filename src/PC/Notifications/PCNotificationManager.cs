/*
 * Routes notifications into the shared state object. Logs are stored, announced through one of
 * three priority events after a short delay, and removed and destroyed when their display time
 * ends. Tasks are stored, announced through the major event, and removed and destroyed when
 * solved. Announcements are throttled by the state's LevelOfBlockedNotification: announcing a log
 * or sending a task raises it for one second, and a log whose level does not exceed it is not
 * announced. The TryGet lookups search the stored stackable logs and tasks for one of the same
 * type and source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PC.Citizens.Needs;
using UnityEngine;
using IXRANEX;

namespace PC.Notifications {
    [CreateAssetMenu(fileName = "PCNotificationManager", menuName = "PC/Notifications/PCNotificationManager")]
    public class PCNotificationManager : PCManagerWithState<PCNotificationManagerState>, INotificationManager {
        /// <summary>
        /// Raised for a low-priority log once it passes the throttle; the next two fields play the
        /// same role for alarming and critical logs.
        /// </summary>
        [SerializeField] private IXRANEX.VMEventVoid CoreEventNotificationAppearedLow;
        [SerializeField] private IXRANEX.VMEventVoid CoreEventNotificationAppearedAlarming;
        [SerializeField] private IXRANEX.VMEventVoid CoreEventNotificationAppearedCritical;

        /// <summary>
        /// Raised immediately for every task sent, with no delay or throttle check.
        /// </summary>
        [SerializeField] private IXRANEX.VMEventVoid CoreEventMajorNotificationAppeared;

        private static PCNotificationManager _Instance;

        /// <summary>
        /// Runs before scene load at play start. A reference cached in an earlier play session,
        /// which can survive when domain reload is disabled, is discarded and looked up again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticFieldsOnGameStart() {
            _Instance = null;
        }

        public static PCNotificationManager Instance {
            get {
                // Unity's object null check also treats a destroyed asset as missing, so the
                // lookup repeats; the result is null if no instance is loaded.
                if (!_Instance) {
                    _Instance = Resources.FindObjectsOfTypeAll<PCNotificationManager>().FirstOrDefault();
                }

                return _Instance;
            }
        }

        public void Initialize() {
            //No initialization is needed right now
        }

        public T CreateNotificationObject<T>(string lockKey, Sprite icon, ENotificationType notificationType = ENotificationType.None, Dictionary<string, string> parameters = null) where T : PCNotificationBase<T> {
            T newNotificationObject = GenericFactory.Create<T>(GetState());
            newNotificationObject.Initialize(lockKey, icon, notificationType, parameters);
            return newNotificationObject;
        }

        public T CreateNotificationObject<T>(string lockKey, ENotificationType notificationType = ENotificationType.None, Dictionary<string, string> parameters = null) where T : PCNotificationBase<T> {
            T newNotificationObject = GenericFactory.Create<T>(GetState());
            // The icon comes from the task's type lookup only when T is PCNotificationTask; for
            // any other T the cast yields null and the notification gets no icon.
            newNotificationObject.Initialize(lockKey, (newNotificationObject as PCNotificationTask)?.GetIconByTaskType(notificationType), notificationType, parameters);
            return newNotificationObject;
        }

        public PCNotificationTask CreateTaskFromLog(PCNotificationLog log) {
            PCNotificationTask newNotificationTask = GenericFactory.Create<PCNotificationTask>(GetState());
            newNotificationTask.CreateFromLog(log);
            return newNotificationTask;
        }

        public void SendLog(PCNotificationLog log) {
            GetState().AddLog(log);
            InvokeCoreEventNotificationAppearedAfterDelay(log.NotificationPriorityLevel);

            // Removing before adding keeps exactly one subscription when the same log is sent
            // again, so RemoveLog runs once per expiry.
            log.EventNotificationDisplayTimeEnded -= RemoveLog;
            log.EventNotificationDisplayTimeEnded += RemoveLog;
            log.ResetNotificationDisplayCoroutine();
        }

        /// <summary>
        /// Detaches first so a later expiry of this log cannot re-enter, then drops it from the
        /// state and destroys the asset; the log must not be used afterwards.
        /// </summary>
        private void RemoveLog(PCNotificationLog log) {
            log.EventNotificationDisplayTimeEnded -= RemoveLog;
            log.CancelNotificationDisplayCoroutine();
            GetState().RemoveLog(log);
            VMScriptableObject.DestroyImmediate(log);
        }

        public void SendTask(PCNotificationTask task) {
            GetState().AddTask(task);
            CoreEventMajorNotificationAppeared.Invoke();
            // int.MaxValue exceeds every log level, so all log announcements are suppressed for
            // the next second.
            BlockMinorNotificationForShortTime(int.MaxValue);

            task.EventTaskSolved -= RemoveTask;
            task.EventTaskSolved += RemoveTask;
        }

        private async void InvokeCoreEventNotificationAppearedAfterDelay(ENotificationPriorityLevel priority) {
            // Example: a priority whose underlying value is 1 gives level 2. That log is skipped
            // while the block level is 2 or higher and announced when the block level is 0 or 1.
            int lvl = 1 + (int)priority;
            if (lvl <= GetState().LevelOfBlockedNotification) {
                return;
            }

            // The check repeats after the wait because a task or another log arriving in these 100
            // ms can raise the block; without it, notifications sent together would all fire.
            await Task.Delay(100);

            if (lvl <= GetState().LevelOfBlockedNotification) {
                return;
            }

            // Blocks this level and below before invoking, so further logs of equal or lower level
            // in the next second stay silent.
            BlockMinorNotificationForShortTime(lvl);
            GetNotificationEvent(priority).Invoke();
        }

        private IXRANEX.VMEventVoid GetNotificationEvent(ENotificationPriorityLevel priority) {
            switch (priority) {
                case ENotificationPriorityLevel.Low: {
                    return CoreEventNotificationAppearedLow;
                }
                case ENotificationPriorityLevel.Alarming: {
                    return CoreEventNotificationAppearedAlarming;
                }
                case ENotificationPriorityLevel.Critical: {
                    return CoreEventNotificationAppearedCritical;
                }
                
            }
            // Any priority outside the three cases logs an error and yields null.
            Debug.LogError("missing case");
            return null;
        }

        private async void BlockMinorNotificationForShortTime(int lvl) {
            // A lower request never weakens a stronger block already in place; an equal one starts
            // another one-second timer.
            if (lvl < GetState().LevelOfBlockedNotification) {
                return;
            }

            GetState().LevelOfBlockedNotification = lvl;
            await Task.Delay(1000);
            // The reset writes 0 unconditionally, so when blocks overlap, whichever timer finishes
            // first clears the level for all of them.
            GetState().LevelOfBlockedNotification = 0;
        }

        /// <summary>
        /// Called both directly and through EventTaskSolved; the task asset is destroyed, so
        /// callers must drop their references to it.
        /// </summary>
        public void RemoveTask(PCNotificationTask task) {
            task.EventTaskSolved -= RemoveTask;
            GetState().RemoveTask(task);
            VMScriptableObject.DestroyImmediate(task);
        }

        public PCNotificationLog TryGetStackedLogByStatusCategory(ENotificationType notificationType, PCCitizenStatusCategoryAsset statusCategory) {
            // Matches on the category data ID, so different asset instances with the same ID stack
            // together; a log with no status category never matches.
            return GetState().StackableLogs.FirstOrDefault(l => l.NotificationType == notificationType && l.SourceData.StatusCategory != null && l.SourceData.StatusCategory.Data.ID == statusCategory.Data.ID);
        }

        public PCNotificationLog TryGetStackedLogByStructure(ENotificationType notificationType, PCStructureInstance structure) {
            // Compares the building asset's data ID, not the instance, so two structures built
            // from the same building asset share one log.
            return GetState().StackableLogs.FirstOrDefault(l => l.NotificationType == notificationType && l.SourceData.StructureInstance != null &&  l.SourceData.StructureInstance.ProvideBuilding.Asset.Data.ID == structure.ProvideBuilding.Asset.Data.ID);
        }

        public PCNotificationLog TryGetStackedLogByCluster(ENotificationType notificationType, PCCluster cluster) {
            // Uses Equals, so the match depends on how the cluster type defines equality.
            return GetState().StackableLogs.FirstOrDefault(l => l.NotificationType == notificationType && l.SourceData.Cluster != null && l.SourceData.Cluster.Equals(cluster));
        }

        public PCNotificationLog TryGetStackedLogByNotificationType(ENotificationType notificationType) {
            // Ignores the source entirely and returns the first stackable log of that type, or
            // null.
            return GetState().StackableLogs.FirstOrDefault(l => l.NotificationType == notificationType);
        }

        public PCNotificationTask TryGetStackedTaskByNotificationType(ENotificationType notificationType) {
            // With no matching entry, FirstOrDefault returns a default pair whose Value is null; a
            // type whose task was removed also maps to null.
            return GetState().StackableNotificationTasks.FirstOrDefault(l => l.Key == notificationType).Value;
        }

        public List<PCNotificationTask> TryGetNonStackableTaskByNotificationType(ENotificationType notificationType) {
            // Returns null when the type has never had a non-stackable task, and may return an
            // empty list after all of that type's tasks were removed.
            return GetState().NonStackableNotificationTasks.FirstOrDefault(l => l.Key == notificationType).Value;
        }
        
        public List<PCNotificationLog> GetLogs(ENotificationPriorityLevel priorityLevel, ENotificationType notificationType) {
            // Returns a new filtered list, or null for a priority the state does not handle.
            return GetState().GetNotifications(priorityLevel, notificationType);
        }
    }
}
