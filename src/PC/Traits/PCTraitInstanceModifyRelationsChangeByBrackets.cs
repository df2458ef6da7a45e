/*
 * Applies bracketed relation change modifiers from the float values to tribe traits managers. It
 * passes the trait's own scale in both the single-tribe and the all-tribes paths.
 */
using PC.Citizens;
using Zenject;

namespace PC.Traits
{
    public class PCTraitInstanceModifyRelationsChangeByBrackets : PCTraitInstanceModifyTribeFeature
    {
        [Inject]
        private PCDefaults Defaults;
        protected override bool CanBeActivated()
        {
            // Cluster-targeted conditions always block activation, so the cluster path below can
            // report false.
            if (ConditionsTargetClusters)
            {
                return false;
            }
            // FloatValues needs one entry per bracket in ModifyRelationLevelTraitBrackets. A
            // length mismatch logs an error and blocks activation.
            if (Defaults.Data.ModifyRelationLevelTraitBrackets.Length != FloatValues.Length)
            {
                UnityEngine.Debug.LogError($"{this} - [TraitID:{ID}]: wrong number of brackets in FloatValues parameter. Please check traits data!");
                return false;
            }
            return base.CanBeActivated();
        }
        protected override void TraitAction(bool activate, PCCitizenTribe tribe)
        {
            base.TraitAction(activate, tribe);
            tribe.TribeTraitsManager.ModifyRelationChange(FloatValues, activate, TraitScale, ECitizenTribeModifiers.TribeRelationChangeByBrackets);
        }
        protected override void TraitAction(bool activate)
        {
            base.TraitAction(activate);
            AffectedTribes.ForEach((tribe) => tribe.TribeTraitsManager.ModifyRelationChange(FloatValues, activate, TraitScale, ECitizenTribeModifiers.TribeRelationChangeByBrackets));
        }
        public override bool TryRunClusterTraitAction(PCCitizen citizen, bool activate)
            => false;
    }
}
