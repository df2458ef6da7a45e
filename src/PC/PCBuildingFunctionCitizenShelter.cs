/*
 * Shelter building function: it creates a shelter citizens holder sized to the function's capacity
 * and seeded with the tribes the citizen manager allows in this building. It then keeps that
 * holder's tribe filter in step with tribe blockage changes. The blockage subscription made on
 * initialize is removed on dispose.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Buildings;
using PC.Citizens;
using UnityEngine;
using Zenject;

namespace PC
{
    public class PCBuildingFunctionCitizenShelter : PCBuildingFunctionAbstract, IPCBuildingFunctionModuleShelterCitizensHolderProvider
    {
        [Inject] PCCitizenManager CitizenManager;
        
        [SerializeField] private PCBuildingFunctionModuleCitizensHolder CitizensHolder;
        public PCBuildingFunctionModuleCitizensHolder CitizensHolderModule => CitizensHolder;

        protected override void OnInitialize()
        {
            base.OnInitialize();
            var citizenHolder = GenericFactory.Create<PCBuildingFunctionModuleShelterCitizensHolder>(this);
            citizenHolder.Initialize(this, Capacity, CitizenManager.GetTribesAllowedInBuilding(BuildingInstance.Building.GetId()), true);
            CitizensHolder = citizenHolder;
            
            CitizenManager.GetState().EventTribeBuildingBlockageChanged += OnTribesBlockedInBuilding;
        }

        private void OnTribesBlockedInBuilding(PCCitizenTribe tribe, IReadOnlyCollection<string> blockedBuildingsIdsForTribe)
        {
            bool isTribeBlocked = blockedBuildingsIdsForTribe.Contains(BuildingInstance.Building.GetId());
            bool isTribeAllowed = CitizensHolder.CitizenTribeFilter.IsTribeAllowed(tribe);
            // Toggles only when the filter disagrees with the blockage. A blocked tribe that is
            // still allowed gets disallowed, and an unblocked tribe that is disallowed gets
            // allowed again; when they already agree, nothing changes.
            if ((isTribeBlocked && isTribeAllowed) || (isTribeBlocked == false && isTribeAllowed == false))
            {
                CitizensHolder.CitizenTribeFilter.ToggleTribeAllow(tribe);
            }
        }

        protected override void OnDisposing()
        {
            base.OnDisposing();
            CitizenManager.GetState().EventTribeBuildingBlockageChanged -= OnTribesBlockedInBuilding;
        }
    }
}
