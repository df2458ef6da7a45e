/*
 * Tests whether a building could be unlocked next in the tech tree. It finds the first perk that
 * lists the building ID among its unlocked IDs; that perk must still be locked while its parent
 * perks' condition is fulfilled. The bool is compared with the after-operator value.
 */
using System.Linq;
using Zenject;
using PC.TechTree;
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityBuildingIsAvailableToUnlock", menuName = "PC/Conditions/City/BuildingIsAvailableToUnlock")]
    public class PCConditionCityBuildingIsAvailableToUnlock : PCConditionCity
    {
        [Inject]
        private PCTechTreeManager TechTreeManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 1;

        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            string buildingID = conditionDescription.ValuesBeforeOperator[0];
            PCTechTreePerk perkThatUnlockBuilding = GetPerkThatUnlocksBuilding(buildingID);

            // With no perk unlocking the ID, an error is logged and false is returned whatever the
            // expected value is.
            if(perkThatUnlockBuilding == null)
            {
                Debug.LogError($"Could not find perk that unlocks building with Id: {buildingID}");
                return false;
            }

            bool isBuildingAvailableToUnlock = perkThatUnlockBuilding.ParentPerksConditionFulfilled() && perkThatUnlockBuilding.IsLocked();

            return CompareValues(isBuildingAvailableToUnlock, conditionDescription.ValuesAfterOperator[0]);
        }

        private PCTechTreePerk GetPerkThatUnlocksBuilding(string unlockedBuildingId)
        {
            // Only the second item of each unlock tuple is matched. If several perks unlock the
            // same ID, the first one met in the dictionary's value order is used.
            return TechTreeManager.GetState().PerksById.Values.FirstOrDefault(
                perk => perk.Asset.Data.UnlockedIds.Any(tuple => tuple.Item2 == unlockedBuildingId)
            );
        }
    }
}
