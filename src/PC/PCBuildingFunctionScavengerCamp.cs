/*
 * Runs a scavenger camp building function that keeps one workforce, a stock, travelers and
 * sheltered citizens, and ties them to an expedition slot. OnInitialize creates the request
 * handler, stock, travelers holder and shelter holder and hooks the workforce events. Assigning
 * RelatedExpeditionSlot registers the camp with the slot and subscribes to its return and restore
 * events. When the last worker leaves or the slot asks for a restore, the camp empties its stock,
 * kills its travelers and is replaced by a derelict structure holding the non-human goods, then
 * fires a fail event or a critical log. While unpaused it runs leisure-phase activities and keeps
 * an idle-camp log and a shared stacked task in step with the logistic receiver's state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Buildings;
using PC.Citizens;
using PC.Citizens.Needs;
using PC.GameEvents;
using PC.Logistics;
using PC.Notifications;
using PC.TerrainGrid;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    public class PCBuildingFunctionScavengerCamp : PCBuildingFunctionWithWorkforces, IPCBuildingFunctionModuleStockProvider, IPCBuildingFunctionModuleResourceLimitHandlerProvider,
        IPCBuildingFunctionModuleRequestHandlerProvider, IPCBuildingFunctionModuleShelterCitizensHolderProvider, IPCBuildingFunctionModuleCitizensHolderProvider, IPCBuildingFunctionModuleTravelersHolderProvider
    {
        /// <summary>
        /// ID of the game event forced when the expedition fails; if the events state has no event
        /// with this ID, a critical log is sent instead.
        /// </summary>
        public const string eventExpeditionFailedId = "city_expeditionfailed_h0";

        /// <summary>
        /// Snapshot of the camp returned by GetUpgradeData. Its lists and dictionaries are new
        /// instances built in the constructor, so later changes to the camp's collections do not
        /// change them.
        /// </summary>
        [Serializable, JsonIgnoreSerialization]
        public class UpgradeData
        {
            /// <summary>
            /// Each tribe's list is a new copy of the holder's list, not the holder's own list.
            /// </summary>
            [SerializeField] private Dictionary<PCCitizenTribe, List<PCCitizen>> _Travelers;

            public List<PCCitizen> AllTravelers { get; }
            public IReadOnlyDictionary<PCCitizenTribe, List<PCCitizen>> Travelers => _Travelers;
            public List<PCCitizen> Workers { get; }
            public Dictionary<PCResource, int> Resources { get; }
            public PCBuildingFunctionModuleExpeditionHandlerExpeditionSlot RelatedExpeditionSlot { get; }

            public UpgradeData(PCBuildingFunctionScavengerCamp source)
            {
                AllTravelers = source.TravelersHolderModule.AllTravelersSet.ToList();
                // The camp only ever works with Workforces[0].
                Workers = source.Workforces[0].WorkingCitizens.ToList();
                Resources = new Dictionary<PCResource, int>();
                RelatedExpeditionSlot = source.RelatedExpeditionSlot;

                // Human resources are left out, so only goods are kept here. Dictionary.Add throws
                // if the supplies name the same resource twice.
                foreach (PCResourceSupply supply in source.StockModule.SupplyManager.Supplies)
                {
                    PCResource resource = supply.Resource;
                    // exclude humans
                    if (source.ResourceManager.IsHumanResource(resource, out PCCitizenTribe _) == false)
                        Resources.Add(resource, supply.SupplyAmount);
                }

                _Travelers = new Dictionary<PCCitizenTribe, List<PCCitizen>>();
                foreach (KeyValuePair<PCCitizenTribe, List<PCCitizen>> t in source.TravelersHolderModule.Travelers)
                {
                    _Travelers.Add(t.Key, new List<PCCitizen>(t.Value));
                }
            }
        }

        [Inject] private PCDefaults Defaults;
        [Inject] private PCCitizenScheduleManager ScheduleManager;
        [Inject] private PCCitizenNeedsDataManager NeedsDataManager;
        [Inject] private INotificationManager NotificationManager;
        [Inject] private PCTerrainGridManager TerrainGridManager;
        [Inject] private PCGameEventsManager EventsManager;

        /// <summary>
        /// Module references are assigned in OnInitialize; the getters below return whatever is
        /// stored here until then.
        /// </summary>
        [SerializeField] private PCBuildingFunctionModuleRequestHandler _RequestHandler;
        [SerializeField] private PCBuildingFunctionModuleStock _StockModule;
        [SerializeField] private PCBuildingFunctionModuleTravelersHolder _TravelersHolderModule;
        [SerializeField] private PCBuildingFunctionModuleCitizensHolder CitizensHolder;
        [SerializeField] private PCBuildingFunctionModuleExpeditionHandlerExpeditionSlot _RelatedExpeditionSlot;

        public PCBuildingFunctionModuleRequestHandler RequestHandler => _RequestHandler;

        public PCBuildingFunctionModuleStock StockModule => _StockModule;
        /// <summary>
        /// The stock module also serves as the resource limit handler.
        /// </summary>
        public IPCBuildingFunctionModuleResourceLimitHandler ResourceLimitHandler => _StockModule;
        public PCBuildingFunctionModuleTravelersHolder TravelersHolderModule => _TravelersHolderModule;
        public PCBuildingFunctionModuleCitizensHolder CitizensHolderModule => CitizensHolder;

        /// <summary>
        /// Both limits are read from the defaults data on every access.
        /// </summary>
        public int MaxScavengeCampResourcesValue => Defaults.Data.SCResourcesLimit;
        public int MaxScavengeTravellersLimit => Defaults.Data.SCTravellersLimit;

        public PCBuildingFunctionModuleExpeditionHandlerExpeditionSlot RelatedExpeditionSlot
        {
            get => _RelatedExpeditionSlot;
            // Each assignment registers this function with the slot. Each handler is removed
            // before it is added, so it stays attached only once even if the same slot is assigned
            // again. Assigning null only stores null and does nothing else.
            set
            {
                _RelatedExpeditionSlot = value;
                if (_RelatedExpeditionSlot == null)
                    return;
                _RelatedExpeditionSlot.RegisterExpeditionBuildingFunction(this);
                _RelatedExpeditionSlot.EventReturnRequested -= OnExpeditionReturnRequested;
                _RelatedExpeditionSlot.EventReturnRequested += OnExpeditionReturnRequested;
                _RelatedExpeditionSlot.EventExpeditionToDerelictRestoreRequested -= OnExpeditionRestoreRequested;
                _RelatedExpeditionSlot.EventExpeditionToDerelictRestoreRequested += OnExpeditionRestoreRequested;
            }
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            // The workforce is created first because the request handler below is given
            // Workforces[0].
            InitializeWorkforces(1, true, true, true);

            _RequestHandler = GenericFactory.Create<PCBuildingFunctionModuleRequestHandler>(this);
            const ERequestConstrain requestConstrain = ERequestConstrain.Porter | ERequestConstrain.Builder | ERequestConstrain.Scavenger | ERequestConstrain.Explorer | ERequestConstrain.Event;
            _RequestHandler.Initialize(this,
                Workforces[0],
                requestConstrain,
                new HashSet<ERequestConstrain>()
                {
                    ERequestConstrain.Builder
                });

            _StockModule = GenericFactory.Create<PCBuildingFunctionModuleStock>(this);
            _StockModule.Initialize(this);
            _TravelersHolderModule = GenericFactory.Create<PCBuildingFunctionModuleTravelersHolder>(this);
            _TravelersHolderModule.Initialize(this);

            var pcBuildingFunctionModuleCitizensHolder = GenericFactory.Create<PCBuildingFunctionModuleShelterCitizensHolder>(this);
            // The shelter holder has no practical capacity limit (int.MaxValue) and accepts every
            // tribe from CitizenManager.
            pcBuildingFunctionModuleCitizensHolder.Initialize(this, int.MaxValue, CitizenManager.GetTribes(), false);
            CitizensHolder = pcBuildingFunctionModuleCitizensHolder;
            // A change in the accommodated count refreshes the stock's rations warning.
            CitizensHolder.EventAccommodatedCitizensValueChanged += OnAccommodatedCitizensValueChanged;

            // The workforce is told not to reopen a slot after its worker is removed. Each removal
            // then runs the restore check.
            Workforces[0].IsReopeningSlotAfterWorkerRemovedAllowed = false;
            Workforces[0].EventCitizenAdded += OnCitizenAddedToWorkforce;
            Workforces[0].EventCitizenRemoved += OnCitizenRemovedFromWorkforce;
        }

        /// <summary>
        /// Runs on every worker removal; OnExpeditionRestoreRequested acts only once no worker
        /// remains.
        /// </summary>
        private void OnCitizenRemovedFromWorkforce(PCCitizenWorkforce workforce, PCCitizen citizen)
        {
            OnExpeditionRestoreRequested();
        }

        /// <summary>
        /// Each citizen who joins the workforce is also sheltered in the citizens holder.
        /// </summary>
        private void OnCitizenAddedToWorkforce(PCCitizenWorkforce workforce, PCCitizen citizen)
        {
            CitizensHolderModule.AddCitizen(citizen);
        }

        private void OnAccommodatedCitizensValueChanged(PCBuildingFunctionModuleCitizensHolder holder)
        {
            StockModule.RefreshRationsWarningStatus();
        }

        /// <summary>
        /// Reached from the slot's restore event and from worker removal. Example: two workers, one
        /// leaves, so the count is 1 and nothing happens. When the second leaves, the count is 0.
        /// The camp then turns derelict if the slot exists and either has no moving instance or its
        /// moving instance has a construction command.
        /// </summary>
        private void OnExpeditionRestoreRequested()
        {
            // Stops if anyone still works here, if there is no slot, or if the slot's moving
            // instance exists without a construction command.
            if (Workforces[0].WorkingCitizens.Count != 0
                || RelatedExpeditionSlot == null
                || RelatedExpeditionSlot.RelatedExpeditionBuildingMovingInstance && RelatedExpeditionSlot.RelatedExpeditionBuildingMovingInstance.ConstructionCommand == null)
                return;
            ChangeToDerelict();
        }

        /// <summary>
        /// Returns without changes if the building was already upgraded, has no slot, has no
        /// derelict definition set (this case logs a warning) or has no building instance.
        /// </summary>
        private void ChangeToDerelict()
        {
            if (WasUpgraded)
                return;
            if (!RelatedExpeditionSlot)
                return;
            if (!BuildingManager.ScavengerCampDerelict)
            {
                Debug.LogWarning("Derelict for Scavenger Camp is not set!");
                return;
            }

            if (!BuildingInstance)
                return;

            // Idle notifications are cleared first, while the building and its request handler
            // still exist.
            RemoveIdleScavengeCampNotifications();

            PCStructureInstance scavengeCampStructureInstance = BuildingInstance.GetStructureInstance();
            PCResourceSupplyManager supplyManager = scavengeCampStructureInstance.GetSupplyManager();

            // Position and rotation are read before deconstruction so the derelict is placed where
            // the camp stood.
            Vector3 scavengerCampPosition = scavengeCampStructureInstance.CenterTile.CenterPosition;
            int scavengerCampRotationIndex = scavengeCampStructureInstance.RotationIndex;

            // Telemetry is sent before ClearSlot, while the slot still holds the expedition.
            RelatedExpeditionSlot.Telemetry_ExpeditionEndEvent("Failed expedition");
            RelatedExpeditionSlot.ClearSlot();

            // The set keeps the amounts after the stock is used up, so the goods can go into the
            // derelict.
            PCResourceSet supplies = supplyManager.GetAllSuppliesAsResourceSet();
            supplyManager.UseSupplies(supplies, true, true);

            TravelersHolderModule.KillAllTravelers();

            BuildingInstance.DeconstructBuildingImmediately();

            // Humans are removed from the set, so only goods reach the derelict's deposit.
            supplies.RemoveAllHuman(alsoLessThenZero: false);

            // The derelict definition is looked up by its data ID. The as-cast yields null if the
            // created structure is not a building instance.
            PCBuildingInstance derelictBuildingInstance =
                PCTerrainGridController.Instance.WorldObjectController.CreateNewStructure(
                    BuildingManager.GetState().BuildingById[BuildingManager.ScavengerCampDerelict.Data.ID], scavengerCampPosition,
                    scavengerCampRotationIndex) as PCBuildingInstance;

            // Stays null when no derelict building was created, and the fail log is then sent with
            // a null source.
            PCStructureInstance structureInstance = null;
            if (derelictBuildingInstance)
            {
                structureInstance = derelictBuildingInstance.GetStructureInstance();
                structureInstance.GetResourceDepositInstance().AddResources(supplies);
            }

            // Runs whether or not the derelict was created.
            ForceExpeditionFailEvent(structureInstance);
        }

        /// <summary>
        /// Asks the slot to start the return. It does nothing when there is no slot or a return was
        /// already requested, so repeated calls request the return only once.
        /// </summary>
        public void RequestReturnToExpeditionSource()
        {
            if (!_RelatedExpeditionSlot || _RelatedExpeditionSlot.ReturnRequested)
                return;
            _RelatedExpeditionSlot.RequestExpeditionReturn();
        }

        private void OnExpeditionReturnRequested()
        {
            ReturnToExpeditionSource();
        }

        /// <summary>
        /// Wraps the current building instance in a new moving instance.
        /// </summary>
        private void ReturnToExpeditionSource()
        {
            PCMovingBuildingInstance pcMovingBuildingInstance = GenericFactory.Create<PCMovingBuildingInstance>();
            pcMovingBuildingInstance.Initialize(BuildingInstance, false);
            // The slot has raised its return already; the moving instance only has to set out.
            pcMovingBuildingInstance.RequestReturnToExpedition(false);
        }

        protected override void OnUnpaused()
        {
            base.OnUnpaused();
            // Removing before adding keeps one subscription across repeated unpauses.
            ScheduleManager.EventPhase -= ExecuteDailyActivities;
            ScheduleManager.EventPhase += ExecuteDailyActivities;

            AddIdleScavengerCampNotificationCallback();
        }

        protected override void OnPaused()
        {
            base.OnPaused();
            // Detaches daily activities and clears this camp's idle notifications while paused.
            ScheduleManager.EventPhase -= ExecuteDailyActivities;

            RemoveIdleScavengeCampNotifications();
        }

        public UpgradeData GetUpgradeData()
        {
            return new UpgradeData(this);
        }

        /// <summary>
        /// Acts only on the "Phase_Leisure" phase. Union merges travelers and workers, so a citizen
        /// in both sets is passed once.
        /// </summary>
        private void ExecuteDailyActivities(string phase)
        {
            if (phase != "Phase_Leisure")
                return;

            PCCitizenNeedsDataManager.DirectExecuteActivities(
                BuildingInstance.GetStructureInstance(),
                TravelersHolderModule.AllTravelersSet.Union(Workforces[0].WorkingCitizens),
                NeedsDataManager.GetState().ExpeditionDailyActivities);
        }

        /// <summary>
        /// True only when the structure's content is a construction production cycle command whose
        /// production has finished; any other content gives false.
        /// </summary>
        private bool WasUpgraded
        {
            get
            {
                PCConstructionProductionCycleCommand pcConstructionProductionCycleCommand =
                    BuildingInstance.LogisticPoint.StructureInstance.GetStructureContent() as PCConstructionProductionCycleCommand;
                return pcConstructionProductionCycleCommand != null && pcConstructionProductionCycleCommand.IsProductionFinished;
            }
        }

        private void ForceExpeditionFailEvent(PCStructureInstance structureInstance)
        {
            PCGameEventInstance eventInstance = EventsManager.GetState().GetEventByID(eventExpeditionFailedId);

            if (eventInstance == null)
            {
                SendExpeditionFailNotification(structureInstance);
            }
            else
            {
                // The activation result is discarded.
                EventsManager.GetState().TryForceEventActivation(eventInstance, out _);
            }
        }

        private void SendExpeditionFailNotification(PCStructureInstance structureInstance)
        {
            // A critical, stacked log whose source is the derelict structure.
            PCNotificationLog log = NotificationManager.CreateNotificationObject<PCNotificationLog>(
                    LocalizationStaticKeys.LOGS_Log_Expedition_Fail,
                    Defaults.CommonVisualDefinition.CriticalWarningIcon,
                    ENotificationType.ExpeditionFail)
                .AsCritical()
                .Stack(out PCNotificationStackableEntity entity)
                .SetSource(structureInstance, entity);

            NotificationManager.SendLog(log);
        }

        /// <summary>
        /// The handler's own receiver is read. show is true only when the receiver has at least one
        /// executor and none is busy. Example: two idle executors give true; one busy executor
        /// gives false; no executors gives false.
        /// </summary>
        private void SendIdleScavengerCampNotifications(PCLogisticRequestReceiver receiver)
        {
            PCLogisticRequestReceiver logisticRequestReceiver = RequestHandler.GetLogisticRequestReceiver();
            bool show = logisticRequestReceiver.HasAnyExecutor && logisticRequestReceiver.HasBusyExecutor == false;
            SendIdleScavengerCampLog(show);
            SendIdleScavengerCampTask(show);
        }

        /// <summary>
        /// With show false, an existing log is ended and nothing is created. With show true, a new
        /// alarming log is sent only if this camp has none yet, so the log is never duplicated.
        /// </summary>
        private void SendIdleScavengerCampLog(bool show)
        {
            PCNotificationLog log = GetIdleScavengeCampLog();

            if (log && show == false)
                log.ForceDisplayEnd();

            if (show == false || log)
                return;

            PCStructureInstance scavengeCampStructureInstance = BuildingInstance.GetStructureInstance();

            log = NotificationManager.CreateNotificationObject<PCNotificationLog>(
                            LocalizationStaticKeys.LOGS_Log_IdleScavengerCamp,
                            TerrainGridManager.ResourceGatheringWorkforceIcon,
                            ENotificationType.IdleScavengerCamp, null)
                .SetSource(scavengeCampStructureInstance)
                .AsAlarming();
            NotificationManager.SendLog(log);
        }

        /// <summary>
        /// Finds the alarming idle log whose source is this camp's structure.
        /// </summary>
        private PCNotificationLog GetIdleScavengeCampLog()
        {
            return NotificationManager.GetLogs(ENotificationPriorityLevel.Alarming, ENotificationType.IdleScavengerCamp)
                .FirstOrDefault(n => n.SourceData && n.SourceData.StructureInstance == BuildingInstance.GetStructureInstance());
        }

        /// <summary>
        /// One stacked task is shared by all idle camps; each camp is one entity within it.
        /// </summary>
        private PCNotificationTask GetIdleScavengeCampTask()
        {
            return NotificationManager.TryGetStackedTaskByNotificationType(ENotificationType.IdleScavengerCamp);
        }

        /// <summary>
        /// The state callback is removed, then added again only while the active function is a
        /// scavenger camp, so it is never attached twice.
        /// </summary>
        private void AddIdleScavengerCampNotificationCallback()
        {
            _RequestHandler.GetLogisticRequestReceiver().StateChangedEvent -= SendIdleScavengerCampNotifications;
            if (BuildingInstance.ActiveFunction.Function.Type == PCDataBuildingsModesTuple.EFunctionType.ScavengerCamp)
            {
                _RequestHandler.GetLogisticRequestReceiver().StateChangedEvent += SendIdleScavengerCampNotifications;
            }
        }

        /// <summary>
        /// Undoes the idle state: detaches the callback, ends this camp's log and resolves this
        /// camp's entity in the shared task.
        /// </summary>
        private void RemoveIdleScavengeCampNotifications()
        {
            _RequestHandler.GetLogisticRequestReceiver().StateChangedEvent -= SendIdleScavengerCampNotifications;

            GetIdleScavengeCampLog()?.ForceDisplayEnd();

            PCNotificationTask task = GetIdleScavengeCampTask();
            if (task)
            {
                TrySolveCampTaskEntity(task, GetScavengeCampEntityFromTask(task));
            }
        }

        /// <summary>
        /// Four cases. show false: this camp's entity is resolved if present. Task with this camp
        /// already stacked: nothing. Task without it: a new entity is stacked and the text is
        /// updated. No task: a new task is created with count 1. Example: two camps already stacked
        /// and a third becomes idle, so the text shows 3.
        /// </summary>
        private void SendIdleScavengerCampTask(bool show)
        {
            PCNotificationTask task = GetIdleScavengeCampTask();
            PCNotificationStackableEntity scavengerEntity = GetScavengeCampEntityFromTask(task);

            if (show == false)
            {
                if (scavengerEntity)
                {
                    TrySolveCampTaskEntity(task, scavengerEntity);
                }

                return;
            }

            PCStructureInstance scavengeCampStructureInstance = BuildingInstance.GetStructureInstance();

            if (task)
            {
                if (scavengerEntity)
                    return;

                task.SetText(LocalizationStaticKeys.LOGS_Task_IdleScavengerCamp,
                        new Dictionary<string, string>()
                        {
                            { "IdleScavengerCampsCount", $"{task.StackedEntitiesCount + 1}" }
                        })
                    .Stack(out PCNotificationStackableEntity newEntity)
                    .SetSource(scavengeCampStructureInstance, newEntity);

            }
            else
            {
                task = NotificationManager.CreateNotificationObject<PCNotificationTask>(
                                LocalizationStaticKeys.LOGS_Task_IdleScavengerCamp,
                                ENotificationType.IdleScavengerCamp,
                                new Dictionary<string, string>()
                                {
                                    { "IdleScavengerCampsCount", 1.ToString() }
                                })
                        .AsAlarming()
                        .Stack(out PCNotificationStackableEntity newEntity)
                        .SetSource(scavengeCampStructureInstance, newEntity);
                NotificationManager.SendTask(task);
            }
        }

        /// <summary>
        /// The text count passed is the task's StackedEntitiesCount at call time.
        /// </summary>
        private void TrySolveCampTaskEntity(PCNotificationTask task, PCNotificationStackableEntity entity)
        {
            task.TrySolve(entity,
                null,
                LocalizationStaticKeys.LOGS_Task_IdleScavengerCamp,
                new Dictionary<string, string>()
                {
                    { "IdleScavengerCampsCount", task.StackedEntitiesCount.ToString() }
                });
        }

        /// <summary>
        /// Returns null when there is no task or it has no entities. Otherwise returns the entity
        /// whose source structure is this camp's structure.
        /// </summary>
        private PCNotificationStackableEntity GetScavengeCampEntityFromTask(PCNotificationTask task)
        {
            if (!task || task.StackableEntities.IsNullOrEmpty())
            {
                return null;
            }

            return task.StackableEntities.FirstOrDefault(e => e.SourceData.StructureInstance == BuildingInstance.GetStructureInstance());
        }

        /// <summary>
        /// Cleanup runs only when the game controller allows it: slot handlers are removed and the
        /// building is unregistered, then the holder and schedule handlers are removed and the idle
        /// notifications are cleared. base.OnDestroy runs in every case.
        /// </summary>
        public override void OnDestroy()
        {
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                if (_RelatedExpeditionSlot)
                {
                    _RelatedExpeditionSlot.EventReturnRequested -= OnExpeditionReturnRequested;
                    _RelatedExpeditionSlot.EventExpeditionToDerelictRestoreRequested -= OnExpeditionRestoreRequested;
                    _RelatedExpeditionSlot.UnregisterExpeditionBuilding(this);
                }

                if (CitizensHolder)
                {
                    CitizensHolder.EventAccommodatedCitizensValueChanged -= OnAccommodatedCitizensValueChanged;
                }

                if (ScheduleManager)
                {
                    ScheduleManager.EventPhase -= ExecuteDailyActivities;
                }

                RemoveIdleScavengeCampNotifications();
            }

            base.OnDestroy();
        }
    }
}
