/*
 * Tests whether the city has a non-traveler citizen from the tribe stored as FactoryTribeID in the
 * quest state. It compares that yes-or-no answer with the bool text after the operator.
 */
using System.Linq;
using PC.Citizens;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityHasTribeFromFactory", menuName = "PC/Conditions/City/HasTribeFromFactory")]
    public class PCConditionCityHasTribeFromFactory : PCConditionCity
    {
        [Inject]
        private PCCitizenManager CitizenManager = null;
        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            bool hasTribe = false;

            string targetTribeId = QuestManager.GetState().FactoryTribeID;
            // With no stored tribe id, the answer stays false and no citizens are scanned.
            // Travelers are excluded, so a tribe present only as travelers counts as absent.
            if(!targetTribeId.IsNullOrEmpty())
                hasTribe = CitizenManager.GetAllCitizens().Any(citizen => citizen.Tribe.GetId() == targetTribeId &&
                                                                          !citizen.IsTraveler);

            return PCCondition.CompareValues(hasTribe, conditionDescription.ValuesAfterOperator[0]);
        }
    }
}
