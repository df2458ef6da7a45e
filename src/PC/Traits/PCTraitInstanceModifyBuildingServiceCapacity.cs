/*
 * Applies a per-building service capacity change as a trait effect at two levels.
 * TraitAction(bool) pushes IntValues into each affected building's traits manager. The cluster
 * path walks a cluster's building instances and changes only instances whose building is listed in
 * AffectedBuildings. AffectedBuildings and IntValues are matched by position, and activation needs
 * community scale with conditions that don't target tribes.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using UnityEngine;

namespace PC.Traits
{
	public class PCTraitInstanceModifyBuildingServiceCapacity : PCTraitInstanceModifyBuildingFeature
	{
		protected override bool CanBeActivated()
		{
			if (TraitScale != PCDataTraitsTuple.EScale.Community)
			{
				return false;
			}
			if (ConditionsTargetTribes)
			{
				return false;
			}
			return true;
		}

		protected override void TraitAction(bool activate, PCCluster cluster)
		{
			base.TraitAction(activate, cluster);
			// The instance list is copied first, so the loop runs over a snapshot even if the
			// cluster's own collection changes during the calls.
			new List<PCBuildingInstance>(cluster.ClusterBuildingManager.BuildingInstances).ForEach(delegate(PCBuildingInstance buildingInstance)
			{
				TryRunClusterTraitAction(buildingInstance, activate);
			});
		}

		protected override void TraitAction(bool activate)
		{
			base.TraitAction(activate);
			int index = 0;
			foreach (PCBuilding affectedBuilding in AffectedBuildings)
			{
				// IntValues[index] pairs with the building at the same position, so IntValues
				// needs at least as many entries as AffectedBuildings.
				affectedBuilding.BuildingTraitsManager.TraitModifyBuildingServiceCapacity(IntValues[index], activate);
				index++;
			}
		}

		public override bool TryRunClusterTraitAction(PCBuildingInstance buildingInstance, bool activate)
		{
			if (!base.TryRunClusterTraitAction(buildingInstance, activate))
			{
				return false;
			}
			// Collects every position where the instance's building appears. For example, with
			// AffectedBuildings [A, B, A] and an instance of A, the indices are {0, 2} and both
			// IntValues[0] and IntValues[2] are applied. No match changes nothing but still
			// returns true.
			int[] buildingIndices = AffectedBuildings.Select((PCBuilding b, int i) => (!(b == buildingInstance.Building)) ? (-1) : i)
				.Where((int i) => i != -1)
				.ToArray();
			foreach (int index in buildingIndices)
			{
				buildingInstance.BuildingInstanceTraitsManager.TraitModifyBuildingServiceCapacity(IntValues[index], activate);
			}
			return true;
		}
	}
}
