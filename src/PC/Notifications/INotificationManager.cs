/*
 * Notification hub contract. Logs and tasks are sent through it and created as generic
 * notification objects from a lock key, an optional icon, a type and string parameters. Existing
 * entries can be looked up as stacked ones by status category, structure or type, and a log can be
 * turned into a task.
 */
using System.Collections.Generic;
using PC.Citizens.Needs;
using UnityEngine;

namespace PC.Notifications
{
    public interface INotificationManager
    {
        void SendLog(PCNotificationLog log);
        void SendTask(PCNotificationTask task);

        /// <summary>
        /// Both overloads constrain T to PCNotificationBase&lt;T&gt;, so each notification class
        /// names itself as the type argument. The overloads differ only by the icon, and parameters
        /// default to null.
        /// </summary>
        T CreateNotificationObject<T>(string lockKey, Sprite icon,
            ENotificationType notificationType = ENotificationType.None,
            Dictionary<string, string> parameters = null) where T : PCNotificationBase<T>;

        T CreateNotificationObject<T>(string lockKey, ENotificationType notificationType = ENotificationType.None, Dictionary<string, string> parameters = null) where T : PCNotificationBase<T>;
        PCNotificationLog TryGetStackedLogByStatusCategory(ENotificationType notificationType, PCCitizenStatusCategoryAsset statusCategory);
        PCNotificationLog TryGetStackedLogByStructure(ENotificationType notificationType, PCStructureInstance structure);
        PCNotificationLog TryGetStackedLogByNotificationType(ENotificationType notificationType);
        PCNotificationTask TryGetStackedTaskByNotificationType(ENotificationType notificationType);
        List<PCNotificationTask> TryGetNonStackableTaskByNotificationType(ENotificationType notificationType);
        List<PCNotificationLog> GetLogs(ENotificationPriorityLevel priorityLevel, ENotificationType notificationType);
        PCNotificationTask CreateTaskFromLog(PCNotificationLog log);
    }
}
