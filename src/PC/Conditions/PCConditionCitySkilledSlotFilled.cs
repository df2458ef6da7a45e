/*
 * Counts citizens assigned to skilled slots in main citizen workplaces across all created
 * buildings, and succeeds once that total reaches the required count.
 */
using System.Linq;
using PC.Citizens;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCitySkilledSlotFilled", menuName = "PC/Conditions/City/SkilledSlotFilled")]
    public class PCConditionCitySkilledSlotFilled : PCConditionCity
    {

        [Inject] 
        private PCBuildingManager BuildingManager = null;
        protected override int RequiredNumberOfValuesBeforeOperator => 0;

        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            // The target acts as an at-least threshold in the loop below, and text that is not an
            // integer is logged and fails.
            if (!TryParseToInt(conditionDescription.ValuesAfterOperator[0], out var count))
            {
                Debug.LogError("Required count has incorrect format");
                return false;
            }

            int totalSkilledWorkers = 0;

            foreach (var placeableData in BuildingManager.GetState().CreatedStructures.BuildingInstances)
            {
                var workforces = placeableData.GetPrimaryWorkforce(); 
                // Buildings without a primary workforce, or whose workforce is not a main citizen
                // workplace assignment, add nothing.
                if (!workforces || !workforces.IsMainCitizenWorkplaceAssigment)
                continue;
            
                foreach (var workSlot in workforces.WorkforceSkillsSlots)
                {
                    // Only slots with a skill and at least one assigned citizen count.
                    if (!workSlot.Skill || !workSlot.AssignedCitizens.Any())
                        continue;

                    totalSkilledWorkers += workSlot.AssignedCitizens.Count;
                    // Returns as soon as the running total reaches the target. Slots of 2 and 3
                    // against a target of 4 give totals of 2, then 5, and return true at the
                    // second slot.
                    if (count <= totalSkilledWorkers)
                        return true;
                }
            }
            
            // Reached when the buildings never supply enough. That includes when no slot qualifies
            // at all, even for a target of 0.
            return false;
        }
    }
}
