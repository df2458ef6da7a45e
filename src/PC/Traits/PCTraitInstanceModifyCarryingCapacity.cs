/*
 * Applies one carrying capacity modifier, FloatValues[0], along three paths: to every affected
 * tribe, to a single tribe, or to each cluster citizen that passes the base per-citizen check. The
 * activate flag is forwarded unchanged to the traits managers.
 */
using PC.Citizens;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using Zenject;

namespace PC.Traits
{
	public class PCTraitInstanceModifyCarryingCapacity : PCTraitInstanceModifyTribeFeature
	{
		protected override void TraitAction(bool activate, PCCluster cluster)
		{
			base.TraitAction(activate, cluster);
			// Each citizen goes through TryRunClusterTraitAction, so the base checks decide who
			// changes: tribe in AffectedTribes, cluster-targeted conditions, and not already in
			// the requested state.
			cluster.ClusterCitizenManager.Citizens.ForEach(delegate(PCCitizen citizen)
			{
				TryRunClusterTraitAction(citizen, activate);
			});
		}

		protected override void TraitAction(bool activate, PCCitizenTribe tribe)
		{
			base.TraitAction(activate, tribe);
			tribe.TribeTraitsManager.ChangeCarryingCapacityModifier(FloatValues[0], activate);
		}

		protected override void TraitAction(bool activate)
		{
			base.TraitAction(activate);
			AffectedTribes.ForEach(delegate(PCCitizenTribe t)
			{
				t.TribeTraitsManager.ChangeCarryingCapacityModifier(FloatValues[0], activate);
			});
		}

		public override bool TryRunClusterTraitAction(PCCitizen citizen, bool activate)
		{
			if (!base.TryRunClusterTraitAction(citizen, activate))
			{
				return false;
			}
			// Runs only after the base has recorded the change, so a repeated activate for the
			// same citizen doesn't stack the modifier.
			citizen.CitizenTraitsManager.ChangeCarryingCapacityModifier(FloatValues[0], activate);
			return true;
		}
	}
}
