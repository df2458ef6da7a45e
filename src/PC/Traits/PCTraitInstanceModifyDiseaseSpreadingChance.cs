/*
 * Adds or removes this trait's first float value as a disease-spreading-chance modifier on a
 * cluster, and ignores quotient updates.
 */
namespace PC.Traits
{
    public class PCTraitInstanceModifyDiseaseSpreadingChance : PCTraitInstanceModifyClusterFeature
    {
        protected override void ModifyTrait(PCCluster cluster, bool activate)
        {
            cluster.ClusterTraitsManager.TraitModifyDiseaseSpreadingChance(FloatValues[0], activate);
        }

        public override bool TryUpdateQuotients(ITraitConditionTarget context, float newValue)
        {
            return false;
        }

        protected override void UpdateQuotients(PCCluster cluster)
        { }
    }
}
