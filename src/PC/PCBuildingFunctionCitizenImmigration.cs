using Newtonsoft.Json;
using UnityEngine;
using IXRANEX;

namespace PC 
{
    /// <summary>
    /// Immigration has no logic of its own; production comes from the transmission handler.
    /// </summary>
    public class PCBuildingFunctionCitizenImmigration : PCBuildingFunctionAbstract, IPCBuildingFunctionModuleTransmissionHandlerProvider, IPCBuildingFunctionModuleProductionProvider, IPCBuildingFunctionModuleExpeditionHandlerProvider
    {
        [SerializeField] private PCBuildingFunctionModuleTransmissionHandler TransmissionHandler;
        [SerializeField] private PCBuildingFunctionModuleExpeditionHandler ExpeditionHandler;

        public PCBuildingFunctionModuleTransmissionHandler TransmissionHandlerModule => TransmissionHandler;

        public PCBuildingFunctionModuleExpeditionHandler ExpeditionHandlerModule => ExpeditionHandler;

        public PCBuildingFunctionModuleProductionSubmodule GetProductionSubmodule()
        {
            return TransmissionHandler.GetProductionSubmodule();
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();
            
            TransmissionHandler = GenericFactory.Create<PCBuildingFunctionModuleTransmissionHandler>(this);
            TransmissionHandler.Initialize(this);

            ExpeditionHandler = GenericFactory.Create<PCBuildingFunctionModuleExpeditionHandler>(this);
            ExpeditionHandler.Initialize(this);
        }
    }
}
