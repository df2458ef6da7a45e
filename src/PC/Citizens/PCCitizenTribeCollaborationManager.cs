/*
 * Creates one collaboration for each unordered pair of tribes and recalculates them all on
 * request. Initialize pairs every tribe with each later one, so 4 tribes give 6 collaborations,
 * each starting at 50.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Citizens
{
    public class PCCitizenTribeCollaborationManager : VMSerializableScriptableObject
    {
        [SerializeField]
        private List<PCCitizenTribeCollaboration> Collaborations = new List<PCCitizenTribeCollaboration>();

        [Inject]
        private PCCitizenManager CitizenManager;

        [field: SerializeField]
        public event Action EventCollaborationsCalculated;

        public void Initialize()
        {
            List<PCCitizenTribe> tribes = CitizenManager.GetTribes();
            for (int i = 0; i < tribes.Count; i++)
            {
                PCCitizenTribe tribe = tribes[i];
                for (int j = i + 1; j < tribes.Count; j++)
                    CreateCollaboration(tribe, tribes[j], 50);
            }
        }

        private void CreateCollaboration(PCCitizenTribe tribe1, PCCitizenTribe tribe2, int value)
        {
            PCCitizenTribeCollaboration collaboration = GenericFactory.Create<PCCitizenTribeCollaboration>(this);
            collaboration.Initialize(tribe1, tribe2, value);
            // The same object is stored under each tribe, keyed by the other, so either side finds
            // the shared collaboration.
            tribe1.GetCollaborations().Add(tribe2, collaboration);
            tribe2.GetCollaborations().Add(tribe1, collaboration);

            Collaborations.Add(collaboration);
        }

        /// <summary>
        /// Every pair is recalculated before the single completion event fires.
        /// </summary>
        public void CalculateCollaborations()
        {
            foreach (var collaboration in Collaborations)
                collaboration.Calculate();

            EventCollaborationsCalculated?.Invoke();
        }
    }
}
