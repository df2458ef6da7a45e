/*
 * Changes the ideology modificator on the relation that the first affected tribe holds toward the
 * second, by the first int value.
 */
using PC.Citizens;

namespace PC.Traits
{
    public class PCTraitInstanceModifyRelationIdeologyChange : PCTraitInstanceModifyTribeFeature
    {
        protected override bool CanBeActivated()
        {
            if (ConditionsTargetClusters || ConditionsTargetTribes)
            {
                return false;
            }
            // Needs a per-tribe owning law and community scale; the base check is not called.
            return IsOwnerLawPerTribe && TraitScale == PCDataTraitsTuple.EScale.Community;
        }
        /// <summary>
        /// Single-tribe calls do nothing, not even the base step.
        /// </summary>
        protected override void TraitAction(bool activate, PCCitizenTribe tribe)
        { }
        protected override void TraitAction(bool activate)
        {
            base.TraitAction(activate);
            // Any count other than exactly two tribes leaves relations unchanged.
            if (AffectedTribes.Count != 2)
            {
                return;
            }
            var owner = AffectedTribes[0];
            var target = AffectedTribes[1];

            owner.GetRelations()[target].ChangeRelationIdeologyModificator(activate, IntValues[0]);
        }
        public override bool TryRunClusterTraitAction(PCCitizen citizen, bool activate)
            => false;
    }
}
