/*
 * Builds a divisor and multiplier for each status ID from the int and float values at that
 * target's index. It hands every pair to tribe traits managers, for every affected tribe or for
 * one tribe. Cluster conditions block activation and the cluster path reports false.
 */
using System.Collections.Generic;
using PC.Citizens;
using UnityEngine;
using Zenject;

namespace PC.Traits
{
    public class PCTraitInstanceModifyStatusUnrestEffect : PCTraitInstanceModifyTribeFeature
    {
        [SerializeField]
        private Dictionary<string, (int divisor, float multiplier)> ModificatorsByStatusId = new();
        public override void Initialize(PCTrait trait, ETraitActivatorType activatorType, string activatorID)
        {
            base.Initialize(trait, activatorType, activatorID);
            var index = 0;
            foreach (var id in TargetIDs)
            {
                // Stops once both arrays run out. If only one runs short, its missing entries
                // default to a divisor of 0 or a multiplier of 1, so ints [4] and floats [0.5, 2]
                // give (4, 0.5) and then (0, 2).
                if (index >= FloatValues.Length && index >= IntValues.Length)
                {
                    break;
                }
                // A repeated status ID keeps its first pair, but the index still advances.
                if (!ModificatorsByStatusId.ContainsKey(id))
                {
                    ModificatorsByStatusId.Add(id, (index >= IntValues.Length ? 0 : IntValues[index], index >= FloatValues.Length ? 1 : FloatValues[index]));
                }
                index++;
            }
        }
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
            ModifyStatusUnrestEffect(activate, tribe);
        }
        protected override void TraitAction(bool activate)
        {
            base.TraitAction(activate);
            AffectedTribes.ForEach((tribe) => ModifyStatusUnrestEffect(activate, tribe));
        }
        private void ModifyStatusUnrestEffect(bool activate, PCCitizenTribe tribe)
        {
            var manager = tribe.TribeTraitsManager;
            foreach (var kvp in ModificatorsByStatusId)
            {
                manager.ModifyStatusUnrestEffect(activate, kvp.Key, kvp.Value);
            }
        }
        public override bool TryRunClusterTraitAction(PCCitizen citizen, bool activate)
            => false;
    }
}
