/*
 * Police point function with one workforce. Its police point handler is bound to that workforce.
 */
using PC.Buildings;
using PC.Citizens;
using UnityEngine;

namespace PC
{
    public class PCBuildingFunctionPolicePoint : PCBuildingFunctionWithWorkforces, IPCBuildingFunctionModulePolicePointHandlerProvider
    {
        [SerializeField] private PCBuildingFunctionModulePolicePointHandler PolicePointHandlerModule;
        public PCBuildingFunctionModulePolicePointHandler GetPolicePointHandlerModule() => PolicePointHandlerModule;

        protected override void OnInitialize()
        {
            base.OnInitialize();
            InitializeWorkforces(1);
            
            PolicePointHandlerModule = GenericFactory.Create<PCBuildingFunctionModulePolicePointHandler>(this);
            PolicePointHandlerModule.Initialize(this, Workforces[0]);
            
            // Runs after the handler exists, so the workforce is filled while the handler is
            // already bound to it.
            CallFillUpWorkforces();
        }
    }
}
