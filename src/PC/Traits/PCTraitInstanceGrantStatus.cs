/*
 * Grants citizen statuses. Initialize resolves each target id to status data, and the TraitAction
 * overloads refresh those statuses on all affected tribes, on one tribe, or on each citizen of a
 * cluster. The per-citizen path goes through TryRunClusterTraitAction, which applies statuses only
 * when the base check returns true.
 */
using System.Collections.Generic;
using PC.Citizens;
using PC.Citizens.Needs;
using UnityEngine;

namespace PC.Traits
{
	public class PCTraitInstanceGrantStatus : PCTraitInstanceModifyTribeFeature
	{
		[SerializeField]
		private List<PCCitizenStatusInstance> Statuses = new List<PCCitizenStatusInstance>();
		
		public override void Initialize(PCTrait trait, ETraitActivatorType activatorType, string activatorID)
		{
			base.Initialize(trait, activatorType, activatorID);

			foreach (var id in TargetIDs)
			{
				var status = CitizenManager.NeedDataManager.GetState().StatusesDataByID[id];
				if (ConditionsTargetClusters && status.IsTribeWide)
				{
					// Don't add statuses referencing tribe grants if the target is cluster.
					continue;
				}
				
				Statuses.Add(status);
			}
		}

		protected override void TraitAction(bool activate, PCCluster cluster)
		{
			base.TraitAction(activate, cluster);
			
			// The base call registers the trait with the cluster first; each citizen is then
			// refreshed on its own.
			foreach (var citizen in cluster.ClusterCitizenManager.Citizens)
			{
				TryRunClusterTraitAction(citizen, activate);
			}
		}
		
		protected override void TraitAction(bool activate)
		{
			base.TraitAction(activate);

			AffectedTribes.ForEach(tribe => RefreshGrantStatusesInTribe(activate, tribe));
		}

		protected override void TraitAction(bool activate, PCCitizenTribe tribe)
		{
			base.TraitAction(activate, tribe);
			
			RefreshGrantStatusesInTribe(activate, tribe);
		}

		private void RefreshGrantStatusesInTribe(bool activate, PCCitizenTribe tribe)
		{
			foreach (var status in Statuses)
			{
				tribe.TribeTraitsManager.RefreshGrantStatuses(status, activate, this);
			}
		}

		public override bool TryRunClusterTraitAction(PCCitizen citizen, bool activate)
		{
			if (!base.TryRunClusterTraitAction(citizen, activate))
			{
				return false;
			}
			
			foreach (var status in Statuses)
			{
				citizen.CitizenTraitsManager.RefreshGrantStatuses(status, activate, this);
			}

			return true;
		}
	}
}
