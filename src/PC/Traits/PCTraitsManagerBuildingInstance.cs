/*
 * Carries trait effects for one placed building instance. Initialize stores the instance and
 * passes its building to SetBuilding; the BuildingTraitsManager property reads that building, so
 * Initialize must run before anything else here. Each capacity or range override lets the base
 * handler apply the change and then tells the instance to refresh its slots, function capacity or
 * production range. InfluencedByTraits gathers traits from four sources: the building-wide
 * manager, this instance, activated mode traits that touch the instance's functions, and
 * slot-blocking traits that target this building.
 */
using System.Collections.Generic;
using System.Linq;
using Zenject;
using Newtonsoft.Json;
using PC.Buildings;
using UnityEngine;

namespace PC.Traits {
    public class PCTraitsManagerBuildingInstance : PCTraitsBuildingEffectHandler
    {
        [Inject]
        private PCTraitsManager TraitsManager;
        
        [SerializeField, JsonProperty(PropertyName = "BI")]
        protected PCBuildingInstance BuildingInstance;

        /// <summary>
        /// Depends on the building passed to SetBuilding in Initialize.
        /// </summary>
        private PCTraitsManagerBuilding BuildingTraitsManager => this.Building.BuildingTraitsManager;

        public void Initialize(PCBuildingInstance buildingInstance) {
            this.BuildingInstance = buildingInstance;
            this.SetBuilding(this.BuildingInstance.Building);
        }

        public override void TraitModifyBuildingServiceCapacity(int value, bool isActivated) {
            base.TraitModifyBuildingServiceCapacity(value, isActivated);
            // The instance is refreshed only after the base handler has applied the change.
            this.BuildingInstance.UpdateUsageSlots();
        }

        public override void TraitModifyBuildingFunctionCapacity(int value, bool isActivated) {
            base.TraitModifyBuildingFunctionCapacity(value, isActivated);
            this.BuildingInstance.InvokeFunctionCapacityChanged();
        }

        public override void TraitModifyProductionRange(float value, bool isActivated) {
            base.TraitModifyProductionRange(value, isActivated);
            this.BuildingInstance.InvokeProductionRangeChanged();
        }
        
        /// <summary>
        /// Building-wide and per-instance factors multiply, e.g. 1.2 from the building and 1.5 from
        /// the instance give 1.8.
        /// </summary>
        public float GetTotalProductionRangeModifier() {
            return this.BuildingTraitsManager.GetTraitProductionRangeModifier() * this.GetTraitProductionRangeModifier();
        }
        
        public override List<PCTraitInstance> InfluencedByTraits(bool exceptHiddenOrCurrentlyInactive = false) {
            // With the flag off, a mode trait counts if it affects the mode of any function the
            // instance has; with it on, only the mode of the active function counts.
            IEnumerable<PCTraitInstance> modeTraits = from t in this.TraitsManager.GetActivatedTraits()
                .SelectMany(t => t.Value)
                where t is PCTraitInstanceModifyModeFeature modeTrait && (
                    !exceptHiddenOrCurrentlyInactive
                        ? this.BuildingInstance.Functions.Any(f => modeTrait.GetAffectedModes().Contains(f.Function.RelatedBuildingMode))
                        : modeTrait.GetAffectedModes().Contains(this.BuildingInstance.ActiveFunction.Function.RelatedBuildingMode))
                select t;
            IEnumerable<PCTraitInstance> instanceTraits = (
                from d in this.AffectedByTraits
                select d.Value).SelectMany(d => d);
            IEnumerable<PCTraitInstance> buildingTraits = this.BuildingTraitsManager.AffectedByTraits.Select(d => d.Value).SelectMany(d => d);
            // Blocking traits are found by the building id in their TargetIDs, not through this
            // handler's AffectedByTraits.
            IEnumerable<PCTraitInstance> blockingTraits = this.TraitsManager.GetActivatedTraitsByType(PCDataTraitsTuple.EFunctionalType.BlockBuildingSlots)
                .Where(t => t.TargetIDs.Contains(this.BuildingInstance.Building.GetId()));
            // Results come in the order building, instance, mode, blocking, and Concat keeps a
            // trait once per source it appears in; the flag also drops hidden traits.
            return buildingTraits.Concat(instanceTraits).Concat(modeTraits).Concat(blockingTraits)
                .Where(t => !exceptHiddenOrCurrentlyInactive || !t.IsHidden).ToList();
        }
    }
}
