/*
 * Changes need values, pairing each target need ID with the int value at the same index. It runs
 * for every affected tribe, for one tribe, or for each citizen of a cluster. Both tribe scopes
 * share ModifyTribeNeedValueChange.
 */
using PC.Citizens;
using Sirenix.Utilities;

namespace PC.Traits
{
    public class PCTraitInstanceModifyNeedValueChange : PCTraitInstanceModifyTribeFeature
    {
        protected override void TraitAction(bool activate, PCCluster cluster)
        {
            base.TraitAction(activate, cluster);
            cluster.ClusterCitizenManager.Citizens.ForEach((citizen) => TryRunClusterTraitAction(citizen, activate));
        }
        protected override void TraitAction(bool activate, PCCitizenTribe tribe)
        {
            base.TraitAction(activate, tribe);
            ModifyTribeNeedValueChange(activate, tribe);
        }
        protected override void TraitAction(bool activate)
        {
            base.TraitAction(activate);
            AffectedTribes.ForEach((tribe) => ModifyTribeNeedValueChange(activate, tribe));
        }
        private void ModifyTribeNeedValueChange(bool activate, PCCitizenTribe tribe)
        {
            var manager = tribe.TribeTraitsManager;
            var index = 0;
            foreach (var needID in TargetIDs)
            {
                // For example, targets [A, B] with int values [5, -2] apply 5 to A and -2 to B.
                manager.ModifyNeedValueChange(activate, needID, IntValues[index]);
                index++;
            }
        }
        public override bool TryRunClusterTraitAction(PCCitizen citizen, bool activate)
        {
            // Leaves the citizen unchanged and returns false when the base check rejects it.
            if (!base.TryRunClusterTraitAction(citizen, activate))
            {
                return false;
            }
            var index = 0;
            foreach (var needID in TargetIDs)
            {
                // Repeats the tribe pairing on the citizen's own traits manager.
                citizen.CitizenTraitsManager.ModifyNeedValueChange(activate, needID, IntValues[index]);
                index++;
            }
            return true;
        }
    }
}
