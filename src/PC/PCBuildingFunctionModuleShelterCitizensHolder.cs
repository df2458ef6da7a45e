/*
 * Holds citizens in a shelter tied to its building's cluster. Citizens who leave, other than those
 * being relocated, are registered as homeless in that cluster. The refill callbacks ask the
 * cluster's citizen manager to fill this shelter with one citizen or with several. Each cluster
 * call is skipped when the building has no cluster.
 */
using System.Collections.Generic;
using PC.Citizens;

namespace PC
{
    public class PCBuildingFunctionModuleShelterCitizensHolder : PCBuildingFunctionModuleCitizensHolder
    {
        public void Initialize(PCBuildingFunctionAbstract rootFunction, int maxSlots, List<PCCitizenTribe> allowedTribes = null, bool registerInAccommodationManager = true)
        {
            // Forwards to the base overload with a fixed true flag and this class's two refill
            // callbacks.
            Initialize(rootFunction, maxSlots, true, allowedTribes, SingleRefill, FullRefill, registerInAccommodationManager);
        }

        protected override void OnCitizenRemoved(PCCitizen citizen)
        {
            if (!CitizensDuringRelocation.Contains(citizen) && RootFunction.BuildingInstance.ClusterInfo.Cluster)
            {
                RootFunction.BuildingInstance.ClusterInfo.Cluster.ClusterCitizenManager.AddHomelessCitizen(citizen);
            }
      
            base.OnCitizenRemoved(citizen);
        }

        protected override void OnCitizensRemoved(List<PCCitizen> citizens)
        {
            // Before the game has started, batch removal returns at once, without registering
            // homeless citizens or running the base handler.
            if (!GameManager.IsGameStarted()) return;
            
            if (RootFunction.BuildingInstance.ClusterInfo.Cluster)
            {
                RootFunction.BuildingInstance.ClusterInfo.Cluster.ClusterCitizenManager.AddHomelessCitizens(citizens);
            }
            
            base.OnCitizensRemoved(citizens);
        }
        
        private void SingleRefill()
        {
            if (RootFunction.BuildingInstance.ClusterInfo.Cluster)
            {
                RootFunction.BuildingInstance.ClusterInfo.Cluster.ClusterCitizenManager.TryToAccommodateCitizenToSpecificShelter(this);
            }
        }
        
        private void FullRefill()
        {
            if (RootFunction.BuildingInstance.ClusterInfo.Cluster)
            {
                RootFunction.BuildingInstance.ClusterInfo.Cluster.ClusterCitizenManager.TryToAccommodateCitizensToSpecificShelter(this);
            }
        }
    }
}
