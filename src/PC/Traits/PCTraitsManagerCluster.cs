/*
 * Keeps cluster-wide trait state. Theft, murder and disease-spread rates are stored per
 * EClusterModifiers key. Each key starts at 1 the first time a trait touches it and then changes
 * through the shared PCTraitsManager.AccumulateFloatModifier helper. Theft and murder changes
 * raise events, while disease changes make the cluster's disease manager recalculate at once. The
 * refresh methods hand the traits whose conditions target clusters to the given building instances
 * or citizens, and GetBuildingProductionRangeModifierFromCluster multiplies the per-building
 * values of production-range traits.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using PC.Citizens;

namespace PC.Traits {
    public class PCTraitsManagerCluster : PCTraitsHandler {
        [field: SerializeField]
        public event Action EventTraitModifyTheftsRate;
        [field: SerializeField]
        public event Action EventTraitModifyMurdersRate;
        
        [field: SerializeField]
        public PCCluster Cluster { get; private set; }
        
        [field: SerializeField]
        public Dictionary<EClusterModifiers, float> FloatModifiers { get; private set; } = new Dictionary<EClusterModifiers, float>();
        
        public void Initialize(PCCluster cluster)
        {
            this.Cluster = cluster;
        }

        /// <summary>
        /// A key no trait has touched returns defaultValue, which is 1 unless the caller passes
        /// another.
        /// </summary>
        public float GetFloatModifier(EClusterModifiers type, float defaultValue = 1f) {
            return this.FloatModifiers.TryGetValue(type, out float val) ? val : defaultValue;
        }

        public void RefreshTraitsInBuildingInstances(List<PCBuildingInstance> buildingInstances, bool traitActivation) {
            // Only building-feature traits flagged as targeting clusters qualify; each is tried on
            // every given building, so the calls number traits times buildings.
            List<PCTraitInstanceModifyBuildingFeature> traits = (from t in this.AffectedByTraits.SelectMany(x => x.Value) where t.ConditionsTargetClusters && t is PCTraitInstanceModifyBuildingFeature select t as PCTraitInstanceModifyBuildingFeature).ToList();

            if (!traits.Any()) {
                return;
            }

            foreach (PCTraitInstanceModifyBuildingFeature trait in traits) {
                // Whether a trait really applies to a building is decided inside
                // TryRunClusterTraitAction.
                buildingInstances.ForEach(b => trait.TryRunClusterTraitAction(b, traitActivation));
            }
        }

        public void RefreshTraitsInCitizens(List<PCCitizen> citizens, bool traitActivation) {
            List<PCTraitInstance> applicableTraits =
                (from t in this.AffectedByTraits.SelectMany(x => x.Value) where t.ConditionsTargetClusters select t)
                .ToList();
            
            foreach (PCTraitInstance trait in applicableTraits) {
                // Only tribe-feature traits act on citizens; other applicable trait types fall
                // through the switch and do nothing.
                switch (trait) {
                    case PCTraitInstanceModifyTribeFeature traitModifyTribeFeature:
                        citizens.ForEach(c => traitModifyTribeFeature.TryRunClusterTraitAction(c, traitActivation));
                        break;
                }
            }
        }

        public float GetBuildingProductionRangeModifierFromCluster(string buildingId) {
            float produceRangeModifier = 1;

            if (!this.IsAffectedByTraitWithFunctionalType(PCDataTraitsTuple.EFunctionalType.ModifyProductionRange)) {
                return produceRangeModifier;
            }
            
            // Keeps only the range traits whose TargetIDs list this building.
            IEnumerable<PCTraitInstance> traits = this.GetAffectingTraitsByFunctionalType(
                PCDataTraitsTuple.EFunctionalType.ModifyProductionRange)?.Where(t => t.TargetIDs.Contains(buildingId)) ?? default;

            if (!traits.Any()) {
                return produceRangeModifier;
            }
            
            foreach (PCTraitInstance trait in traits) {
                // FloatValues runs parallel to TargetIDs, so the value at the building's index is
                // used; IndexOf finds only the first match. For example, two traits giving 1.5 and
                // 0.8 for this building yield 1 × 1.5 × 0.8 = 1.2.
                int index = Array.IndexOf(trait.TargetIDs, buildingId);
                produceRangeModifier *= trait.FloatValues[index];
            }
            
            return produceRangeModifier;
        }

        public void TraitModifyTheftsRate(float value, bool isActivated, bool onlyAccumulate = false) {
            if (!this.FloatModifiers.ContainsKey(EClusterModifiers.TheftsRate)) {
                // Seeding with 1 gives a neutral base before the first change is accumulated.
                this.FloatModifiers.Add(EClusterModifiers.TheftsRate, 1);
            }
            
            this.AccumulateFloatModifier(EClusterModifiers.TheftsRate, value, isActivated);
            
            // With onlyAccumulate set, the value still changes but no event is raised.
            if (!onlyAccumulate) {
                this.EventTraitModifyTheftsRate?.Invoke();
            }
        }
        
        public void TraitModifyMurdersRate(float value, bool isActivated, bool onlyAccumulate = false) {
            if (!this.FloatModifiers.ContainsKey(EClusterModifiers.MurdersRate)) {
                this.FloatModifiers.Add(EClusterModifiers.MurdersRate, 1);
            }
            
            this.AccumulateFloatModifier(EClusterModifiers.MurdersRate, value, isActivated);
            
            if (!onlyAccumulate) {
                this.EventTraitModifyMurdersRate?.Invoke();
            }
        }

        public void TraitModifyDiseaseSpreadingChance(float value, bool isActivated) {
            if (!this.FloatModifiers.ContainsKey(EClusterModifiers.DiseaseSpreadingChance)) {
                this.FloatModifiers.Add(EClusterModifiers.DiseaseSpreadingChance, 1);
            }
            
            this.AccumulateFloatModifier(EClusterModifiers.DiseaseSpreadingChance, value, isActivated);
            // The spreading chance is recalculated right away; this method has no way to skip it.
            this.Cluster.ClusterDiseaseManager.RecalculateSpreadingChance();
        }

        private void AccumulateFloatModifier(EClusterModifiers modifierType, float value, bool isActivated) {
            // The value goes through a local because a dictionary indexer cannot be passed by ref;
            // it is written back afterwards.
            float modifierMem = this.FloatModifiers[modifierType];
            PCTraitsManager.AccumulateFloatModifier(ref modifierMem, value, isActivated);
            this.FloatModifiers[modifierType] = modifierMem;
        }
    }
}
