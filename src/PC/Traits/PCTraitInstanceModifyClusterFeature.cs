/*
 * Applies a trait's effect to clusters and tracks which clusters currently carry it in a set. A
 * global activation walks every cluster from the cluster manager, while a per-cluster activation
 * goes through TryRunClusterTraitAction, which skips clusters already in the requested state.
 * Subclasses supply ModifyTrait, which pushes the effect into a cluster's trait manager, and
 * UpdateQuotients, which re-applies it when a cluster's quotient changes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PC.Traits
{
    public abstract class PCTraitInstanceModifyClusterFeature : PCTraitInstance
    {
        [SerializeField]
        protected HashSet<PCCluster> AffectedClusters = new HashSet<PCCluster>();

        public HashSet<PCCluster> GetAffectedClusters()
        {
            return AffectedClusters;
        }

        protected abstract void ModifyTrait(PCCluster cluster, bool activate);

        protected abstract void UpdateQuotients(PCCluster cluster);

        /// <summary>
        /// Only community-scale traits whose conditions do not target tribes can be activated.
        /// </summary>
        protected override bool CanBeActivated()
        {
            return TraitScale == PCDataTraitsTuple.EScale.Community
                && !ConditionsTargetTribes;
        }

        protected override void TraitAction(bool activate)
        {
            base.TraitAction(activate);

            // This pass does not check AffectedClusters first, so ModifyTrait runs for each
            // cluster whatever its current state.
            foreach (PCCluster cluster in ClusterManager.GetClusters())
            {
                cluster.ClusterTraitsManager.UpdateAffectingTraits(this, activate);

                UpdateAffectedClusters(cluster, activate);
                ModifyTrait(cluster, activate);
            }
        }

        protected override void TraitAction(bool activate, PCCluster cluster)
        {
            base.TraitAction(activate, cluster);
            TryRunClusterTraitAction(cluster, activate);
        }

        protected bool TryRunClusterTraitAction(PCCluster cluster, bool activate)
        {
            // Returns false when activating a cluster already in the set or deactivating one not
            // in it, so the effect is not applied or withdrawn twice.
            if (activate && AffectedClusters.Contains(cluster)
                || (!activate && !AffectedClusters.Contains(cluster)))
            {
                return false;
            }

            UpdateAffectedClusters(cluster, activate);
            ModifyTrait(cluster, activate);
            return true;
        }

        public override bool TryUpdateQuotients(ITraitConditionTarget context, float newValue)
        {
            // Quotients are re-applied only when the context is a cluster and the base update
            // reports a change.
            if (context is PCCluster cluster && base.TryUpdateQuotients(context, newValue))
            {
                UpdateQuotients(cluster);
                return true;
            }
            return false;
        }

        protected void UpdateAffectedClusters(PCCluster cluster, bool activate)
        {
            if (activate)
            {
                if (!AffectedClusters.Contains(cluster))
                {
                    AffectedClusters.Add(cluster);
                }
            }
            else if (AffectedClusters.Contains(cluster))
            {
                AffectedClusters.Remove(cluster);
            }
        }
    }
}
