/*
 * Progress action function with one workforce. Its progress action handler is bound to that
 * workforce and supplies the production submodule.
 */
using PC.Buildings;
using UnityEngine;
using IXRANEX;

namespace PC
{
    public class PCBuildingFunctionProgressAction : PCBuildingFunctionWithWorkforces, IPCBuildingFunctionModuleProgressActionHandlerProvider
    {
        [SerializeField] private PCBuildingFunctionModuleProgressActionHandler _ProgressActionHandler;
        public PCBuildingFunctionModuleProgressActionHandler ProgressActionHandler => _ProgressActionHandler;
        public PCBuildingFunctionModuleProductionSubmodule GetProductionSubmodule() => ProgressActionHandler.GetProductionSubmodule();

        protected override void OnInitialize()
        {
            base.OnInitialize();
            // Must precede the handler setup, which reads Workforces[0].
            InitializeWorkforces(1);
            
            _ProgressActionHandler = GenericFactory.Create<PCBuildingFunctionModuleProgressActionHandler>(this);
            _ProgressActionHandler.Initialize(this, Workforces[0]);
        }
    }
}
