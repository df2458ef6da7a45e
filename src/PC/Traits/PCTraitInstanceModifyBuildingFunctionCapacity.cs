/*
 * Changes building function capacity by the IntValues entry at each affected building's position.
 * It works either on the building definitions globally or on single building instances inside a
 * cluster. Unlike its base, it allows cluster targeting.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Buildings;
using PC.Citizens;
using UnityEngine;

namespace PC.Traits
{
	public class PCTraitInstanceModifyBuildingFunctionCapacity : PCTraitInstanceModifyBuildingFeature
	{
		protected override bool CanBeActivated() => TraitScale == PCDataTraitsTuple.EScale.Community && !ConditionsTargetTribes;

		protected override void TraitAction(bool activate, PCCluster cluster)
		{
			base.TraitAction(activate, cluster);
			// The loop runs over a copy of the instance list, so changes to the cluster's list
			// during the loop don't break the enumeration.
			new List<PCBuildingInstance>(cluster.ClusterBuildingManager.BuildingInstances).ForEach(buildingInstance => TryRunClusterTraitAction(buildingInstance, activate));
		}

		protected override void TraitAction(bool activate)
		{
			base.TraitAction(activate);

			var index = 0;
			foreach (var building in AffectedBuildings)
			{
				var capacityDelta = IntValues[index];
				building.BuildingTraitsManager.TraitModifyBuildingFunctionCapacity(capacityDelta, activate);
				index++;
			}
		}

		public override bool TryRunClusterTraitAction(PCBuildingInstance buildingInstance, bool activate)
		{
			if (!base.TryRunClusterTraitAction(buildingInstance, activate) )
			{
				return false;
			}

			// Every position holding this building is applied. With AffectedBuildings [A, B, A]
			// and IntValues [2, 5, 3], an instance of A gets 2 and then 3.
			var validAssetBuildingIndices = AffectedBuildings.Select((b, i) => b == buildingInstance.Building ? i : -1).Where(i => i != -1).ToArray();
			foreach (var index in validAssetBuildingIndices)
			{
				var capacityDelta = IntValues[index];
				buildingInstance.BuildingInstanceTraitsManager.TraitModifyBuildingFunctionCapacity(capacityDelta, activate);
			}
			
			return true;
		}
	}
}
