/*
 * Applies one scavenge speed modifier, FloatValues[0], along three paths: to every affected tribe,
 * to a single tribe, or to each cluster citizen that passes the base per-citizen check. The
 * activate flag is forwarded unchanged to the traits managers.
 */
using PC.Citizens;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using Zenject;

namespace PC.Traits
{
	public class PCTraitInstanceModifyScavengeSpeed : PCTraitInstanceModifyTribeFeature
	{
		protected override void TraitAction(bool activate, PCCluster cluster)
		{
			base.TraitAction(activate, cluster);
			// Each citizen goes through TryRunClusterTraitAction, so the base checks for tribe
			// membership, cluster-targeted conditions and current state decide who changes.
			cluster.ClusterCitizenManager.Citizens.ForEach(delegate(PCCitizen citizen)
			{
				TryRunClusterTraitAction(citizen, activate);
			});
		}

		protected override void TraitAction(bool activate, PCCitizenTribe tribe)
		{
			base.TraitAction(activate, tribe);
			tribe.TribeTraitsManager.ChangeScavengeSpeedModifier(FloatValues[0], activate);
		}

		protected override void TraitAction(bool activate)
		{
			base.TraitAction(activate);
			AffectedTribes.ForEach(delegate(PCCitizenTribe tribe)
			{
				tribe.TribeTraitsManager.ChangeScavengeSpeedModifier(FloatValues[0], activate);
			});
		}

		public override bool TryRunClusterTraitAction(PCCitizen citizen, bool activate)
		{
			if (!base.TryRunClusterTraitAction(citizen, activate))
			{
				return false;
			}
			// Runs only after the base recorded the state flip, so the modifier isn't applied
			// twice for the same citizen.
			citizen.CitizenTraitsManager.ChangeScavengeSpeedModifier(FloatValues[0], activate);
			return true;
		}
	}
}
