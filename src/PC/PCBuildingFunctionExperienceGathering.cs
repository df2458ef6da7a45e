/*
 * Experience gathering function with one workforce. Its experience gathering handler is bound to
 * that workforce and also supplies the production submodule.
 */
using PC.Logistics;
using UnityEngine;

namespace PC
{
    public class PCBuildingFunctionExperienceGathering : PCBuildingFunctionWithWorkforces, IPCBuildingFunctionModuleExperienceGatheringHandlerProvider
    {
        [SerializeField] private PCBuildingFunctionModuleExperienceGatheringHandler ExperienceGatheringHandlerModule;
        public PCBuildingFunctionModuleExperienceGatheringHandler GetExperienceGatheringHandlerModule() => ExperienceGatheringHandlerModule;
        
        public PCBuildingFunctionModuleProductionSubmodule GetProductionSubmodule() => ExperienceGatheringHandlerModule.GetProductionSubmodule();

        protected override void OnInitialize()
        {
            base.OnInitialize();
            
            // Creates the single workforce that the handler below is bound to through
            // Workforces[0].
            InitializeWorkforces(1);

            ExperienceGatheringHandlerModule = GenericFactory.Create<PCBuildingFunctionModuleExperienceGatheringHandler>(this);
            ExperienceGatheringHandlerModule.Initialize(this, Workforces[0]);
        }
    }
}
