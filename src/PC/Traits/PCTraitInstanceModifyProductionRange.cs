/*
 * Applies a per-building production range change as a trait effect. TraitAction(bool) pushes
 * FloatValues into each affected building's traits manager. The cluster path walks a cluster's
 * building instances and changes only those whose building is listed in AffectedBuildings.
 * Buildings and floats are matched by position, and activation needs community scale with
 * conditions that don't target tribes.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;

namespace PC.Traits
{
	public class PCTraitInstanceModifyProductionRange : PCTraitInstanceModifyBuildingFeature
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
			// The instance list is copied first, so iteration runs over a snapshot even if the
			// cluster's collection changes during the calls.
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
				// FloatValues[index] pairs with the building at the same position, so FloatValues
				// needs at least as many entries as AffectedBuildings.
				affectedBuilding.BuildingTraitsManager.TraitModifyProductionRange(FloatValues[index], activate);
				index++;
			}
		}

		public override bool TryRunClusterTraitAction(PCBuildingInstance buildingInstance, bool activate)
		{
			if (!base.TryRunClusterTraitAction(buildingInstance, activate))
			{
				return false;
			}
			// Collects every position where the instance's building is listed. For example, with
			// AffectedBuildings [A, B, A] and an instance of A, both FloatValues[0] and
			// FloatValues[2] are applied. An unlisted building changes nothing but still returns
			// true.
			int[] buildingIndices = AffectedBuildings.Select((PCBuilding b, int i) => (!(b == buildingInstance.Building)) ? (-1) : i)
				.Where((int i) => i != -1)
				.ToArray();
			foreach (int index in buildingIndices)
			{
				buildingInstance.BuildingInstanceTraitsManager.TraitModifyProductionRange(FloatValues[index], activate);
			}
			return true;
		}
	}
}
