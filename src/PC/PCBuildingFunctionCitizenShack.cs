/*
 * Shack function that houses citizens and tears down the shack once it stands empty. Removing a
 * citizen or a structure state sets a flag, and the next time tick tries the deconstruction, which
 * happens only when no citizens remain and no dead-citizen state is present. While unpaused, it
 * listens for schedule phases, and when work starts it evicts residents whose workplace is farther
 * than the allowed distance. The structure-state and time-manager subscriptions are dropped
 * through its own dispose event.
 */
using Newtonsoft.Json;
using PC.Citizens;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    /// <summary>
    /// Exposed both as a shack citizen holder and as a general citizen holder.
    /// </summary>
    public class PCBuildingFunctionCitizenShack : PCBuildingFunctionAbstract,
        IPCBuildingFunctionModuleShackCitizensHolderProvider,
        IPCBuildingFunctionModuleCitizensHolderProvider, ITimeClient
    {
        [SerializeField] private PCBuildingFunctionModuleCitizensHolder CitizensHolder;

        public PCBuildingFunctionModuleCitizensHolder CitizensHolderModule => CitizensHolder;


        /// <summary>
        /// Set by the removal events and cleared on the next tick, so at most one deconstruction
        /// attempt is made per tick.
        /// </summary>
        [SerializeField]
        private bool CheckCanDeconstruct;

        [Inject]
        private ITimeManager TimeManager;
        [Inject]
        private PCCitizenScheduleManager ScheduleManager;
        [Inject]
        private PCDefaults Defaults;
        protected override void OnInitialize()
        {
            base.OnInitialize();

            var shackCitizensHolderModule = GenericFactory.Create<PCBuildingFunctionModuleShackCitizensHolder>(this);
            // The holder's capacity is the function's Capacity, trait modifiers included.
            shackCitizensHolderModule.Initialize(this, Capacity, false, null, null, null, true);
            shackCitizensHolderModule.EventCitizenRemoved += OnCitizenRemoved;

            CitizensHolder = shackCitizensHolderModule;

            // Cleanup is hooked to the function's own dispose event instead of OnDisposing.
            EventDisposed += UnsubscribeEvents;
            BuildingInstance.GetStructureInstance().StatesManager.StateRemoved += OnStateRemoved;
            TimeManager.RegisterClient(this);
        }

        /// <summary>
        /// Removing the handler before adding it prevents a double subscription when the function
        /// is unpaused more than once.
        /// </summary>
        protected override void OnUnpaused()
        {
            base.OnUnpaused();
            ScheduleManager.EventPhase -= OnPhaseChanged;
            ScheduleManager.EventPhase += OnPhaseChanged;
        }

        protected override void OnPaused()
        {
            base.OnPaused();
            ScheduleManager.EventPhase -= OnPhaseChanged;
        }

        /// <summary>
        /// Deconstruction is deferred to the tick rather than run inside the removal events.
        /// </summary>
        public void OnTick(int tickFrequency)
        {
            if (CheckCanDeconstruct)
            {
                CheckCanDeconstruct = false;
                TryDeconstruct();
            }
        }

        private void UnsubscribeEvents(IDisposableInstance instance)
        {
            if (BuildingInstance)
            {
                BuildingInstance.GetStructureInstance().StatesManager.StateRemoved -= OnStateRemoved;
            }
            TimeManager.UnregisterClient(this);
        }

        private void OnCitizenRemoved(PCCitizen citizen)
        {
            CheckCanDeconstruct = true;
        }
        private void OnStateRemoved(PCStructureStatesManager structure, PCStructureStateData.StructureState state)
        {
            CheckCanDeconstruct = true;
        }

        /// <summary>
        /// A disposed function, remaining residents, or a dead-citizen state each block
        /// deconstruction.
        /// </summary>
        private void TryDeconstruct()
        {
            if (!WasDisposed() && CitizensHolderModule.AccommodatedCitizens.Count == 0 && !BuildingInstance.GetStructureInstance().HasState(PCStructureStateData.StructureState.DeadCitizen))
            {
                BuildingInstance.DeconstructBuildingImmediately();
            }
        }

        /// <summary>
        /// Only the start of the work phase is handled; every other phase is ignored.
        /// </summary>
        private void OnPhaseChanged(string phase)
        {
            if (phase != "Phase_Work")
                return;
            
            // Runs backwards because RemoveCitizen may shrink the list as it is iterated.
            for (var i = CitizensHolderModule.AccommodatedCitizens.Count - 1; i >= 0; i--)
            {
                var citizen = CitizensHolderModule.AccommodatedCitizens[i];
                // Citizens with no workplace, or whose workplace has no logistic point, are kept.
                if (citizen.Workplace == null || citizen.Workplace.GetWorkforceProvider().LogisticPoint == null)
                    continue;
                // Straight-line tile distance between the workplace logistic point and the shack
                // center; a resident is evicted only when it is greater than ShackToWorkDistance.
                if (Vector2Int.Distance(citizen.Workplace.GetWorkforceProvider().LogisticPoint.TilePosIndex,
                        BuildingInstance.GetStructureInstance().CenterTile.GetLogisticPosition()) > Defaults.Data.ShackToWorkDistance)
                {
                    CitizensHolderModule.RemoveCitizen(citizen);
                }
            }
        }
    }
}
