/*
 * Counts citizens whose homes have electricity and tests that count against a fixed threshold.
 * CheckCondition gets the count through GetConditionCurrentValue, which calls
 * GetCitizensWithElectricity. It turns the count into a single bool before comparing it with the
 * one after-operator value.
 */
using PC.Citizens;
using Zenject;
using UnityEngine;
using System.Linq;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityAllCitizenHasElectricityAtHome", menuName = "PC/Conditions/City/AllCitizenHasElectricityAtHome")]
    public class PCConditionCityAllCitizenHasElectricityAtHome : PCConditionCity
    {
        [Inject]
        private PCCitizenManager CitizenManager;
        [Inject]
        private PCBuildingManager BuildingManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 0;

        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            int currentValue = GetConditionCurrentValue(conditionDescription, context);
            int requiredValue = GetConditionRequiredValue(conditionDescription, context);

            // The after-operator value is matched against whether the threshold is met, not
            // against the count itself.
            return CompareValues(currentValue >= requiredValue, conditionDescription.ValuesAfterOperator[0]);
        }

        private int GetCitizensWithElectricity()
        {
            int citizensInHomes = 0;
            int beggersCount = 0;

            foreach (PCCitizen citizen in CitizenManager.GetAllCitizens())
            {
                // Travelers are never counted. Citizens without a residence and citizens housed
                // in traveler residences count only toward the radio shelter bonus.
                if (citizen.IsTraveler)
                {
                    continue;
                }

                if (citizen.Residence == null || citizen.LiveInTravelerResidence)
                {
                    beggersCount++;
                    continue;
                }

                // A housed citizen counts only when their residence reports electricity; anyone
                // else in a proper home is left out of the total.
                if (citizen.Residence.HasElectricityProvided())
                {
                    citizensInHomes++;
                }
            }

            // The radio bonus is looked up only when someone lacks a proper home, and only the
            // radio's first building instance is used. A missing radio building, no instances or
            // an instance without a cluster adds nothing.
            if (beggersCount > 0 && BuildingManager.TryGetBuilding(BuildingManager.Radio.Data.ID, out PCBuilding radio))
            {
                PCBuildingInstance radioInstance = radio.BuildingInstances.FirstOrDefault();

                if (radioInstance != null && radioInstance.ClusterInfo.Cluster)
                {
                    int availableRadioSlots = radioInstance.ClusterInfo.Cluster.GetAvailableShelterSlotsInClusterCount(true);
                    // Only as many homeless citizens are added as there are free shelter slots.
                    // For example, 140 powered homes with 20 homeless and 15 slots gives 155.
                    citizensInHomes += Mathf.Min(beggersCount, availableRadioSlots);
                }
            }

            return citizensInHomes;
        }

        public override int GetConditionCurrentValue(PCConditionDescription conditionDescription, IConditionContext context)
        {
            return GetCitizensWithElectricity();
        }

        public override int GetConditionRequiredValue(PCConditionDescription conditionDescription, IConditionContext context)
        {
            // The threshold is fixed at 150 and ignores both the description and the context.
            return 150;
        }
    }
}
