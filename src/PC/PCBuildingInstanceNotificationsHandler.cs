/*
 * Turns state changes of a building's structure into player notifications. Initialize records
 * whether the building can become idle or overworked and subscribes to the structure's state
 * manager events; Dispose removes those subscriptions. Each state-added handler reacts to a single
 * state and sends an alarming log; the overworked handler stacks onto an existing log of its type
 * and unsubscribes after its first WorkloadHigh. Idle notifications are polled instead: repeated
 * calls to TrySendIdleBuildingNotification check every 200th call for a state held at least half a
 * cycle. The resulting log and task are stacked per structure, and OnStateRemoved unstacks them
 * once no idle state remains.
 */
using System.Linq;
using PC.Citizens;
using PC.Extensions;
using PC.Notifications;
using Newtonsoft.Json;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    public class PCBuildingInstanceNotificationsHandler : VMSerializableScriptableObject
    {
        [Inject] private PCCitizenManager CitizenManager;
        [Inject] private PCTimeManager TimeManager;
        [Inject] private INotificationManager NotificationManager;
        [Inject] private PCDefaults Defaults;
        
        [SerializeField] [JsonProperty(PropertyName = "NAOM")] private bool _NotifyAboutOverworkedMagazines;
        [SerializeField] [JsonProperty(PropertyName = "NAIB")] private bool _NotifyAboutIdleBuilding;
        /// <summary>
        /// Counts calls to TrySendIdleBuildingNotification since the last state check. It resets to
        /// 0 on every 200th call and whenever an idle log is already cached.
        /// </summary>
        [SerializeField] [JsonProperty(PropertyName = "IBNT")] private int _IdleBuildingNotificationTick = 0;
        /// <summary>
        /// The shared, stackable idle-building log, which can hold entries for other buildings too.
        /// TryUnstackIdleBuildingNotifications sets it back to null.
        /// </summary>
        [SerializeField] [JsonProperty(PropertyName = "IBN")] private PCNotificationLog _IdleBuildingNotification;
        [SerializeField] protected PCBuildingInstance BuildingInstance;

        private PCStructureInstance StructureInstance => BuildingInstance.GetStructureInstance();
        public bool NotifyAboutIdleBuilding => _NotifyAboutIdleBuilding;
        private string IdleBuildingLocKey => LocalizationStaticKeys.LOGS_Log_IdleBuilding;
        
        public void Initialize(PCBuildingInstance buildingInstance)
        {
            BuildingInstance = buildingInstance;
            // Both flags are fixed here from the building's capabilities. The idle flag gates
            // OnStateRemoved, and the overwork flag gates subscribing and unsubscribing the
            // overworked handler.
            _NotifyAboutIdleBuilding = BuildingInstance.CanBeInIdleState();
            _NotifyAboutOverworkedMagazines = BuildingInstance.CanBeInOverworkState();
            var structureInstance = StructureInstance;
            if (_NotifyAboutOverworkedMagazines)
            {
                // Each handler is removed before it is added, so calling Initialize again still
                // leaves exactly one subscription per handler.
                structureInstance.StatesManager.StateAdded -= SendOverworkedMagazinesLog;
                structureInstance.StatesManager.StateAdded += SendOverworkedMagazinesLog;
            }
            structureInstance.StatesManager.StateAdded -= SendLongPathFromResidenceLog;
            structureInstance.StatesManager.StateAdded += SendLongPathFromResidenceLog;
            structureInstance.StatesManager.StateAdded -= SendFarFromWarehouseLog;
            structureInstance.StatesManager.StateAdded += SendFarFromWarehouseLog;
            structureInstance.StatesManager.StateRemoved -= OnStateRemoved;
            structureInstance.StatesManager.StateRemoved += OnStateRemoved;
        }

        /// <summary>
        /// Worked example: starting at 0 with no cached log, the 200th call resets the counter and
        /// scans the timestamped states. With TicksPerHalfCycle equal to T, a state stamped at tick
        /// 1000 qualifies once CurrentTick reaches 1000 + T. Any state can qualify here, because
        /// SendIdleBuildingNotification filters for idle states itself, and the break means one
        /// qualifying state produces one send.
        /// </summary>
        public void TrySendIdleBuildingNotification()
        {
            // A cached log exists only after SendIdleBuildingNotification has placed this
            // structure on it or found it already there. Polling therefore pauses and the counter
            // restarts until OnStateRemoved clears the cache.
            if (_IdleBuildingNotification)
            {
                _IdleBuildingNotificationTick = 0;
                return;
            }
            _IdleBuildingNotificationTick++;
            if (_IdleBuildingNotificationTick >= 200)
            {
                _IdleBuildingNotificationTick = 0;
                var statesWithTickStamp = StructureInstance.StatesManager.CurrentStatesWithTickStamp;
                for (var i = 0; i < statesWithTickStamp.Count; i++)
                {
                    if (TimeManager.CurrentTick - statesWithTickStamp.Values.ElementAt(i) >= TimeManager.TicksPerHalfCycle)
                    {
                        SendIdleBuildingNotification();
                        break;
                    }
                }
            }
        }
        
        /// <summary>
        /// Only WorkloadHigh gets past the guard, and the handler then unsubscribes, so a structure
        /// joins the overworked log at most once per subscription. If a stacked log of this type
        /// exists, the structure is stacked on it with a count of the stacked entries plus one; for
        /// example, 3 entries give "4". That path returns without calling SendLog. Otherwise a new
        /// alarming log with count 1 is created and sent.
        /// </summary>
        private void SendOverworkedMagazinesLog(PCStructureStatesManager a, PCStructureStateData.StructureState state)
        {
            if (state != PCStructureStateData.StructureState.WorkloadHigh)
                return;
            
            var structureInstance = StructureInstance;
            structureInstance.StatesManager.StateAdded -= SendOverworkedMagazinesLog;
            var log = NotificationManager.TryGetStackedLogByNotificationType(ENotificationType.OverworkedMagazines);
            if (log)
            {
                log.Stack(out var entity, LocalizationStaticKeys.LOGS_Log_OverworkedMagazines, new()
                {
                    { "OverworkedMagazinesCount", $"{log.StackedEntitiesCount + 1}" }
                })
                    .SetSource(structureInstance, entity);
                return;
            }
            log = NotificationManager.CreateNotificationObject<PCNotificationLog>(LocalizationStaticKeys.LOGS_Log_OverworkedMagazines,
                    CitizenManager.NeedDataManager.StatusCategoriesAssetSet.OverworkedCategory.GetIcon,
                    ENotificationType.OverworkedMagazines,
                    new()
                    {
                        { "OverworkedMagazinesCount", 1.ToString() }
                    })
                .AsAlarming()
                .Stack(out var newEntity)
                .SetSource(structureInstance, newEntity);
            NotificationManager.SendLog(log);
        }

        /// <summary>
        /// Builds a new alarming log every time LongPathFromResidence is added, using the
        /// translated name key of the building as its parameter. Unlike the overworked log, it
        /// looks for no existing stacked log first.
        /// </summary>
        private void SendLongPathFromResidenceLog(PCStructureStatesManager a, PCStructureStateData.StructureState state)
        {
            if (state != PCStructureStateData.StructureState.LongPathFromResidence)
                return;
            
            var log = NotificationManager.CreateNotificationObject<PCNotificationLog>(LocalizationStaticKeys.LOGS_Log_LongPathFromResidence,
                    CitizenManager.NeedDataManager.StatusCategoriesAssetSet.LongPathsCategory.GetIcon,
                    ENotificationType.LongPathFromResidence,
                    new()
                    {
                        { "Building", $"{BuildingInstance.GetNameKey().GetTranslationFromId()}" }
                    })
                .AsAlarming()
                .Stack(out var entity)
                .SetSource(BuildingInstance.GetStructureInstance(), entity);
            NotificationManager.SendLog(log);
        }
        
        /// <summary>
        /// Follows the same pattern as the long-path log, but for FarFromWarehouse, and it takes
        /// the building name from GetLocalizedName.
        /// </summary>
        private void SendFarFromWarehouseLog(PCStructureStatesManager a, PCStructureStateData.StructureState state)
        {
            if (state != PCStructureStateData.StructureState.FarFromWarehouse)
                return;
            
            var log = NotificationManager.CreateNotificationObject<PCNotificationLog>(LocalizationStaticKeys.LOGS_Log_FarFromWarehouse,
                    CitizenManager.NeedDataManager.StatusCategoriesAssetSet.LongPathsCategory.GetIcon,
                    ENotificationType.FarFromWarehouse,
                    new()
                    {
                        { "Building", $"{BuildingInstance.GetLocalizedName()}" }
                    })
                .AsAlarming()
                .Stack(out var entity)
                .SetSource(BuildingInstance.GetStructureInstance(), entity);
            NotificationManager.SendLog(log);
        }
        
        private void SendOverworkedMagazinesTask(PCStructureStatesManager a, PCStructureStateData.StructureState state) => StructureInstance.StatesManager.StateAdded -= SendOverworkedMagazinesTask;

        /// <summary>
        /// Sends nothing unless some current state is an idle state and the primary worker, if
        /// there is one, has not stopped work. The log is taken from the cache, or else from the
        /// manager's stacked logs, and a new log is created and sent only when neither exists. An
        /// existing log gets this structure stacked with a count of its entries plus one, unless
        /// the structure is already on it. In that case entity stays null.
        /// </summary>
        private void SendIdleBuildingNotification()
        {
            if (!StructureInstance.StatesManager.CurrentStates.Any(kvp => StructureInstance.StatesManager.IsIdleBuildingState(kvp)))
                return;

            var worker = BuildingInstance.GetPrimaryWorkforce();
            if (worker && worker.IsWorkStopped)
                return;

            if (!_IdleBuildingNotification)
                _IdleBuildingNotification = NotificationManager.TryGetStackedLogByNotificationType(ENotificationType.IdleBuilding);
            PCNotificationStackableEntity entity = null;
            if (!_IdleBuildingNotification)
            {
                _IdleBuildingNotification = NotificationManager.CreateNotificationObject<PCNotificationLog>(IdleBuildingLocKey,
                        Defaults.CommonVisualDefinition.CriticalWarningIcon,
                        ENotificationType.IdleBuilding,
                        new() { { "IdleBuildingsCount", 1.ToString() } })
                    .AsAlarming()
                    .Stack(out entity)
                    .SetSource(StructureInstance, entity);
                NotificationManager.SendLog(_IdleBuildingNotification);
            }
            else if (GetStructureEntity(_IdleBuildingNotification) == null)
                _IdleBuildingNotification.SetText(IdleBuildingLocKey, new() { { "IdleBuildingsCount", $"{_IdleBuildingNotification.StackedEntitiesCount + 1}" } })
                    .Stack(out entity)
                    .SetSource(StructureInstance, entity);

            // The task mirrors the log. An existing idle task receives the entity, but only if
            // this call stacked one and the task does not already hold this structure. When no
            // task exists, one is built from the log and sent, even if nothing new was stacked.
            var task = NotificationManager.TryGetStackedTaskByNotificationType(ENotificationType.IdleBuilding);
            if (task)
            {
                if (!entity || GetStructureEntity(task) != null)
                    return;
                
                task.SetText(IdleBuildingLocKey, new() { { "IdleBuildingsCount", $"{task.StackedEntitiesCount + 1}" } })
                    .Stack(entity);
            }
            else
            {
                task = NotificationManager.CreateTaskFromLog(_IdleBuildingNotification);
                NotificationManager.SendTask(task);
            }
        }
        
        /// <summary>
        /// Runs on every removed state but acts only once none of the current states is an idle
        /// state. The task is solved for this structure's entry and the log unstacks it, each text
        /// showing the stacked count minus one; for example, 4 entries give "3". The cache is
        /// cleared last, so polling resumes and the next idle period looks the log up again.
        /// </summary>
        private void TryUnstackIdleBuildingNotifications(PCStructureStatesManager structureStatesManager, PCStructureStateData.StructureState a)
        {
            if (structureStatesManager.CurrentStates.Any(kvp => StructureInstance.StatesManager.IsIdleBuildingState(kvp)))
                return;

            var task = NotificationManager.TryGetStackedTaskByNotificationType(ENotificationType.IdleBuilding);
            if (task)
                task.TrySolve(GetStructureEntity(task), null, IdleBuildingLocKey, new() { { "IdleBuildingsCount", $"{task.StackedEntitiesCount - 1}" } });
            
            if (!_IdleBuildingNotification)
                _IdleBuildingNotification = NotificationManager.TryGetStackedLogByNotificationType(ENotificationType.IdleBuilding);
            if (_IdleBuildingNotification)
                _IdleBuildingNotification.UnstackEntity(GetStructureEntity(_IdleBuildingNotification), IdleBuildingLocKey, new()
                {
                    { "IdleBuildingsCount", $"{_IdleBuildingNotification.StackedEntitiesCount - 1}" }
                });
            _IdleBuildingNotification = null;
        }

        /// <summary>
        /// Finds this structure's entry among a notification's stacked entities by comparing source
        /// structure instances. It returns null when the structure is not stacked.
        /// </summary>
        private PCNotificationStackableEntity GetStructureEntity<T>(PCNotificationBase<T> notificationBase) where T : PCNotificationBase<T> => notificationBase.StackableEntities.FirstOrDefault(e => e.SourceData.StructureInstance == StructureInstance);
        
        private void OnStateRemoved(PCStructureStatesManager structureStatesManager, PCStructureStateData.StructureState state)
        {
            if (_NotifyAboutIdleBuilding)
                TryUnstackIdleBuildingNotifications(structureStatesManager, state);
        }
        
        /// <summary>
        /// Removes the subscriptions made by Initialize. The overworked handler is removed only
        /// under the same flag that gated its subscription. Removing a delegate that is not
        /// subscribed leaves a C# event unchanged.
        /// </summary>
        public void Dispose()
        {
            var structureInstance = StructureInstance;
            structureInstance.StatesManager.StateRemoved -= OnStateRemoved;
            if (_NotifyAboutOverworkedMagazines)
            {
                structureInstance.StatesManager.StateAdded -= SendOverworkedMagazinesLog;
                structureInstance.StatesManager.StateAdded -= SendOverworkedMagazinesTask;
            }
            structureInstance.StatesManager.StateAdded -= SendLongPathFromResidenceLog;
            structureInstance.StatesManager.StateAdded -= SendFarFromWarehouseLog;
        }
        
        /// <summary>
        /// After a load, this only removes SendOverworkedMagazinesTask from StateAdded, and only
        /// for buildings that can become overworked.
        /// </summary>
        public void OnGameLoaded()
        {
            if (_NotifyAboutOverworkedMagazines)
                StructureInstance.StatesManager.StateAdded -= SendOverworkedMagazinesTask;
        }
    }
}
