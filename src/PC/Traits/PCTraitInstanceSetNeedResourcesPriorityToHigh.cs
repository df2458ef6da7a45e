/*
 * Sets or clears high priority for the target need resources through tribe traits managers, either
 * for every affected tribe or for one tribe.
 */
using PC.Citizens;

namespace PC.Traits
{
    public class PCTraitInstanceSetNeedResourcesPriorityToHigh : PCTraitInstanceModifyTribeFeature
    {
        protected override bool CanBeActivated()
        {
            // Cluster conditions and community scale are refused outright.
            if (ConditionsTargetClusters || TraitScale == PCDataTraitsTuple.EScale.Community)
            {
                return false;
            }
            // Allowed only for a per-tribe law, a tribe activator, or the enum's default value.
            // Any other activator returns false, and the base check is not called.
            if ((ActivatorType == ETraitActivatorType.Law && IsOwnerLawPerTribe) || ActivatorType == ETraitActivatorType.Tribe || ActivatorType == default(ETraitActivatorType))
            {
                return true;
            }
            return false;
        }
        protected override void TraitAction(bool activate, PCCitizenTribe tribe)
        {
            base.TraitAction(activate, tribe);
            tribe.TribeTraitsManager.SetNeedResourcesPriorityToHigh(TargetIDs, activate);
        }
        protected override void TraitAction(bool activate)
        {
            base.TraitAction(activate);
            AffectedTribes.ForEach((tribe) => tribe.TribeTraitsManager.SetNeedResourcesPriorityToHigh(TargetIDs, activate));
        }
        /// <summary>
        /// Citizens in clusters are never changed by this trait.
        /// </summary>
        public override bool TryRunClusterTraitAction(PCCitizen citizen, bool activate)
            => false;
    }
}
