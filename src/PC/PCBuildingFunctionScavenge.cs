/*
 * Scavenging function that owns a scavenger logistic request provider on the building's logistic
 * point and one workforce. Every citizen add, remove or workforce value change recomputes whether
 * any worker is active and reports it to the building instance. On dispose, it detaches those
 * handlers, reports inactive and destroys the request provider.
 */
using System.Linq;
using PC.Citizens;
using PC.Logistics;
using UnityEngine;
using IXRANEX;

namespace PC
{
    public class PCBuildingFunctionScavenge : PCBuildingFunctionWithWorkforces
    {
        [field:SerializeField] public PCLogisticRequestProvider RequestProvider { get; private set; }
        
        protected override void OnInitialize()
        {
            base.OnInitialize();
            RequestProvider = GenericFactory.Create<PCLogisticRequestProvider>(this);
            RequestProvider.Initialize(BuildingInstance.GetStructureInstance().LogisticPoint, ERequestConstrain.Scavenger);
            // Workforces must exist before the loop below subscribes to their events.
            InitializeWorkforces(1, false);
            foreach (PCCitizenWorkforce workforce in Workforces)
            {
                workforce.EventCitizenAdded += OnResourceGatheringWorkforceChanged;
                workforce.EventCitizenRemoved += OnResourceGatheringWorkforceChanged;
                workforce.EventWorkforceValueChanged += OnResourceGatheringWorkforceChanged;
            }
        }
        
        protected override void OnDisposing()
        {
            foreach (PCCitizenWorkforce workforce in Workforces)
            {
                workforce.EventCitizenAdded -= OnResourceGatheringWorkforceChanged;
                workforce.EventCitizenRemoved -= OnResourceGatheringWorkforceChanged;
                workforce.EventWorkforceValueChanged -= OnResourceGatheringWorkforceChanged;
            }
            // Reports inactive after detaching the handlers, so no later workforce event can flip
            // the state back on.
            BuildingInstance.OnResourceGatheringWorkforceChanged(false);
            base.OnDisposing();
            
            // Destroys the request provider created in initialize, after base disposal has run.
            VMScriptableObject.DestroyImmediate(RequestProvider);
        }

        /// <summary>
        /// Adapter for the citizen events, which also pass a citizen; the citizen is not used.
        /// </summary>
        private void OnResourceGatheringWorkforceChanged(PCCitizenWorkforce workforce, PCCitizen citizen)
        {
            OnResourceGatheringWorkforceChanged(workforce);
        }
        
        private void OnResourceGatheringWorkforceChanged(PCCitizenWorkforce workforce)
        {
            // && binds tighter than ||, so the result is true if the given workforce has working
            // citizens or any workforce does. Example: a null workforce with one working citizen
            // elsewhere gives false || true = true.
            bool isActive = workforce != null && workforce.WorkingCitizens.Count > 0
                            || Workforces.Any(w => w.WorkingCitizens.Count > 0);
            BuildingInstance.OnResourceGatheringWorkforceChanged(isActive);
        }
    }
}
