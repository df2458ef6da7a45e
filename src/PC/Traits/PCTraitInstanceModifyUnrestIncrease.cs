/*
 * Changes a tribe's unrest increase by FloatValues[0], either for the whole affected list or for a
 * single tribe. Cluster-targeted conditions block activation, and the per-citizen path always
 * returns false, so the cluster route does nothing for this trait.
 */
using PC.Citizens;

namespace PC.Traits
{
	public class PCTraitInstanceModifyUnrestIncrease : PCTraitInstanceModifyTribeFeature
	{
		protected override bool CanBeActivated()
		{
			if (ConditionsTargetClusters)
			{
				return false;
			}
			return base.CanBeActivated();
		}

		protected override void TraitAction(bool activate, PCCitizenTribe tribe)
		{
			base.TraitAction(activate, tribe);
			tribe.TribeTraitsManager.ModifyUnrestIncrease(FloatValues[0], activate);
		}

		protected override void TraitAction(bool activate)
		{
			base.TraitAction(activate);
			AffectedTribes.ForEach(delegate(PCCitizenTribe tribe)
			{
				tribe.TribeTraitsManager.ModifyUnrestIncrease(FloatValues[0], activate);
			});
		}

		public override bool TryRunClusterTraitAction(PCCitizen citizen, bool activate)
		{
			return false;
		}
	}
}
