
/*
 * Changes deconstruction cost by a single factor, FloatValues[0], on every affected building. If
 * no buildings are preset, initialization fills the list with every known building whose traits
 * manager passes Unity's truth check. The per-instance cluster path always returns false, so it
 * never applies.
 */
namespace PC.Traits
{
	public class PCTraitInstanceModifyDeconstructionCost : PCTraitInstanceModifyBuildingFeature
	{
		protected override void OnInitialization()
		{
			// A preset list is left alone; only an empty list is filled from all buildings.
			if (!AffectedBuildings.IsNullOrEmpty())
			{
				return;
			}
			foreach (var (_, building) in BuildingManager.GetState().BuildingById)
			{
				if ((bool)building.BuildingTraitsManager)
				{
					AffectedBuildings.Add(building);
				}
			}
		}

		protected override void TraitAction(bool activate)
		{
			base.TraitAction(activate);
			foreach (PCBuilding affectedBuilding in AffectedBuildings)
			{
				affectedBuilding.BuildingTraitsManager.TraitModifyBuildingDeconstructionCost(FloatValues[0], activate);
			}
		}

		public override bool TryRunClusterTraitAction(PCBuildingInstance buildingInstance, bool activate)
		{
			return false;
		}
	}
}
