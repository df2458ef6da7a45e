/*
 * Keeps citizens in a shack. When citizens leave, it clears the tribe filters once the shack is
 * empty and hands citizens not being relocated back to the accommodation distributor to find
 * another shack. When the building loses its cluster, every accommodated citizen moves to the
 * previous cluster, or to the cluster manager's best choice if there was none.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using Zenject;

namespace PC
{
    public class PCBuildingFunctionModuleShackCitizensHolder : PCBuildingFunctionModuleCitizensHolder
    {
        [Inject]
        private PCClusterManager ClusterManager;
        
        protected override void OnCitizenRemoved(PCCitizen citizen)
        {
            base.OnCitizenRemoved(citizen);
            DisableFiltersIfNoAccommodatedCitizens();
            
            if (!CitizensDuringRelocation.Contains(citizen))
            {
                AccommodationDistributor?.TryToAccommodateCitizenInShack(citizen, null);
            }
        }

        protected override void OnCitizensRemoved(List<PCCitizen> removedCitizens)
        {
            base.OnCitizensRemoved(removedCitizens);
            DisableFiltersIfNoAccommodatedCitizens();
            
            AccommodationDistributor?.TryToAccommodateCitizensInShack(removedCitizens.Where(c => !CitizensDuringRelocation.Contains(c)).ToList());
        }

        protected override void OnSetCluster(PCCluster newCluster, PCCluster oldCluster)
        {
            base.OnSetCluster(newCluster, oldCluster);

            // Only losing the cluster, with a null new cluster, rehomes the accommodated citizens.
            if (newCluster != null) return;
            
            PCCluster bestCluster = oldCluster != null ? oldCluster : ClusterManager.GetBestClusterToAccommodate();
            // The loop iterates a copy, so transfers that change AccommodatedCitizens do not break
            // enumeration.
            foreach (var citizen in AccommodatedCitizens.ToList())
            {
                citizen.ClusterCitizenManager.TransferCitizens(bestCluster, new List<PCCitizen>{citizen}, true, false);
            }
        }

        private void DisableFiltersIfNoAccommodatedCitizens()
        {
            if(AccommodatedCitizens.Count==0)
                CitizenTribeFilter.DisableAll();
        }
    }
}
