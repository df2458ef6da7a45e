/*
 * Applies trait effects to one building mode instance. Initialize stores the mode and, for
 * access-point modes, gives a 1.0 time factor to every activity whose fulfillment resources
 * overlap the mode's need fulfillment. LateInitialize then registers the mode's own trait ids in
 * the shared traits holder, and ActivateTraits and DeactivateTraits switch those traits on and off
 * through PCTraitsManager. Trait callbacks change counters, factors and the mode's resource set,
 * and most then raise a matching event so listeners can refresh. For the additive counters,
 * activation adds a value and deactivation subtracts the same value, so a matched pair cancels
 * out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zenject;
using Newtonsoft.Json;
using PC.Buildings;
using PC.Citizens.Needs;
using IXRANEX;

namespace PC.Traits {
    public class PCTraitsManagerMode : PCTraitsHandler
    {
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "ESSC")]
        public event Action EventServiceSatisfactionSpeedChanged;
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "EUMC")]
        public event Action EventUnskilledWorkSlotsModifierChanged;
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "EPRC")]
        public event Action EventProductsResourcesChanged;
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "EMRC")]
        public event Action EventMaterialsResourcesChanged;
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "EPMC")]
        public event Action ProductionPointsModifierChangedEvent;
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "EDRC")]
        public event Action<string, int> EventDepositReplenishRateChanged;
        
        [Inject]
        private PCTraitsManager TraitsManager;
        [Inject]
        private PCCitizenNeedsDataManager NeedsDataManager;

        [SerializeField]
        private PCBuildingModeInstance BuildingModeInstance;
        
        [field: SerializeField]
        public Dictionary<string, float> ActivityTimeModificators { get; private set; } = new Dictionary<string, float>();
        
        [field: SerializeField]
        public int UnskilledWorkSlotsModifier { get; private set; }
        
        /// <summary>
        /// Read straight from the mode's asset data each time; no copy is kept here.
        /// </summary>
        public PCDataBuildingsModesTuple.NeedFulfillmentTuple[] NeedFulfillment => this.BuildingModeInstance.Asset.Data.NeedFulfillment;
        
        [field: SerializeField]
        public int ProductionResourceModifier { get; private set; }
        
        [field: SerializeField]
        public int MaterialsModifier { get; private set; }
        
        [field: SerializeField]
        public Dictionary<string, int> ReplenishModifiers { get; private set; } = new Dictionary<string, int>();

        [field: SerializeField]
        public float ProductionPointsModifier { get; private set; } = 1f;

        public void Initialize(PCBuildingModeInstance buildingModeInstance) {
            this.BuildingModeInstance = buildingModeInstance;
            
            // Only access points get activity time factors.
            if (this.BuildingModeInstance.FunctionType == PCDataBuildingsModesTuple.EFunctionType.AccessPoint) {
                this.SetActivityTimeModificators();    
            }
        }

        public void LateInitialize() {
            // Needs the mode stored by Initialize; each trait id in the asset's TraitsList is
            // added to the holder under this mode.
            foreach (string modeTraitId in this.BuildingModeInstance.Asset.Data.TraitsList) {
                this.TraitsManager.TraitsHolder.AddModeTrait(this.BuildingModeInstance, modeTraitId);    
            }
        }

        public void ActivateTraits() {
            // If the holder has no entry for this mode, nothing is activated.
            if (this.TraitsManager.TraitsHolder.ModesTraits.TryGetValue(this.BuildingModeInstance, out List<PCTraitInstance> traits)) {
                this.TraitsManager.ActivateTraits(traits);
            }
        }

        public void DeactivateTraits() {
            if (this.TraitsManager.TraitsHolder.ModesTraits.TryGetValue(this.BuildingModeInstance, out List<PCTraitInstance> traits)) {
                // If the holder has no entry for this mode, nothing is deactivated.
                this.TraitsManager.DeactivateTraits(traits);
            }
        }

        private void SetActivityTimeModificators() {
            foreach (PCDataCitizenActivitiesTuple activityAsset in this.NeedsDataManager.ActivitiesSheet.DataArray) {
                // Existing keys are kept, so running this again does not reset factors that have
                // already been accumulated.
                if (this.ActivityTimeModificators.ContainsKey(activityAsset.ID)) {
                    continue;
                }
                // An activity qualifies when any of its fulfillment resources equals the Item1 of
                // any of the mode's NeedFulfillment entries.
                if (activityAsset.ActivityFulfillmentsResources.Any(activityFulfillment => 
                    this.NeedFulfillment.Any(modeFulfillment => 
                        modeFulfillment.Item1 == activityFulfillment))) {
                    this.ActivityTimeModificators.Add(activityAsset.ID, 1f);
                }
            }
        }

        public void TraitModifyUnskilledWorkSlots(int value, bool isActivated) {
            // Modes whose asset does not allow it ignore the change and raise no event.
            if (!this.BuildingModeInstance.Asset.CanHaveModifiedUnskilledWorkSlots) {
                return;
            }
            
            this.UnskilledWorkSlotsModifier += isActivated ? value : -value;
            this.EventUnskilledWorkSlotsModifierChanged?.Invoke();
        }

        public void TraitModifyServiceSatisfactionSpeed(VMTuple<string, float> modifier, bool isActivated) {
            // Service speed applies only to access-point modes.
            if (this.BuildingModeInstance.Asset.Data.FunctionType != PCDataBuildingsModesTuple.EFunctionType.AccessPoint) {
                return;
            }
            
            string activityId = modifier.Item1;
            if (activityId.IsNullOrEmpty()) {
                Debug.LogError("TraitModifyServiceSatisfactionSpeed - activityId is null or empty!");
                return;
            }
            // Activities not seeded by SetActivityTimeModificators are ignored without an error.
            if (!this.ActivityTimeModificators.ContainsKey(activityId)) {
                return;
            }

            // The value goes through a local because a dictionary indexer cannot be passed by ref.
            float serviceSpeedMem = this.ActivityTimeModificators[activityId];
            PCTraitsManager.AccumulateFloatModifier(ref serviceSpeedMem, modifier.Item2, isActivated);
            this.ActivityTimeModificators[activityId] = serviceSpeedMem;
            
            this.EventServiceSatisfactionSpeedChanged?.Invoke();
        }

        public void TraitModifyProducedResources(int value, bool isActivated) {
            if (!this.BuildingModeInstance.IsResourceProductionMode) {
                return;
            }
            
            this.ModifyResourceSet(value, isActivated, true);
            this.EventProductsResourcesChanged?.Invoke();
        }

        public void TraitModifyMaterials(int value, bool isActivated) {
            if (!this.BuildingModeInstance.IsUsingMaterials) {
                return;
            }
            
            this.ModifyResourceSet(value, isActivated, false);
            this.EventMaterialsResourcesChanged?.Invoke();
        }
        
        private void ModifyResourceSet(int value, bool isActivated, bool productsSetChange) {
            int modifier = 0;
            
            if (productsSetChange) {
                // The running total is updated first, and modifier holds the new total rather than
                // the change. For example, two activations of +2 leave modifier at 4.
                modifier = this.ProductionResourceModifier += isActivated ? value : -value;
            } else {
                modifier = this.MaterialsModifier += isActivated ? value : -value;
            }

            foreach (KeyValuePair<PCResource, int> point in this.BuildingModeInstance.DefaultResources.ValueByResource) {
                // Products are the default entries at zero or above and materials those at zero or
                // below, so a zero entry is rewritten by both.
                if (productsSetChange && point.Value < 0 || !productsSetChange && point.Value > 0) {
                    continue;
                }
                // Each value is cleared and rebuilt from its default plus the running total, so
                // repeated calls do not stack.
                this.BuildingModeInstance.Resources.ClearResourceValue(point.Key);
                
                int productionValue = point.Value + modifier;
                // Products are floored at 0 and materials capped at 0. For example, a product of 3
                // with a total of -5 gives -2, clamped to 0; a material of -4 with a total of +6
                // gives 2, clamped to 0.
                productionValue = productsSetChange ? Mathf.Clamp(productionValue, 0, productionValue) : Mathf.Clamp(productionValue, productionValue, 0);
                this.BuildingModeInstance.Resources.AddResource(point.Key, productionValue);
            }
        }

        public void SetProductionPointsModifier(float value, bool isActivated) {
            // Additive on a base of 1: activating 0.25 gives 1.25, and deactivating the same trait
            // takes it back to 1.
            this.ProductionPointsModifier += isActivated ? value : -value;
            this.ProductionPointsModifierChangedEvent?.Invoke();
        }

        public virtual void TraitModifyDepositReplenishRate(VMTuple<string, int> modifiers, bool isActivated) {
            int realValue = isActivated ? modifiers.Item2 : -modifiers.Item2;
            if (!this.ReplenishModifiers.ContainsKey(modifiers.Item1)) {
                // Deactivating a deposit id with no entry does nothing; entries that fall back to
                // 0 are kept, not removed.
                if (!isActivated) {
                    return;
                }
                this.ReplenishModifiers.Add(modifiers.Item1, realValue);
            } else {
                this.ReplenishModifiers[modifiers.Item1] += realValue;
            }
            
            // A zero change raises no event; listeners get the deposit id and the signed change,
            // not the new total.
            if (realValue == 0) {
                return;
            }
            
            this.EventDepositReplenishRateChanged?.Invoke(modifiers.Item1, realValue);
        }

        public List<PCTraitInstance> GetTraitsAffectingProduction(bool exceptHidden)
        {
            // Lists the traits for products, materials and production time, in that order.
            var traitsList = new List<PCTraitInstance>();
            traitsList.AddRange(this.GetAffectingTraitsByFunctionalType(PCDataTraitsTuple.EFunctionalType.ModifyModeProducts, exceptHidden));
            traitsList.AddRange(this.GetAffectingTraitsByFunctionalType(PCDataTraitsTuple.EFunctionalType.ModifyModeMaterials, exceptHidden));
            traitsList.AddRange(this.GetAffectingTraitsByFunctionalType(PCDataTraitsTuple.EFunctionalType.ModifyBuildingProductionTime, exceptHidden));
            return traitsList;
        }
    }
}
