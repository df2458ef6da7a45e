/*
 * Holds the notification data the manager works on: logs sorted into three lists by priority plus
 * a separate list of stackable ones. Tasks are kept either in one slot per type (stackable) or in
 * a list per type (non-stackable). The Add and Remove methods keep these collections in step and
 * raise the added and removed events that subscribers listen to. LevelOfBlockedNotification is
 * only stored here; the manager reads and writes it to throttle announcements. Log lists are
 * marked non-serialized, while the task collections are marked for serialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IXRANEX;
using UnityEngine;

namespace PC.Notifications {
    public class PCNotificationManagerState : VMSerializableScriptableObject {
        /// <summary>
        /// Runtime-only. The priority lists drive the added and removed events, while the stackable
        /// list serves only the manager's stacking lookups.
        /// </summary>
        [NonSerialized] private List<PCNotificationLog> _LowLogs = new List<PCNotificationLog>();
        [NonSerialized] private List<PCNotificationLog> _AlarmingLogs = new List<PCNotificationLog>();
        [NonSerialized] private List<PCNotificationLog> _CriticalLogs = new List<PCNotificationLog>();
        [NonSerialized] private List<PCNotificationLog> _StackableLogs = new List<PCNotificationLog>();

        /// <summary>
        /// Maps each type to its single active stackable task. A key can remain with a null value
        /// after its task is removed, which the null-tolerant dictionary allows.
        /// </summary>
        [SerializeField] private DictionaryWithNullValueAllowed<ENotificationType, PCNotificationTask> _StackableNotificationTasks = new DictionaryWithNullValueAllowed<ENotificationType, PCNotificationTask>();
        /// <summary>
        /// Lists grow per type without a duplicate check, so adding the same task twice stores it
        /// twice.
        /// </summary>
        [SerializeField] private Dictionary<ENotificationType, List<PCNotificationTask>> _NonStackableNotificationTasks = new Dictionary<ENotificationType, List<PCNotificationTask>>();

        public IReadOnlyList<PCNotificationLog> LowLogs => _LowLogs;
        public IReadOnlyList<PCNotificationLog> AlarmingLogs => _AlarmingLogs;
        public IReadOnlyList<PCNotificationLog> CriticalLogs => _CriticalLogs;

        public IReadOnlyList<PCNotificationLog> StackableLogs => _StackableLogs;

        public IReadOnlyDictionary<ENotificationType, PCNotificationTask> StackableNotificationTasks => _StackableNotificationTasks;
        public IReadOnlyDictionary<ENotificationType, List<PCNotificationTask>> NonStackableNotificationTasks => _NonStackableNotificationTasks;

        /// <summary>
        /// Zero means nothing is blocked; a log is announced only when its level exceeds this
        /// value.
        /// </summary>
        public int LevelOfBlockedNotification;

        [field: SerializeField] public event Action<PCNotificationLog> EventNotificationLogAdded;
        [field: SerializeField] public event Action<PCNotificationLog> EventNotificationLogRemoved;

        [field: SerializeField] public event Action<PCNotificationTask> EventTaskAdded;
        [field: SerializeField] public event Action<PCNotificationTask> EventTaskRemoved;

        /// <summary>
        /// Clears and nulls every collection and drops all event subscribers so nothing is kept
        /// referenced from here. Add or Remove calls made afterwards would hit the null
        /// collections.
        /// </summary>
        public override void OnDestroy() {
            base.OnDestroy();
            _LowLogs?.Clear();
            _LowLogs = null;
            _AlarmingLogs?.Clear();
            _AlarmingLogs = null;
            _CriticalLogs?.Clear();
            _CriticalLogs = null;
            _StackableLogs?.Clear();
            _StackableLogs = null;
            _StackableNotificationTasks?.Clear();
            _StackableNotificationTasks = null;
            _NonStackableNotificationTasks?.Clear();
            _NonStackableNotificationTasks = null;

            EventNotificationLogAdded = null;
            EventNotificationLogRemoved = null;

            EventTaskAdded = null;
            EventTaskRemoved = null;
        }

        public void AddLog(PCNotificationLog log) {
            // The added event fires only when the log is newly stored in its priority list; a
            // duplicate is reported as an error and skipped. A priority matching no case is stored
            // in none of these lists and raises no event.
            switch (log.NotificationPriorityLevel) {
                case ENotificationPriorityLevel.Low: {
                    if (_LowLogs.Contains(log)) {
                        Debug.LogError("AddLog \"" + log.Text + "\" - InfoLogs Contains this already!");
                    } else {
                        _LowLogs.Add(log);
                        EventNotificationLogAdded?.Invoke(log);
                    }

                    break;
                }
                case ENotificationPriorityLevel.Alarming: {
                    if (_AlarmingLogs.Contains(log)) {
                        Debug.LogError("AddLog \"" + log.Text + "\" - WarningLogs Contains this already!");
                    } else {
                        _AlarmingLogs.Add(log);
                        EventNotificationLogAdded?.Invoke(log);
                    }

                    break;
                }
                case ENotificationPriorityLevel.Critical: {
                    if (_CriticalLogs.Contains(log)) {
                        Debug.LogError("AddLog \"" + log.Text + "\" - ErrorLogs Contains this already!");
                    } else {
                        _CriticalLogs.Add(log);
                        EventNotificationLogAdded?.Invoke(log);
                    }

                    break;
                }
            }

            // Stackable membership is tracked separately and after the priority list, so a log
            // whose added event already fired can still trip the duplicate error here.
            if (log.IsStackable) {
                if (_StackableLogs.Contains(log)) {
                    Debug.LogError("AddLog \"" + log.Text + "\" - StackableLogs Contains this already!");
                    return;
                }

                _StackableLogs.Add(log);
            }
        }

        public void RemoveLog(PCNotificationLog log) {
            // Removing an absent log raises no event and changes nothing, so a second call for the
            // same log has no further effect.
            switch (log.NotificationPriorityLevel) {
                case ENotificationPriorityLevel.Low: {
                    if (_LowLogs.Contains(log)) {
                        _LowLogs.Remove(log);
                        EventNotificationLogRemoved?.Invoke(log);
                    }

                    break;
                }
                case ENotificationPriorityLevel.Alarming: {
                    if (_AlarmingLogs.Contains(log)) {
                        _AlarmingLogs.Remove(log);
                        EventNotificationLogRemoved?.Invoke(log);
                    }

                    break;
                }
                case ENotificationPriorityLevel.Critical: {
                    if (_CriticalLogs.Contains(log)) {
                        _CriticalLogs.Remove(log);
                        EventNotificationLogRemoved?.Invoke(log);
                    }

                    break;
                }
            }

            // Mirrors the stackable bookkeeping of AddLog so the manager's stacking lookups no
            // longer find the log.
            if (log.IsStackable) {
                if (_StackableLogs.Contains(log)) {
                    _StackableLogs.Remove(log);
                }
            }
        }

        public void AddTask(PCNotificationTask task) {
            ENotificationType taskType = task.NotificationType;

            // Only the first stackable task of a type is kept. A later one arriving while the slot
            // is filled is not stored, though EventTaskAdded still fires for it.
            if (task.IsStackable) {
                if (!StackableNotificationTasks.ContainsKey(taskType)) {
                    // The key is created with a null value so the following check fills it the
                    // same way as a slot emptied by RemoveTask.
                    _StackableNotificationTasks.Add(taskType, null);
                }

                if (StackableNotificationTasks[taskType] == null) {
                    _StackableNotificationTasks[taskType] = task;
                }
            } else {
                if (!NonStackableNotificationTasks.ContainsKey(taskType)) {
                    _NonStackableNotificationTasks.Add(taskType, new List<PCNotificationTask>());
                }

                _NonStackableNotificationTasks[taskType].Add(task);
            }

            EventTaskAdded?.Invoke(task);
        }

        public void RemoveTask(PCNotificationTask task) {
            var taskType = task.NotificationType;

            if (task.IsStackable) {
                // The slot is cleared only when it holds this exact task; the key stays with a
                // null value.
                if (StackableNotificationTasks.ContainsKey(taskType) && StackableNotificationTasks[taskType] == task) {
                    _StackableNotificationTasks[taskType] = null;
                }
            } else {
                if (NonStackableNotificationTasks.ContainsKey(taskType)) {
                    _NonStackableNotificationTasks[taskType].Remove(task);
                }
            }

            // Fires even when the task was not found in either collection.
            EventTaskRemoved?.Invoke(task);
        }
        
        /// <summary>
        /// Builds a new list on each call, so callers may modify it without affecting the state.
        /// </summary>
        public List<PCNotificationLog> GetNotifications(ENotificationPriorityLevel priorityLevel, ENotificationType notificationType) {
            switch (priorityLevel) {
                case ENotificationPriorityLevel.Low:
                    return LowLogs.Where(l => l.NotificationType == notificationType).ToList();
                case ENotificationPriorityLevel.Alarming:
                    return AlarmingLogs.Where(l => l.NotificationType == notificationType).ToList();
                case ENotificationPriorityLevel.Critical:
                    return CriticalLogs.Where(l => l.NotificationType == notificationType).ToList();
            }
            return null;
        }

        public List<PCNotificationTask> GetCurrentTasks() {
            List<PCNotificationTask> tasks = new List<PCNotificationTask>();
            // Stackable slots emptied by RemoveTask contribute null entries, so the result can
            // contain nulls.
            foreach (var keyValuePair in StackableNotificationTasks) {
                tasks.Add(keyValuePair.Value);
            }
            foreach (var keyValuePair in NonStackableNotificationTasks) {
                tasks.AddRange(keyValuePair.Value);
            }
            return tasks;
        }
    }
}
