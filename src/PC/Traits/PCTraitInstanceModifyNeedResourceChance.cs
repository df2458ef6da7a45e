/*
 * Changes need resource chances at three scopes: for every affected tribe, for one tribe, or for
 * each citizen of a cluster. It passes the target IDs, the parsed resource table and the float
 * values to the matching traits manager. GetAffectedResourcesIds exposes the keys of the parsed
 * table.
 */
using System.Collections.Generic;
using PC.Citizens;

using Sirenix.Utilities;
using UnityEngine;

namespace PC.Traits
{
    public class PCTraitInstanceModifyNeedResourceChance : PCTraitInstanceModifyTribeFeature
    {
        [SerializeField]
        private Dictionary<string, int> ResourceByValue = new();
        public IEnumerable<string> GetAffectedResourcesIds()
            => ResourceByValue.Keys;

        public override void Initialize(PCTrait trait, ETraitActivatorType activatorType, string activatorID)
        {
            base.Initialize(trait, activatorType, activatorID);
            // Replaced on each Initialize call, not merged.
            ResourceByValue = PCResourceSet.GetParsedResources(StringValues);
        }
        protected override void TraitAction(bool activate, PCCluster cluster)
        {
            base.TraitAction(activate, cluster);
            // Each citizen is changed only where the base per-citizen check passes; the results
            // are ignored.
            cluster.ClusterCitizenManager.Citizens.ForEach((citizen) => TryRunClusterTraitAction(citizen, activate));
        }
        protected override void TraitAction(bool activate, PCCitizenTribe tribe)
        {
            base.TraitAction(activate, tribe);
            tribe.TribeTraitsManager.ModifyNeedResourceChance(activate, TargetIDs, ResourceByValue, FloatValues);
        }
        protected override void TraitAction(bool activate)
        {
            base.TraitAction(activate);
            AffectedTribes.ForEach((t) => t.TribeTraitsManager.ModifyNeedResourceChance(activate, TargetIDs, ResourceByValue, FloatValues));
        }
        public override bool TryRunClusterTraitAction(PCCitizen citizen, bool activate)
        {
            if (!base.TryRunClusterTraitAction(citizen, activate))
            {
                return false;
            }
            // Called with the same arguments as the tribe paths, but on the citizen's own traits
            // manager.
            citizen.CitizenTraitsManager.ModifyNeedResourceChance(activate, TargetIDs, ResourceByValue, FloatValues);
            return true;
        }
    }
}
