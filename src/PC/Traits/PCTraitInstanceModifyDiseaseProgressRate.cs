/*
 * Adds or removes the first int value as a disease progress rate modifier for every affected
 * tribe, for one tribe, or for each citizen of a cluster. The cluster path goes through
 * TryRunClusterTraitAction, which changes a citizen only when the base check passes and reports
 * whether it did.
 */
using PC.Citizens;
using Sirenix.Utilities;

namespace PC.Traits
{
    public class PCTraitInstanceModifyDiseaseProgressRate : PCTraitInstanceModifyTribeFeature
    {
        protected override void TraitAction(bool activate, PCCluster cluster)
        {
            base.TraitAction(activate, cluster);
            // Results are ignored, so citizens rejected by the base check are simply left
            // unchanged.
            cluster.ClusterCitizenManager.Citizens.ForEach((citizen) => TryRunClusterTraitAction(citizen, activate));
        }
        protected override void TraitAction(bool activate, PCCitizenTribe tribe)
        {
            base.TraitAction(activate, tribe);
            tribe.TribeTraitsManager.ChangeDiseaseProgressRateModificator(IntValues[0], activate);
        }
        protected override void TraitAction(bool activate)
        {
            base.TraitAction(activate);
            AffectedTribes.ForEach((t) => t.TribeTraitsManager.ChangeDiseaseProgressRateModificator(IntValues[0], activate));
        }
        public override bool TryRunClusterTraitAction(PCCitizen citizen, bool activate)
        {
            if (!base.TryRunClusterTraitAction(citizen, activate))
            {
                return false;
            }
            citizen.CitizenTraitsManager.ChangeDiseaseProgressRateModificator(IntValues[0], activate);
            return true;
        }
    }
}
