/*
 * Applies trait effects to one building. Initialize binds the handler to a building. The capacity
 * and range overrides run the base bookkeeping, then notify every building instance so slots,
 * function capacity or production range refresh. Construction cost changes are summed per resource
 * ID and added to the building's default materials. Deconstruction changes add to the
 * DismantleFactor float modifier and make every instance recount its deconstruction products.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Sirenix.Serialization;
using Sirenix.Utilities;
using UnityEngine;
using Zenject;

namespace PC.Traits
{
    public class PCTraitsManagerBuilding: PCTraitsBuildingEffectHandler
    {
        [Inject] private PCResourceManager ResourceManager;

        /// <summary>
        /// Net amount added by traits for each resource ID, saved under "CM". Keeping it lets
        /// deactivation subtract exactly what was added, and lets the new cost be computed from the
        /// default cost rather than the current one.
        /// </summary>
        [SerializeField, JsonProperty(PropertyName = "CM")]
        private Dictionary<string, int> ConstructionMaterialsTraitModificators = new Dictionary<string, int>();

        public void Initialize(PCBuilding building)
        {
            this.SetBuilding(building);
        }

        public void LateInitialize()
        {
        }

        public override void TraitModifyBuildingServiceCapacity(int value, bool isActivated)
        {
            base.TraitModifyBuildingServiceCapacity(value, isActivated);
            Building.BuildingInstances.ForEach(instance => instance.UpdateUsageSlots(true));
        }

        public override void TraitModifyBuildingFunctionCapacity(int value, bool isActivated)
        {
            base.TraitModifyBuildingFunctionCapacity(value, isActivated);
            Building.BuildingInstances.ForEach(instance => instance.InvokeFunctionCapacityChanged());
        }

        public override void TraitModifyProductionRange(float value, bool isActivated)
        {
            base.TraitModifyProductionRange(value, isActivated);
            Building.BuildingInstances.ForEach(instance => instance.InvokeProductionRangeChanged());
        }

        public void TraitModifyBuildingConstructionCost(KeyValuePair<string, int> resourceKvp, bool isActivated)
        {
            var resource = ResourceManager.GetResource(resourceKvp.Key);
            var cost = resourceKvp.Value;
            // Deactivating a resource that was never activated returns without changing anything.
            if (!ConstructionMaterialsTraitModificators.ContainsKey(resourceKvp.Key))
            {
                if (isActivated)
                {
                    ConstructionMaterialsTraitModificators.Add(resourceKvp.Key, 0);
                }
                else
                {
                    return;
                }
            }

            // For example, with a default cost of 10, activating +5 sets the modificator to 5 and
            // the cost to 15. Deactivating it brings them back to 0 and 10.
            ConstructionMaterialsTraitModificators[resourceKvp.Key] += isActivated ? cost : -cost;

            // Clearing the resource first makes the following add replace its cost instead of
            // stacking onto it.
            Building.ClearConstructionMaterialsResourceValue(resource);
            var newValue = Building.DefaultConstructionMaterials.TryGetResourceValue(resource) +
                           ConstructionMaterialsTraitModificators[resourceKvp.Key];

            Building.AddResourceToConstructionMaterials(resource, newValue);
        }

        public void TraitModifyBuildingDeconstructionCost(float value, bool isActivated)
        {
            if (!FloatModifiers.ContainsKey(EBuildingModifiers.DismantleFactor))
            {
                FloatModifiers.Add(EBuildingModifiers.DismantleFactor, 0);
            }

            // Unlike AccumulateFloatModifier, this factor is additive and starts at 0: activating
            // 0.2 twice gives 0.4.
            FloatModifiers[EBuildingModifiers.DismantleFactor] += isActivated ? value : -value;
            Building.BuildingInstances.ForEach(instance => instance.RecountDeconstructionProducts());
        }
    }
}
