/*
 * Computes the police efficiency a building's assigned workforce provides. Each assigned citizen's
 * efficiency is set to the root function's capacity plus that citizen's skill bonus from their
 * slot, and the total is stored in CurrentPoliceEfficiency. Initialize subscribes to four
 * triggers: capacity changes, citizens being added or removed, and tribe skill level changes. Each
 * trigger reruns the same recount, and a cluster change reruns it with a forced refresh. When the
 * total changes, listeners are notified and the owning cluster's crime is refreshed. OnDestroying
 * detaches the handlers that Initialize attached.
 */
using PC.Citizens;
using UnityEngine;

namespace PC
{
    public class
        PCBuildingFunctionModulePolicePointHandler : PCBuildingFunctionModuleAbstract
    {
        [field: SerializeField]
        public event System.Action<int> EventPolicePointEfficiencyChanged;
        [field: SerializeField]
        public PCCluster Cluster { get; private set; }
        [field: SerializeField]
        public PCCitizenWorkforce Workforce { get; private set; }
        [field: SerializeField]
        public int CurrentPoliceEfficiency { get; private set; }
        
        /// <summary>
        /// Every officer gets this value as a base, so a capacity change, for example from a trait,
        /// moves every officer's efficiency together.
        /// </summary>
        public int BasePoliceEfficiency => RootFunction.Capacity;
        
        public void Initialize(PCBuildingFunctionAbstract rootFunction, PCCitizenWorkforce workforce)
        {
            base.Initialize(rootFunction);
            
            Workforce = workforce;
            Cluster = RootFunction.BuildingInstance.ClusterInfo.Cluster;

            if (RootFunction)
            {
                // The handler is removed before it is added so that calling Initialize again does
                // not attach it twice.
                RootFunction.BuildingInstance.FunctionCapacityChanged -= OnTraitModifyBuildingFunctionCapacity;
                RootFunction.BuildingInstance.FunctionCapacityChanged += OnTraitModifyBuildingFunctionCapacity;
            }
            
            // Handlers are attached only when there are workforce slots. With no slots, the total
            // is set once at the end of Initialize and is never recounted by citizen or skill
            // events.
            if (Workforce.GetWorkforceSlots() > 0)
            {
                Workforce.EventCitizenAdded -= OnCitizenAdded;
                Workforce.EventCitizenAdded += OnCitizenAdded;
                Workforce.EventCitizenRemoved -= OnCitizenRemoved;
                Workforce.EventCitizenRemoved += OnCitizenRemoved;

                // A change in skill level changes the slot skill bonuses, so the total must be
                // recounted.
                Workforce.CitizenManager.GetState().EventSkillLevelChanged += OnTribeSkillLevelChanged;
            }
            
            // Sets the citizens' values and the total straight away. If the total is 0 and the
            // stored value is already 0, no event fires.
            CountCurrentPoliceEfficiency();
        }

        private void OnTribeSkillLevelChanged()
        {
            CountCurrentPoliceEfficiency();
        }

        private void OnTraitModifyBuildingFunctionCapacity()
        {
            CountCurrentPoliceEfficiency();
        }

        private void OnCitizenAdded(PCCitizenWorkforce workforce, PCCitizen citizen)
        {
            CountCurrentPoliceEfficiency();
        }

        private void OnCitizenRemoved(PCCitizenWorkforce workforce, PCCitizen citizen)
        {
            // The recount updates only the citizens it finds in the slots, so the leaving
            // citizen's value is cleared here.
            citizen.SetPoliceEfficiency(0);
            CountCurrentPoliceEfficiency();
        }
        
        protected override void OnSetCluster(PCCluster newCluster, PCCluster oldCluster)
        {
            base.OnSetCluster(newCluster, oldCluster);

            Cluster = newCluster;
            // The refresh is forced so that the new cluster refreshes its crime and listeners are
            // notified even when the total is unchanged.
            CountCurrentPoliceEfficiency(true);
        }

        private void CountCurrentPoliceEfficiency(bool forceRefresh = false)
        {
            int sum = 0;
            
            foreach (PCCitizenWorkforceSkillSlots skillSlots in Workforce.WorkforceSkillsSlots)
            {
                foreach (PCCitizen citizen in skillSlots.AssignedCitizens)
                {
                    // Each officer gets base capacity plus the slot's skill bonus, e.g. capacity
                    // 10 and bonus 3 give 13.
                    citizen.SetPoliceEfficiency(skillSlots.GetCitizenSkillBonus(citizen) + BasePoliceEfficiency);

                    sum += citizen.PolicemanEfficiency;
                }
            }
            
            UpdatePoliceEfficiencyValue(sum, forceRefresh);
        }
        
        private void UpdatePoliceEfficiencyValue(int newValue, bool forceRefresh = false)
        {
            // An unchanged total without a forced refresh does nothing. For example, a recount
            // that gives 26 again while 26 is already stored fires no event and no crime refresh.
            if (CurrentPoliceEfficiency != newValue || forceRefresh)
            {
                CurrentPoliceEfficiency = newValue;
                EventPolicePointEfficiencyChanged?.Invoke(CurrentPoliceEfficiency);

                if (Cluster)
                {
                    Cluster.ClusterCitizenManager.ClusterCrimeManager.RefreshCrime();
                }
            }
        }

        protected override void OnDestroying()
        {
            base.OnDestroying();
            
            if (RootFunction)
            {
                RootFunction.BuildingInstance.FunctionCapacityChanged -= OnTraitModifyBuildingFunctionCapacity;
            }
            
            // This uses the same condition as Initialize, so only handlers that were attached get
            // detached.
            if (Workforce.GetWorkforceSlots() > 0)
            {
                Workforce.EventCitizenAdded -= OnCitizenAdded;
                Workforce.EventCitizenRemoved -= OnCitizenRemoved;
                
                Workforce.CitizenManager.GetState().EventSkillLevelChanged -= OnTribeSkillLevelChanged;
            }
        }
    }
}
