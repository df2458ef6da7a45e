/*
 * Keeps a building's tribe filter in line with the citizen manager's per-tribe building blockages.
 * Initialize picks the candidate tribes and creates the filter. For constructable or
 * cluster-joinable buildings it also subscribes to the manager's blockage event and the filter's
 * not-allowed event. Blockage changes toggle the filter, and tribes switched to not-allowed are
 * forwarded to the optional callback. Dispose undoes the subscriptions and destroys the filter, so
 * it needs a prior Initialize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    /// <summary>
    /// Class should be used to track tribe citizens building immigration status.
    /// </summary>
    public class PCBuildingCitizenTribeFilterHandler : VMSerializableScriptableObject
    {
        [Inject]
        private PCCitizenManager CitizenManager;

        [SerializeField]
        private Action<PCCitizenTribe> TribeToggleToNotAllowedAction;

        [field: SerializeField]
        public PCCitizenTribeFilter CitizenTribeFilter { get; private set; }
        
        [field: SerializeField]
        public PCBuildingFunctionAbstract RootFunction { get; private set; }

        public void Initialize(PCBuildingFunctionAbstract rootFunction,
                               Action<PCCitizenTribe> tribeToggleToNotAllowedAction = null)
        {
            RootFunction = rootFunction;

            PCBuilding building = RootFunction.BuildingInstance.Building;
            // Only these buildings are limited to the tribes the manager allows for their id, and
            // only these get event wiring.
            bool isBuildingPartOfBuilding = building.IsConstructable() || building.CanJoinCluster();
            List<PCCitizenTribe> allTribes = isBuildingPartOfBuilding
                                                 ? CitizenManager.GetTribesAllowedInBuilding(building.GetId())
                                                 : CitizenManager.GetTribes();



            // The filter is created through the factory with this object as owner, and Dispose
            // destroys it.
            CitizenTribeFilter = base.GenericFactory.Create<PCCitizenTribeFilter>(this);
            CitizenTribeFilter.Initialize(allTribes);
            
            if (isBuildingPartOfBuilding)
            {
                TribeToggleToNotAllowedAction = tribeToggleToNotAllowedAction;
                CitizenTribeFilter.EventTribeToggledToNotAllowed += OnTribeToggledToNotAllowed;
                CitizenManager.GetState().EventTribeBuildingBlockageChanged += OnTribeBuildingBlockageChanged;
            }
        }

        private void OnTribeBuildingBlockageChanged(PCCitizenTribe tribe,
                                                    IReadOnlyCollection<string> blockedBuildingsIdsForTribe)
        {
            bool blockThisBuilding = blockedBuildingsIdsForTribe.Contains(RootFunction.BuildingInstance.Building.GetId());
            bool tribeAllowed = CitizenTribeFilter.IsTribeAllowed(tribe);

            // Toggles only when the filter disagrees with the blockage: a blocked building with
            // the tribe allowed, or an unblocked one with the tribe not allowed.
            if ((blockThisBuilding && tribeAllowed) ||
                (!blockThisBuilding && !tribeAllowed))
            {
                CitizenTribeFilter.ToggleTribeAllow(tribe);
            }
        }

        private void OnTribeToggledToNotAllowed(PCCitizenTribe tribe)
        {
            TribeToggleToNotAllowedAction?.Invoke(tribe);
        }

        /// <summary>
        /// Removing a handler that was never added has no effect on a C# event, so this also works
        /// for buildings that were not wired in Initialize.
        /// </summary>
        public void Dispose()
        {
            TribeToggleToNotAllowedAction = null;
            CitizenTribeFilter.EventTribeToggledToNotAllowed -= OnTribeToggledToNotAllowed;
            CitizenManager.GetState().EventTribeBuildingBlockageChanged -= OnTribeBuildingBlockageChanged;
            
            DestroyImmediate(CitizenTribeFilter);
        }
    }
}
