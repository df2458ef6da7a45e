/*
 * Base for traits that modify buildings. OnInitialization resolves TargetIDs to buildings,
 * TraitAction updates each building's trait manager, and TryRunClusterTraitAction switches the
 * trait on one building instance. Without an override, only community-scale traits with no cluster
 * or tribe targeting can activate, so the instance path needs a subclass that allows cluster
 * targeting.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Buildings;
using PC.Citizens;
using UnityEngine;
using Zenject;

namespace PC.Traits
{
	public abstract class PCTraitInstanceModifyBuildingFeature : PCTraitInstance
	{
		[Inject]
		protected PCBuildingManager BuildingManager;
		
		[SerializeField]
		protected List<PCBuilding> AffectedBuildings = new List<PCBuilding>();

		public List<PCBuilding> GetAffectedBuildings() => AffectedBuildings;

		protected override bool CanBeActivated()
		{
			if (ConditionsTargetClusters || ConditionsTargetTribes)
			{
				return false;
			}

			return TraitScale == PCDataTraitsTuple.EScale.Community;
		}

		public override void Initialize(PCTrait trait, ETraitActivatorType activatorType, string activatorID)
		{
			base.Initialize(trait, activatorType, activatorID);
			OnInitialization();
		}

		protected virtual void OnInitialization()
		{
			// Resolves only when the list is empty, keeping any existing entries. Ids that are
			// null or unknown, or whose building has no trait manager, are dropped.
			if (AffectedBuildings.IsNullOrEmpty())
			{
				for (var i = 0; i < TargetIDs.Length; i++)
				{
					var id = TargetIDs[i];
					if (id != null && BuildingManager.TryGetBuilding(id, out var building) && building.BuildingTraitsManager)
					{
						AffectedBuildings.Add(building);
					}
				}
			}
		}

		protected override void TraitAction(bool activate)
		{
			base.TraitAction(activate);

			AffectedBuildings.ForEach(b => b.BuildingTraitsManager.UpdateAffectingTraits(this, activate));
		}

		/// <summary>
		/// Returns true only when all of these hold: the trait is cluster-targeted, the building is
		/// listed, the instance has a trait manager, and its affected state actually changes.
		/// Subclasses use this result to decide whether to apply their per-instance effect.
		/// </summary>
		public virtual bool TryRunClusterTraitAction(PCBuildingInstance buildingInstance, bool activate)
		{
			if (!AffectedBuildings.Contains(buildingInstance.Building) || !ConditionsTargetClusters)
			{
				return false;
			}

			if (!buildingInstance.BuildingInstanceTraitsManager)
			{
				return false;
			}

			var isAffectedByTrait = buildingInstance.BuildingInstanceTraitsManager.IsAffectedByTrait(this);
			if (activate == isAffectedByTrait)
			{
				return false;
			}

			buildingInstance.BuildingInstanceTraitsManager.UpdateAffectingTraits(this, activate);
			return true;
		}
	}
}
