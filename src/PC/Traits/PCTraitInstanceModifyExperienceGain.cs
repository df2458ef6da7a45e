/*
 * Adds or removes the first float value as an experience gain modifier through tribe traits
 * managers, either for every affected tribe or for one tribe.
 */
using PC.Citizens;

namespace PC.Traits
{
    public class PCTraitInstanceModifyExperienceGain : PCTraitInstanceModifyTribeFeature
    {
        /// <summary>
        /// Cluster-targeted conditions always block activation, and the cluster path below always
        /// reports false.
        /// </summary>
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
            tribe.TribeTraitsManager.ChangeExperienceGainModifier(FloatValues[0], activate);
        }
        protected override void TraitAction(bool activate)
        {
            base.TraitAction(activate);
            AffectedTribes.ForEach((t) => t.TribeTraitsManager.ChangeExperienceGainModifier(FloatValues[0], activate));
        }
        public override bool TryRunClusterTraitAction(PCCitizen citizen, bool activate)
            => false;
    }
}
