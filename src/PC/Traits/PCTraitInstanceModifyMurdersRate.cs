/*
 * Scales a cluster's murder-rate modifier by the trait's quotient for that cluster, or uses the
 * raw first float value when no quotient manager is set.
 */
using UnityEngine;

namespace PC.Traits
{
    public class PCTraitInstanceModifyMurdersRate : PCTraitInstanceModifyClusterFeature
    {
        protected override void ModifyTrait(PCCluster cluster, bool activate)
        {
            float modifierValue = QuotientManager
                ? GetValue(QuotientManager.GetQuotient(cluster))
                : FloatValues[0];

            cluster.ClusterTraitsManager.TraitModifyMurdersRate(modifierValue, activate);
        }

        protected override void UpdateQuotients(PCCluster cluster)
        {
            float modifierValue = GetValue(QuotientManager.GetPreviousQuotient(cluster));
            float newModifierValue = GetValue(QuotientManager.GetQuotient(cluster));
            // The value built from the previous quotient is withdrawn before the new one is
            // applied.
            cluster.ClusterTraitsManager.TraitModifyMurdersRate(modifierValue, false, true);
            cluster.ClusterTraitsManager.TraitModifyMurdersRate(newModifierValue, true);
        }

        private float GetValue(float quotient)
        {
            // The base is raised to the quotient and floored at 0.001, e.g. base 1.5 with quotient
            // 2 gives 2.25, and quotient 0 gives 1.
            return Mathf.Max(0.001f, Mathf.Pow(FloatValues[0], quotient));
        }
    }
}
