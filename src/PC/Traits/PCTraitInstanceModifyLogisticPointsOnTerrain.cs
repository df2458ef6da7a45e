/*
 * Gives tribes and citizens per-terrain logistic point modifiers. Initialize pairs each target
 * tile id with the float at the same position in TerrainModifiers. The three action paths then
 * pass that whole map, with the activate flag, to tribe or citizen traits managers.
 * GetTerrainModifiers hands out the same dictionary instance, not a copy.
 */
using System.Collections.Generic;
using PC.Citizens;
using PC.Laws;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using Zenject;

namespace PC.Traits
{
	public class PCTraitInstanceModifyLogisticPointsOnTerrain : PCTraitInstanceModifyTribeFeature
	{
		[SerializeField]
		private Dictionary<PCTileDefinitionInstance, float> TerrainModifiers = new Dictionary<PCTileDefinitionInstance, float>();

		[Inject]
		private PCTilesDefinitionsManager TilesDefinitionsManager;

		public Dictionary<PCTileDefinitionInstance, float> GetTerrainModifiers()
		{
			return TerrainModifiers;
		}

		public override void Initialize(PCTrait trait, ETraitActivatorType activatorType, string activatorID)
		{
			base.Initialize(trait, activatorType, activatorID);
			// When the counts differ, no pairs are built and the map stays as it was, which is
			// empty for a fresh instance. For example, 3 ids with 2 floats adds nothing.
			if (TargetIDs.Length != FloatValues.Length)
			{
				return;
			}
			int index = 0;
			foreach (string id in TargetIDs)
			{
				// Ids the tile manager can't resolve are skipped, but index still advances so
				// later ids keep their own float. For example, ids [a, x, b] with values [0.5,
				// 0.2, 1.5] and x unknown give a→0.5 and b→1.5.
				if (TilesDefinitionsManager.TryGetDefinitionInstanceById(id, out var definitionInstance))
				{
					// Dictionary.Add throws if two ids resolve to the same definition instance or
					// if the key is already in the map.
					TerrainModifiers.Add(definitionInstance, FloatValues[index]);
				}
				index++;
			}
		}

		protected override void TraitAction(bool activate, PCCluster cluster)
		{
			base.TraitAction(activate, cluster);
			// Each citizen goes through TryRunClusterTraitAction, so only citizens of affected
			// tribes whose state actually flips receive the map.
			cluster.ClusterCitizenManager.Citizens.ForEach(delegate(PCCitizen citizen)
			{
				TryRunClusterTraitAction(citizen, activate);
			});
		}

		protected override void TraitAction(bool activate, PCCitizenTribe tribe)
		{
			base.TraitAction(activate, tribe);
			tribe.TribeTraitsManager.ModifyLogisticPointsOnTerrain(TerrainModifiers, activate);
		}

		protected override void TraitAction(bool activate)
		{
			base.TraitAction(activate);
			AffectedTribes.ForEach(delegate(PCCitizenTribe tribe)
			{
				tribe.TribeTraitsManager.ModifyLogisticPointsOnTerrain(TerrainModifiers, activate);
			});
		}

		public override bool TryRunClusterTraitAction(PCCitizen citizen, bool activate)
		{
			if (!base.TryRunClusterTraitAction(citizen, activate))
			{
				return false;
			}
			// The base call has already recorded the citizen's new state, so repeating the same
			// activate value stops before reaching this line.
			citizen.CitizenTraitsManager.ModifyLogisticPointsOnTerrain(TerrainModifiers, activate);
			return true;
		}
	}
}
