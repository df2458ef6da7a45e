/*
 * Pier function that creates a pier handler module and initializes it with this function, then
 * exposes it to pier handler consumers.
 */
using PC.Buildings;
using UnityEngine;

namespace PC
{
    public class PCBuildingFunctionPier : PCBuildingFunctionAbstract, IPCBuildingFunctionModulePierHandlerProvider
    {
        [SerializeField] private PCBuildingFunctionModulePierHandler _PierHandlerModule;
        public PCBuildingFunctionModulePierHandler PierHandlerModule => _PierHandlerModule;

        protected override void OnInitialize()
        {
            base.OnInitialize();
            _PierHandlerModule = GenericFactory.Create<PCBuildingFunctionModulePierHandler>(this);
            _PierHandlerModule.Initialize(this);
        }
    }
}
