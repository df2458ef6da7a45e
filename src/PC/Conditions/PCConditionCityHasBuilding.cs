/*
 * Counts all instances of one to five building types, named before the operator, and compares the
 * total with the integer after it. Autofill is partial: TryFullfillCondition works out the gap
 * with MissingQuantity. When buildings are missing, it does not construct anything; it unlocks
 * each listed building's perk state and grants one set of its default construction materials, then
 * reports failure. When there are too many, it deconstructs instances immediately until the gap
 * closes. IDs that cannot be resolved are skipped everywhere.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityHasBuilding",
        menuName = "PC/Conditions/City/HasBuilding")]
    public class PCConditionCityHasBuilding : PCConditionCity
    {
        [Inject] private PCBuildingManager BuildingManager;
        [Inject] private PCResourceManager ResourceManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int MaxAllowedNumberOfValuesBeforeOperator => 5;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        public override PCCondition.ConditionAutofillModeType AutofillMode => PCCondition.ConditionAutofillModeType.Partial;

        protected override bool TryFullfillCondition(PCConditionDescription conditionDescription, IConditionContext context, PCCondition.EOperator eoperator)
        {
            if (!TryParseToInt(conditionDescription.ValuesAfterOperator[0], out int value))
            {
                return false;
            }
            
            var buildingInstancesCount = GetBuildingInstancesCount(conditionDescription);
            // A positive result is treated as a shortfall and a negative one as a surplus; for a
            // surplus, the loop below counts the value up toward zero.
            int missingCount = MissingQuantity(buildingInstancesCount, value, eoperator);

            if (missingCount == 0)
            {
                return true;
            }
            
            if (missingCount > 0)
            {
                // Every resolvable listed building is unlocked and paid for once, whatever the
                // size of the shortfall.
                foreach (var buildingID in conditionDescription.ValuesBeforeOperator)
                {
                    if (TryGetBuilding(buildingID, BuildingManager, out var building))
                    {
                        building.UnlockPerkState();
                        ResourceManager.AddResources(building.DefaultConstructionMaterials, 1, null, false);
                    }
                }

                // Returns false even after granting materials, because no building exists yet; the
                // player still has to build it.
                return false;
            }
            else
            {
                foreach (var buildingID in conditionDescription.ValuesBeforeOperator)
                {
                    if (TryGetBuilding(buildingID, BuildingManager, out var building))
                    {
                        // Indexes a snapshot list; the loop bound is read from the live collection
                        // once, before any deconstruction.
                        var buildingInstances = building.BuildingInstances.ToList();
                        // Walks backward from the last instance. For example, if MissingQuantity
                        // returned -2 and the first ID has three instances, the last two are
                        // deconstructed and the loop stops when the count reaches zero.
                        for (int i = building.BuildingInstances.Count - 1; i >= 0; i--)
                        {
                            buildingInstances[i].DeconstructBuildingImmediately();
                            missingCount++;
                            if (missingCount == 0)
                            {
                                break;
                            }
                        }

                        // Once the surplus is used up, the remaining building IDs are not visited.
                        if (missingCount == 0)
                        {
                            break;
                        }
                    }
                }

                // This also reports false after removing buildings.
                return false;
            }
        }

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            if (!TryParseToInt(conditionDescription.ValuesAfterOperator[0], out var value))
            {
                return false;
            }

            var buildingInstancesCount = GetBuildingInstancesCount(conditionDescription);
            return CompareValues(buildingInstancesCount, value, conditionDescription, context, PCCondition.EOperator.Undefined);
        }

        /// <summary>
        /// A building ID listed twice is counted twice.
        /// </summary>
        private int GetBuildingInstancesCount(PCConditionDescription conditionDescription)
        {
            int count = 0;
            foreach (var buildingID in conditionDescription.ValuesBeforeOperator)
            {
                if (TryGetBuilding(buildingID, BuildingManager, out var building))
                {
                    count += building.BuildingInstances.Count;
                }
            }

            return count;
        }

        /// <summary>
        /// Fills the log parameters through the shared building-data helper, using this condition's
        /// building manager.
        /// </summary>
        public override void UpdateLogParameters(PCConditionDescription conditionDescription,
            IConditionContext context, Dictionary<string, string> parameters)
        {
            UpdateLogParametersWithBuildingData(conditionDescription, context, parameters, BuildingManager);
        }
    }
}
