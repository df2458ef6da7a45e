/*
 * Locks or unlocks fulfillment for the target IDs through tribe traits managers, either for every
 * affected tribe or for one tribe.
 */
using PC.Citizens;

namespace PC.Traits
{
    public class PCTraitInstanceChangeFulfillmentLock : PCTraitInstanceModifyTribeFeature
    {
        /// <summary>
        /// Cluster-targeted conditions always block activation, and the per-citizen cluster path
        /// always reports false without changing anything.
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
            AffectedTribes.ForEach((t) => t.TribeTraitsManager.ChangeFulfillmentLock(TargetIDs, activate));
        }
        protected override void TraitAction(bool activate, PCCitizenTribe tribe)
        {
            base.TraitAction(activate, tribe);
            tribe.TribeTraitsManager.ChangeFulfillmentLock(TargetIDs, activate);
        }
        public override bool TryRunClusterTraitAction(PCCitizen citizen, bool activate)
            => false;
    }
}
