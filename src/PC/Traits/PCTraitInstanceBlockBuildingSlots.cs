/*
 * Blocks or unblocks the target IDs in tribe buildings through each tribe's traits manager, either
 * for every affected tribe or for one tribe passed in.
 */
using PC.Citizens;

namespace PC.Traits
{
    public class PCTraitInstanceBlockBuildingSlots : PCTraitInstanceModifyTribeFeature
    {
        /// <summary>
        /// Cluster-targeted conditions always block activation, so the cluster path below can
        /// report false.
        /// </summary>
        protected override bool CanBeActivated()
        {
            if (ConditionsTargetClusters)
            {
                return false;
            }
            return base.CanBeActivated();
        }
        protected override void TraitAction(bool activate)
        {
            base.TraitAction(activate);
            AffectedTribes.ForEach((tribe) => tribe.TribeTraitsManager.BlockInBuildings(TargetIDs, activate));
        }
        protected override void TraitAction(bool activate, PCCitizenTribe tribe)
        {
            base.TraitAction(activate, tribe);
            tribe.TribeTraitsManager.BlockInBuildings(TargetIDs, activate);
        }
        /// <summary>
        /// Citizens in clusters are never changed by this trait.
        /// </summary>
        public override bool TryRunClusterTraitAction(PCCitizen citizen, bool activate)
            => false;
    }
}
