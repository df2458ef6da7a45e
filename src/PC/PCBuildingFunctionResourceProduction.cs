/*
 * Resource production function with one workforce bound to a resource production module, which
 * also supplies the production submodule. A tribe filter handler clears workers whose tribe
 * becomes disallowed. The filter is disposed with the function.
 */
using PC.Citizens;
using UnityEngine;

namespace PC
{
    public class PCBuildingFunctionResourceProduction : PCBuildingFunctionWithWorkforces, IPCBuildingFunctionModuleResourceProductionProvider, IPCBuildingCitizenTribeFilterHandlerProvider
    {
        [SerializeField] private PCBuildingFunctionModuleResourceProduction ResourceProductionModule;
        [SerializeField] private PCBuildingCitizenTribeFilterHandler CitizenTribeFilterHandler;
        
        public PCBuildingFunctionModuleResourceProduction GetResourceProductionModule() => ResourceProductionModule;
        public PCBuildingFunctionModuleProductionSubmodule GetProductionSubmodule() => GetResourceProductionModule().GetProductionSubmodule();

        public PCBuildingCitizenTribeFilterHandler GetCitizenTribeFilterHandler()
        {
            return CitizenTribeFilterHandler;
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();
            // Creates the workforce that the module and the tribe filter callback reach through
            // Workforces[0].
            InitializeWorkforces(1);
            
            ResourceProductionModule = GenericFactory.Create<PCBuildingFunctionModuleResourceProduction>(this);
            ResourceProductionModule.Initialize(this, Workforces[0]);
            
            CitizenTribeFilterHandler = GenericFactory.Create<PCBuildingCitizenTribeFilterHandler>(this);
            CitizenTribeFilterHandler.Initialize(this, ClearTribeWorkers);
            
            // Filling runs after the module and filter exist, so new workers land in a workforce
            // already bound to both.
            CallFillUpWorkforces();
        }
        
        private void ClearTribeWorkers(PCCitizenTribe tribe)
        {
            // Removes workers against the full current allowed set rather than only the tribe
            // passed in. The null-conditional skips removal when the slot is null.
            Workforces[0]?.RemoveNotAllowedWorkers(CitizenTribeFilterHandler.CitizenTribeFilter.GetAllowedTribes());
        }
        
        protected override void OnDisposing()
        {
            base.OnDisposing();
            
            CitizenTribeFilterHandler.Dispose();
        }
    }
}
