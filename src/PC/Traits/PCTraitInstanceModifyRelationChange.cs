/*
 * Applies relation change modifiers from the float values to tribe traits managers. A single-tribe
 * call is tagged with tribe scale, and the all-tribes call with community scale.
 */
using PC.Citizens;
using Zenject;

namespace PC.Traits
{
    public class PCTraitInstanceModifyRelationChange : PCTraitInstanceModifyTribeFeature
    {
        [Inject]
        private PCDefaults Defaults;
        protected override bool CanBeActivated()
        {
            if (ConditionsTargetClusters)
            {
                return false;
            }
            // The float values need one entry per bracket in the default
            // ModifyRelationChangeTraitBrackets. For example, three brackets need exactly three
            // floats; otherwise an error is logged and activation fails.
            if (Defaults.Data.ModifyRelationChangeTraitBrackets.Length != FloatValues.Length)
            {
                UnityEngine.Debug.LogError($"{this} - [TraitID:{ID}]: number of brackets in FloatValues parameter is not correct. Please check traits data!");
                return false;
            }
            return base.CanBeActivated();
        }
        protected override void TraitAction(bool activate, PCCitizenTribe tribe)
        {
            base.TraitAction(activate, tribe);
            tribe.TribeTraitsManager.ModifyRelationChange(FloatValues, activate, PCDataTraitsTuple.EScale.Tribe, ECitizenTribeModifiers.TribeRelationChange);
        }
        protected override void TraitAction(bool activate)
        {
            base.TraitAction(activate);
            AffectedTribes.ForEach((tribe) => tribe.TribeTraitsManager.ModifyRelationChange(FloatValues, activate, PCDataTraitsTuple.EScale.Community, ECitizenTribeModifiers.TribeRelationChange));
        }
        /// <summary>
        /// Cluster conditions never activate this trait, so the cluster path reports false.
        /// </summary>
        public override bool TryRunClusterTraitAction(PCCitizen citizen, bool activate)
            => false;
    }
}
