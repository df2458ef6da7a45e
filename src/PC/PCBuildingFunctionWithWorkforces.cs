/*
 * Manages a building function's citizen workforces: it creates them with skill slots, connects
 * them to the current cluster's workforce distributor, fills their free slots with idle citizens,
 * and reports worker-count changes to telemetry. InitializeWorkforces must run first, since later
 * code indexes Workforces[0]. CallFillUpWorkforces fills the slots at once or waits for game
 * late-initialization; FillUpWorkforces then re-registers itself on cluster events until a cluster
 * is set and active. While unpaused, each citizen added to or removed from the first workforce
 * schedules at most one pending tick event. When that event fires, it sends per-tribe and total
 * telemetry events and clears the recorded changes.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PC.Citizens;
using UnityEngine;
using Zenject;

namespace PC
{

    public class PCBuildingFunctionWithWorkforces : PCBuildingFunctionAbstract
    {
        public IReadOnlyList<PCCitizenWorkforce> Workforces => _Workforces;

        /// <summary>
        /// Set only in InitializeWorkforces. It decides whether OnPaused and OnUnpaused hook the
        /// first workforce's citizen events.
        /// </summary>
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "TMB")]
        public bool Telemetry_MeasureBuildingWorkerCount { get; private set; }

        [Inject] protected PCCitizenManager CitizenManager;
        [Inject] protected IGameManager GameManager;
        [Inject] protected PCClusterManager ClusterManager;
        [Inject] protected PCTelemetryManager TelemetryManager;

        [SerializeField]
        [JsonProperty(PropertyName = "WF")]
        private List<PCCitizenWorkforce> _Workforces;

        /// <summary>
        /// Becomes true only when CallFillUpWorkforces runs before the game has started.
        /// FillUpWorkforces then takes skilled idle citizens from other clusters for slots that
        /// have no matching local candidate.
        /// </summary>
        [SerializeField]
        [JsonProperty(PropertyName = "ACC")]
        private bool CanFillUpWithAnyClustersCitizens;

        /// <summary>
        /// The pending measurement. While it is non-null, further citizen changes schedule nothing
        /// new, so many changes in one interval produce one report.
        /// </summary>
        [SerializeField]
        [JsonProperty(PropertyName = "TIM")]
        private PCTimeTickBasedEvent Telemetry_InvokeMeasurement;

        /// <summary>
        /// Each workforce gets this building instance for both building arguments. A building used
        /// only by a group gets a single scavenging-skill slot entry with value -1; any other
        /// building uses its mode's production slots by skill.
        /// </summary>
        protected void InitializeWorkforces(int workforcesCount, bool isMainWorkplaceAssigment = true, bool affectsOtherStructures = false, bool ignorePhases = false)
        {
            _Workforces = new List<PCCitizenWorkforce>(workforcesCount);
            for (int index = 0; index < workforcesCount; index++)
            {
                PCCitizenWorkforce workforce = GenericFactory.Create<PCCitizenWorkforce>(this);
                var skillSlots = BuildingInstance.IsUsedOnlyByGroup() ?
                    new Dictionary<PCCitizenSkill, int>() { [CitizenManager.GetState().ScavengingSkill] = -1 } :
                    Function.RelatedBuildingMode.ProductionSlotsBySkills;
                workforce.Initialize(BuildingInstance, BuildingInstance, skillSlots, isMainWorkplaceAssigment, affectsOtherStructures, ignorePhases);
                _Workforces.Add(workforce);
            }

            // Reads Workforces[0], so workforcesCount must be at least one. Telemetry is enabled
            // only if the host is initialized, the mode is not scavenging, and the first workforce
            // has a skill slot.
            Telemetry_MeasureBuildingWorkerCount = TelemetryManager.HostIsInitialized
                && Function.RelatedBuildingMode.FunctionType != PCDataBuildingsModesTuple.EFunctionType.Scavenging
                && Workforces[0].WorkforceSkillsSlots.Count > 0;
        }

        public void CallFillUpWorkforces()
        {
            // Does nothing when there is no building instance or when the building sits on a
            // resource deposit.
            if (BuildingInstance == null || BuildingInstance.Building.ResourceDeposit != null)
            {
                return;
            }

            if (GameManager.IsGameStarted())
            {
                FillUpWorkforces();
                return;
            }

            // Removing the listener before adding it keeps a single late-init subscription when
            // this is called more than once before the game starts.
            CanFillUpWithAnyClustersCitizens = true;
            GameManager.RemoveOnGameLateInitializedListener(FillUpWorkforces);
            GameManager.AddOnGameLateInitializedListener(FillUpWorkforces);
        }

        public override void SetCluster(PCCluster newCluster, PCCluster oldCluster)
        {
            foreach (var workforce in Workforces)
            {
                // PCCluster converts to bool through its Unity object check. If the building has
                // no cluster, every workforce's distributor is set to null before the base class
                // handles the change.
                if (newCluster)
                {
                    workforce.SetWorkforceDistributor(newCluster.ClusterCitizenManager.WorkforceDistributor);
                }
                else
                {
                    workforce.SetWorkforceDistributor(null);
                }
            }
            base.SetCluster(newCluster, oldCluster);
        }

        protected override void OnPaused()
        {
            base.OnPaused();
            // The handlers are removed before the workers are cleared, so removal events raised
            // during clearing do not schedule a measurement.
            if (Telemetry_MeasureBuildingWorkerCount)
            {
                Workforces[0].EventCitizenAdded -= InvokeTelemetryMeasurement;
                Workforces[0].EventCitizenRemoved -= InvokeTelemetryMeasurement;
            }

            _Workforces.ForEach(workforce => workforce.ClearWorkers());

        }
        protected override void OnUnpaused()
        {
            base.OnUnpaused();
            if (Telemetry_MeasureBuildingWorkerCount)
            {
                // Any measurement still pending from before the pause is cancelled. Each -= before
                // its += keeps exactly one subscription when unpause happens more than once.
                ClearTelemetryMeasurmentEvent();

                Workforces[0].EventCitizenAdded -= InvokeTelemetryMeasurement;
                Workforces[0].EventCitizenAdded += InvokeTelemetryMeasurement;
                Workforces[0].EventCitizenRemoved -= InvokeTelemetryMeasurement;
                Workforces[0].EventCitizenRemoved += InvokeTelemetryMeasurement;
            }

        }
        protected override void OnDisposing()
        {
            base.OnDisposing();
            // Unlike pause, this unhooks the handlers whether or not telemetry was enabled, then
            // cancels any pending measurement before disposing every workforce.
            Workforces[0].EventCitizenAdded -= InvokeTelemetryMeasurement;
            Workforces[0].EventCitizenRemoved -= InvokeTelemetryMeasurement;
            ClearTelemetryMeasurmentEvent();

            _Workforces.ForEach(workforce => workforce.Dispose());
        }

        private void FillUpWorkforces()
        {
            // Detaching from all three triggers first means each waiting path below re-registers
            // at most once, however this method was reached.
            GameManager.RemoveOnGameLateInitializedListener(FillUpWorkforces);

            BuildingInstance.ClusterInfo.EventClusterSet -= FillUpWorkforces;
            ClusterManager.GetState().EventFirstClusterActivated -= FillUpWorkforces;

            if (BuildingInstance.ActiveFunction != this)
            {
                return;
            }

            // The checks run in order: function still active, cluster assigned (else wait for
            // EventClusterSet), first cluster activated (else wait for it), and any idle citizen
            // at all. The last check gives up without re-registering.
            if (!BuildingInstance.ClusterInfo.Cluster)
            {
                BuildingInstance.ClusterInfo.EventClusterSet += FillUpWorkforces;
                return;
            }

            if (!ClusterManager.GetState().FirstClusterActivated)
            {
                ClusterManager.GetState().EventFirstClusterActivated += FillUpWorkforces;
                return;
            }

            if (CitizenManager.GetIdleCitizenCount() == 0)
            {
                return;
            }

            PCClusterCitizenManager clusterCitizenManager = BuildingInstance.ClusterInfo.Cluster.ClusterCitizenManager;
            // If the active function supplies a tribe filter, candidates are the cluster's idle
            // citizens of the allowed tribes. Otherwise every tribe is allowed and all of the
            // cluster's idle citizens are candidates.
            var filter = BuildingInstance?.ActiveFunction as IPCBuildingCitizenTribeFilterHandlerProvider;
            List<PCCitizenTribe> allowedTribes = filter != null ? filter.GetCitizenTribeFilterHandler().CitizenTribeFilter.GetAllowedTribes() : CitizenManager.GetTribes();
            List<PCCitizen> tribeCitizens = filter != null ? clusterCitizenManager.GetIdleCitizenOfTribes(allowedTribes) : clusterCitizenManager.IdleCitizens;

            bool canEnd;
            // Repeats full passes over every slot of every workforce for as long as some OpenSlot
            // call returns true in a pass.
            do
            {
                canEnd = true;
                foreach (PCCitizenWorkforce workforce in Workforces)
                {
                    foreach (PCCitizenWorkforceSkillSlots workforceSlot in workforce.WorkforceSkillsSlots)
                    {
                        var skill = workforceSlot.Skill;
                        // A slot with a null skill accepts any candidate. Otherwise a candidate
                        // must belong to a tribe that has the slot's skill.
                        bool hasCitizen = tribeCitizens.Any(c => skill == null || c.Tribe.TribeSkills.HasSkill(skill));

                        if (CanFillUpWithAnyClustersCitizens)
                        {
                            if (workforceSlot.HasFreeSlots() && !hasCitizen)
                            {
                                // Requests one idle citizen with this skill, from the allowed
                                // tribes, from other clusters into this building's cluster.
                                BuildingInstance.ClusterInfo.Cluster.ClusterCitizenManager.AddSkilledIdleCitizensFromOtherClusters(skill, 1, true, allowedTribes);
                            }
                        }

                        if (workforceSlot.OpenSlot())
                        {
                            canEnd = false;
                        }
                    }
                }
            } while (!canEnd);
        }

        private void InvokeTelemetryMeasurement(PCCitizenWorkforce workforce, PCCitizen citizen)
        {
            // The workforce and citizen arguments are ignored. Nothing is scheduled after disposal
            // or while a measurement is already pending.
            if (Telemetry_InvokeMeasurement == null && !WasDisposed())
            {
                Telemetry_InvokeMeasurement = PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(10, CallBuildingWorkerCountChangedEventInTelemetry);
            }
        }

        public void CallBuildingWorkerCountChangedEventInTelemetry(PCTimeTickBasedEvent timeEvent)
        {
            // Cleared first so the next citizen change can schedule again, even when the telemetry
            // host turns out not to be initialized.
            Telemetry_InvokeMeasurement = null;
            if (!TelemetryManager.HostIsInitialized)
            {
                return;
            }

            decimal telemetrytime = TelemetryManager.Telemetry_Daytime;
            int totalSlots = Workforces[0].GetWorkforceSlots();
            int totalWorkforce = Workforces[0].GetTotalWorkforceCount();
            int lastWorkforceChange = 0;
            int totalWithSkillsCount = 0;
            int totalWithoutSkillsCount = 0;
            // Only the first workforce is measured. Assigned citizens in skilled slots count as
            // with skill; those in null-skill slots count as without skill and are reported under
            // the name "Regular".
            foreach (var workerSlot in Workforces[0].WorkforceSkillsSlots)
            {
                bool hasSkill = workerSlot.Skill != null;
                string skillName = hasSkill ? workerSlot.Skill.GetId() : "Regular";

                totalWithSkillsCount += hasSkill ? workerSlot.AssignedCitizens.Count : 0;
                totalWithoutSkillsCount += hasSkill ? 0 : workerSlot.AssignedCitizens.Count;
                foreach (var keyValuePair in workerSlot.Telemetry_LastWorkersAssignmentChange)
                {
                    // Tribes with no net change are skipped. For example, recorded changes {A:+2,
                    // B:-2} send two tribe events, but lastWorkforceChange sums to 0.
                    if (keyValuePair.Value == 0)
                    {
                        continue;
                    }

                    lastWorkforceChange += keyValuePair.Value;

                    var eventData = new
                    {
                        telemetrytime_daytime = telemetrytime,
                        building = BuildingInstance.Building.GetId(),
                        tribe = keyValuePair.Key.GetId(),
                        skill = skillName,
                        tribe_worker_count_difference = keyValuePair.Value,
                        tribe_worker_count_total = Workforces[0].GetCitizensFromTribeCount(keyValuePair.Key),
                        building_worker_count_slots = totalSlots,
                        building_worker_count_total = totalWorkforce
                    };

                    TelemetryManager.TrySetEvent("building_tribe_workercount_changed", eventData);
                }
                // The recorded changes are cleared slot by slot after reporting, so each change is
                // reported only once.
                workerSlot.Telemetry_LastWorkersAssignmentChange.Clear();
            }

            // In the +2/-2 example the net change is 0, so no building-level event is sent even
            // though tribe events were.
            if (lastWorkforceChange != 0)
            {
                var eventData = new
                {
                    telemetrytime_daytime = telemetrytime,
                    building = BuildingInstance.Building.GetId(),
                    last_building_worker_count_difference = lastWorkforceChange,
                    building_worker_count_total_with_skill = totalWithSkillsCount,
                    building_worker_count_total_without_skill = totalWithoutSkillsCount,
                    building_worker_count_slots = totalSlots,
                    building_worker_count_total = totalWorkforce,
                    telemetry_current_tick = TelemetryManager.CurrentTick
                };

                TelemetryManager.TrySetEvent("building_workercount_changed", eventData);
            }
        }
        /// <summary>
        /// Does nothing when no measurement is pending. Otherwise it unregisters this callback from
        /// the pending event and forgets it.
        /// </summary>
        private void ClearTelemetryMeasurmentEvent()
        {
            if (Telemetry_InvokeMeasurement == null)
            {
                return;
            }
            Telemetry_InvokeMeasurement.Unregister(CallBuildingWorkerCountChangedEventInTelemetry, true);
            Telemetry_InvokeMeasurement = null;
        }
    }
}
