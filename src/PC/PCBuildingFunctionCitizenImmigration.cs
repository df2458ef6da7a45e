/*
 * Immigration function built on workforces, holding transmission, expedition and immigration
 * handler modules. All three are created in OnInitialize and exposed through the provider
 * interfaces.
 */
using Newtonsoft.Json;
using UnityEngine;
using IXRANEX;

namespace PC 
{
    /// <summary>
    /// Immigration holds the transmission, expedition and immigration handlers and the immigration
    /// handler's workforce; production comes from the transmission handler.
    /// </summary>
    public class PCBuildingFunctionCitizenImmigration : PCBuildingFunctionWithWorkforces, IPCBuildingFunctionModuleTransmissionHandlerProvider, IPCBuildingFunctionModuleProductionProvider, IPCBuildingFunctionModuleExpeditionHandlerProvider, IPCBuildingFunctionModuleImmigrationHandlerProvider
    {
        /// <summary>
        /// Created in OnInitialize; null until then.
        /// </summary>
        [SerializeField] private PCBuildingFunctionModuleTransmissionHandler TransmissionHandler;
        [SerializeField] private PCBuildingFunctionModuleExpeditionHandler ExpeditionHandler;
        [SerializeField] private PCBuildingFunctionModuleImmigrationHandler ImmigrationHandler;

        public PCBuildingFunctionModuleTransmissionHandler TransmissionHandlerModule => TransmissionHandler;

        public PCBuildingFunctionModuleExpeditionHandler ExpeditionHandlerModule => ExpeditionHandler;

        public PCBuildingFunctionModuleImmigrationHandler GetImmigrationHandlerModule() => ImmigrationHandler;

        /// <summary>
        /// Delegates to the transmission handler, so it must not be called before OnInitialize.
        /// </summary>
        public PCBuildingFunctionModuleProductionSubmodule GetProductionSubmodule()
        {
            return TransmissionHandler.GetProductionSubmodule();
        }

        /// <summary>
        /// The base call runs first, so the workforce machinery is ready before the modules are
        /// built.
        /// </summary>
        protected override void OnInitialize()
        {
            base.OnInitialize();
            
            TransmissionHandler = GenericFactory.Create<PCBuildingFunctionModuleTransmissionHandler>(this);
            TransmissionHandler.Initialize(this);

            ExpeditionHandler = GenericFactory.Create<PCBuildingFunctionModuleExpeditionHandler>(this);
            ExpeditionHandler.Initialize(this);

            // Exactly one workforce is created, and the immigration handler is bound to it; it
            // must exist before the handler is initialized.
            InitializeWorkforces(1);
            ImmigrationHandler = GenericFactory.Create<PCBuildingFunctionModuleImmigrationHandler>(this);
            ImmigrationHandler.Initialize(this, Workforces[0]);
        }
    }
}
