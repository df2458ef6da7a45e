/*
 * Decides whether the factory tribe's citizens have all died, then matches that boolean against
 * the expected value after the operator. The factory tribe ID comes from quest state. The tribe
 * must exist and must already have added citizens, and no living citizen may belong to it.
 */
using System.Linq;
using PC.Citizens;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityTribeFromFactoryDied", menuName = "PC/Conditions/City/TribeFromFactoryDied", order = 0)]
    public class PCConditionCityTribeFromFactoryDied : PCConditionCity
    {
        [Inject] private PCCitizenManager CitizenManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        
        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            bool allCitizensFromFactoryDied = false;
            string factoryTribeID = QuestManager.GetState().FactoryTribeID;
            
            // With no factory tribe ID the result stays false, and the comparison still runs.
            if (!factoryTribeID.IsNullOrEmpty())
            {
                bool citizensFromFactoryIsAbsent = !CitizenManager.GetAllCitizens().Any(citizen => citizen.Tribe.GetId() == factoryTribeID);
                PCCitizenTribe factoryTribe = CitizenManager.GetTribes().FirstOrDefault(tribe => tribe.GetId() == factoryTribeID);

                // Requires all three conditions together. The AlreadyAddedCitizens check stops a
                // tribe whose citizens have not yet arrived from counting as all dead.
                // FirstOrDefault yields null when no tribe has the ID.
                if (citizensFromFactoryIsAbsent && factoryTribe && factoryTribe.AlreadyAddedCitizens)
                {
                    allCitizensFromFactoryDied = true;
                }
            }
            
            return CompareValues(allCitizensFromFactoryDied, conditionDescription.ValuesAfterOperator[0]);
        }
    }
}
