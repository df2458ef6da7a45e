/*
 * Measures how much two tribes share homes and workplaces, as a factor from 0 to 1. Initialize
 * sets the pair and a starting value. Calculate recomputes the factor from the smaller tribe's
 * point of view: 1 per smaller-tribe citizen whose residence, and 1 whose workplace, holds
 * larger-tribe members, plus the same in reverse capped at twice the smaller size, all divided by
 * four times the smaller size. With 5 citizens in the smaller tribe, 6 and 20 (capped to 10) give
 * 16/20 = 0.8.
 */
using System.Linq;
using UnityEngine;
using IXRANEX;

namespace PC.Citizens
{
    public class PCCitizenTribeCollaboration : VMSerializableScriptableObject
    {
        [SerializeField]
        private PCCitizenTribe Tribe1;
        [SerializeField]
        private PCCitizenTribe Tribe2;

        [SerializeField]
        private PCFloatValue Factor;

        public void Initialize(PCCitizenTribe tribe1, PCCitizenTribe tribe2, int value)
        {
            Tribe1 = tribe1;
            Tribe2 = tribe2;

            name = "Collaboration [" + Tribe1.GetId() + "][" + Tribe2.GetId() + "]";
            Factor = CreateInstance<PCFloatValue>();
            Factor.Value = value;
        }

        public float GetFactor()
        {
            return Factor.Value;
        }

        public void Calculate()
        {
            PCCitizenTribe tribe1 = Tribe1;
            PCCitizenTribe tribe2 = Tribe2;
            // Swaps so tribe1 is the larger tribe; when the sizes are equal the original order is
            // kept.
            if (Tribe1.Citizens.Count < Tribe2.Citizens.Count)
            {
                tribe1 = Tribe2;
                tribe2 = Tribe1;
            }

            int count1 = 0;
            foreach (PCCitizen citizen in tribe2.Citizens)
            {
                if (citizen.Residence?.HasCitizensFromTribe(tribe1) ?? false)
                    count1++;
                if (citizen.Workplace?.HasCitizensFromTribe(tribe1) ?? false)
                    count1++;
            }

            int count2 = 0;
            foreach (PCCitizen citizen in tribe1.Citizens)
            {
                if (citizen.Residence?.HasCitizensFromTribe(tribe2) ?? false)
                    count2++;
                if (citizen.Workplace?.HasCitizensFromTribe(tribe2) ?? false)
                    count2++;
            }

            if (count2 > tribe2.Citizens.Count * 2)
                count2 = tribe2.Citizens.Count * 2;

            // If the smaller tribe has no citizens, nothing is shared and the factor is 0.
            Factor.Value = tribe2.Citizens.Count == 0 ? 0f : (float)(count1 + count2) / (tribe2.Citizens.Count * 4);
        }
    }
}
